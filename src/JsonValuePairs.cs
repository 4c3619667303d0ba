/*
 * Stores values as object under typed keys and reads them back as a requested type through
 * Convert.ChangeType, with the target type code taken from JsonHelper.GetTypeCode. Both read
 * methods return true only when the key exists, its value is not null and the conversion succeeds.
 * On failure TryReadValue hands back default, while TryReadValueByRef leaves the caller's value
 * untouched. A missing key or a failed conversion is logged when Log is true, and a null value
 * fails silently.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// 建议key和value的类型都使用明确的类型，如果出于扩展性的考虑
/// 那么可以考虑设置JsonExtend为false，保证内部的类型转换
/// 永远正常发生，不使用object之类的原因主要是保证反射的时候
/// 能够正确的知道其真正的类型
/// 或者使用JsonEnum强制类型推断为Enum
/// </summary>
public class JsonValuePairs<TKey> : Dictionary<TKey, object>
{
    /// <summary>
    /// When false, the missing-key and conversion messages are suppressed; the results are the same
    /// either way.
    /// </summary>
    private bool log = true;
    public JsonValuePairs() : base()
    {
    }
    public JsonValuePairs(int capacity) : base(capacity)
    {
    }

    public bool Log { get => log; set => log = value; }

    /// <summary>
    /// return value change type or make a default T.
    /// </summary>
    public bool TryReadValue<T>(TKey key, out T value)
    {
        bool isSuccess = false;
        T result = default;
        try
        {
            // A null key makes TryGetValue throw, and the catch below reports it like a conversion
            // error.
            if (base.TryGetValue(key, out var o))
            {
                if (o != null)
                {
                    // A stored long 5 read as int gives 5. A stored string "abc" read as int
                    // throws FormatException, and the cast throws if the converted object is not a
                    // T; both are caught below.
                    result = (T)System.Convert.ChangeType(o, JsonHelper.GetTypeCode<T>(result));
                    isSuccess = true;
                }
            }
            else
            {
                if (log)
                    Debug.Log("read value at" + key + " meet null");
            }
        }
        catch
        {
            if (log)
                Debug.Log("read value at" + key + " meet erorr");
        }

        value = result;
        return isSuccess;
    }

    /// <summary>
    /// 更改传入的value if success.
    /// </summary>
    public bool TryReadValueByRef<T>(TKey key, ref T value)
    {
        bool isSuccess = false;
        // Starting from the caller's value means every failure path writes it back unchanged.
        T result = value;
        try
        {
            if (base.TryGetValue(key, out var o))
            {
                if (o != null)
                {
                    result = (T)System.Convert.ChangeType(o, JsonHelper.GetTypeCode<T>(result));
                    isSuccess = true;
                }
            }
            else
            {
                if (log)
                    Debug.Log("read value at" + key + " meet null");
            }
        }
        catch
        {
            if (log)
                Debug.Log("read value at" + key + " meet erorr");
        }

        value = result;
        return isSuccess;
    }
}
