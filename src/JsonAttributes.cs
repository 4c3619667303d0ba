/*
 * Declares marker attributes with no members, limited to fields or methods, that tag members for
 * JSON handling. It also declares JsonEnum, which holds an enum as a name and an integer in two
 * private fields tagged JsonSerialize. A JsonEnum can be filled from its constructors, from
 * SetValue, from the write-only EnumValue property, or by implicit conversion from any Enum.
 */
using System;
using UnityEngine;

/// <summary>
/// 内置类型转换，可以自己填加扩展
/// 如果需要扩展，注意在Private的地方修改.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class JsonConverter : Attribute
{

}

/// <summary>
/// 如果object类型赋值的时候是枚举类型，那么可以用JsonEnum装饰,主动转换...
/// </summary>
public sealed class JsonEnum
{
    [JsonSerialize]
    private string _Name;
    [JsonSerialize]
    private int _IntValue;

    public JsonEnum()
    {
        // The parameterless constructor leaves a placeholder name and zero.
        _Name = "Default";
        _IntValue = 0;
    }

    public JsonEnum(string enumName, int enumValue)
    {
        _Name = enumName;
        _IntValue = enumValue;
    }

    public JsonEnum(Enum enumValue)
    {
        EnumValue = enumValue;
    }

    public string Name
    {
        get { return _Name; }
    }

    public int IntValue
    {
        get { return _IntValue; }
    }

    public Enum EnumValue
    {
        set
        {
            // The name comes from ToString and the number from Convert.ToInt32: a member Red = 2
            // gives "Red" and 2, and a flags combination gives a comma-joined name such as "A, B".
            _Name = value.ToString();
            // Convert.ToInt32 throws OverflowException for a long- or uint-based value above int
            // range, and a null value already throws at ToString on the line before.
            _IntValue = Convert.ToInt32(value);
        }
    }

    public void SetValue(string enumName, int enumValue)
    {
        _Name = enumName;
        _IntValue = enumValue;
    }

    /// <summary>
    /// Lets an enum value be assigned straight to a JsonEnum field or argument; each conversion
    /// builds a new instance.
    /// </summary>
    public static implicit operator JsonEnum(Enum enumValue)
    {
        JsonEnum jsonEnum = new JsonEnum();
        jsonEnum.EnumValue = enumValue;
        return jsonEnum;
    }
}

/// <summary>
///  无需序列化的字段，都将忽略.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class JsonNonSerialize : Attribute { }

/// <summary>
/// 需要序列化的字段，都将直接序列化，无需要声明Setter和Getter属性
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class JsonSerialize : Attribute { }

/// <summary>
/// Like the field attributes above, this one has no members and matters only by its presence.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class JsonSerializeMethod : Attribute { }

[AttributeUsage(AttributeTargets.Method)]
public class JsonDeserializeMethod : Attribute { }
