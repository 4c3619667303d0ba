using System;
using System.Collections.Generic;
using System.Reflection;
using System.Collections;
using System.IO;

/// <summary>
/// All LitJson settings changed here are static and shared, so reads and writes take LockObject.
/// </summary>
internal static class JsonHelper
{
    private static readonly System.Object LockObject = new System.Object();

    /// <summary>
    /// The value is rounded to at most five decimals and wrapped in single quotes: 1.234567f gives
    /// '1.23457' and 2f gives '2'.
    /// </summary>
    private static string floatFormat = "'{0:0.#####}'";
    /// <summary>
    /// Written as 'Name:Value', for example 'Red:2'. ImportConverter takes the number after the
    /// last colon.
    /// </summary>
    private static string enumFormat = "'{0}:{1}'";
    /// <summary>
    /// No fractional seconds and no time zone, so milliseconds and Kind are lost on a round trip.
    /// </summary>
    private static string dtFormat = "yyyy-MM-ddTHH:mm:ss";

    private static System.Type jsonEnumType = typeof(JsonEnum);

    /// <summary>
    /// Objects queued by ReadFromJson_Internal for a custom activator. They are handed out in order
    /// by ImportActivatorMonoBehaviour, and the table is cleared at the start of each such read.
    /// </summary>
    private static System.Collections.Generic.List<System.Object> objectsTable = new System.Collections.Generic.List<System.Object>();
    private static int objectsTableIndex = 0;

    /// <summary>
    /// When true, the custom converters skip unsupported types instead of throwing, and the reader
    /// is told to skip non-members.
    /// </summary>
    private static bool skipNonMembers = true;

    public static bool SkipNonMembers { set { skipNonMembers = value; } }

    static JsonHelper()
    {
        LitJson.JsonMapper.SetSerializeAttributes(typeof(JsonSerialize), typeof(JsonNonSerialize));
        LitJson.JsonMapper.SetSerializeConverter(typeof(JsonConverter), ExportConverter, ImportConverter);

        LitJson.JsonMapper.RegisterExporter<float>(ExportFloat);
        LitJson.JsonMapper.RegisterImporter<string, float>(ImportFloat);

        LitJson.JsonMapper.RegisterExporter<System.DateTime>(ExportDateTime);
        LitJson.JsonMapper.RegisterImporter<string, System.DateTime>(ImportDateTime);

        LitJson.JsonMapper.RegisterExporter<HashSet<string>>(ExportStringHashSet);
        LitJson.JsonMapper.RegisterImporter<LitJson.JsonReader, HashSet<string>>(ImportStringHashSet);
    }

    /// <summary>
    /// A single shared reader, used only inside the lock in ReadFromJson_Internal.
    /// </summary>
    private static LitJson.JsonReader jReader = new LitJson.JsonReader();

    #region JSON Read, Write Methods

    // RESERVED for loading reffs

    private static void AddObjectTable(System.Object obj)
    {
        objectsTable.Clear(); objectsTableIndex = 0;
        objectsTable.Add(obj);
    }

    private static void AddObjectsArrayTable(System.Object objArray)
    {
        objectsTable.Clear(); objectsTableIndex = 0;
        objectsTable.AddRange((System.Object[])objArray);
    }

    private static void ExportFloat(float value, LitJson.JsonWriter writer)
    {
        writer.Write(string.Format(System.Globalization.CultureInfo.InvariantCulture, floatFormat, value), false);
    }

    private static float ImportFloat(System.Object value)
    {
        return System.Convert.ToSingle(value, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void ExportStringHashSet(System.Collections.Generic.HashSet<string> hashSet, LitJson.JsonWriter writer)
    {
        writer.WriteArrayStart();

        int count = hashSet.Count;
        int index = 0;
        foreach(string entry in hashSet)
        {
            index++;
            writer.Write(entry);
            if(index < count)
            {
                writer.WriteArrayObjectSeperator();
            }
        }
        writer.WriteArrayEnd();
    }

    private static System.Collections.Generic.HashSet<string> ImportStringHashSet(LitJson.JsonReader reader)
    {
        System.Collections.Generic.HashSet<string> result = new System.Collections.Generic.HashSet<string>();

        System.Type type = typeof(string);
        string entry = default(string);
        while(true)
        {
            object entryObj = LitJson.JsonMapper.ReadValueFromCustomImporter(type, reader);
            // The importer returns null at the array end, which ends the loop. Duplicate entries
            // collapse into one.
            if(entryObj == null && reader.Token == LitJson.JsonToken.ArrayEnd)
                break;

            entry = entryObj as string;
            result.Add(entry);
        }

        return result;
    }

    private static void ExportDateTime(System.DateTime value, LitJson.JsonWriter writer)
    {
        writer.Write(value.ToString(dtFormat, System.Globalization.CultureInfo.InvariantCulture), true);
    }

    private static System.DateTime ImportDateTime(string value)
    {
        // Written and parsed in the invariant culture, so a file reads the same on every machine.
        return (System.DateTime)System.Convert.ChangeType(value, System.TypeCode.DateTime, System.Globalization.CultureInfo.InvariantCulture);
    }

    private static void ExportConverter(System.Object value, LitJson.JsonWriter writer)
    {
        // Arrays and lists are written one element at a time through this same converter, so each
        // element must be a list, a JsonEnum, an enum or null.
        if (value is System.Collections.IList)
        {
            writer.WriteArrayStart();
            System.Collections.IList list = (System.Collections.IList)value;
            int count = list.Count;
            for (int iter = 0; iter < count; iter++)
            {
                ExportConverter(list[iter], writer);
            }
            writer.WriteArrayEnd();
        }
        else if (value is System.Array)
        {
            ExportConverter((System.Collections.IList)value, writer);
        }
        else if (value is JsonEnum)
        {
            JsonEnum enumObj = ((JsonEnum)value);
            writer.Write(string.Format(enumFormat, enumObj.Name, enumObj.IntValue), false);
        }
        else if (value is System.Enum)
        {
            // ToInt64 fits enums of any underlying type up to long.
            writer.Write(string.Format(enumFormat, value, System.Convert.ToInt64(value)), false);
        }
        else if (value == null)
        {
            writer.Write(null);
        }
        else
        {
            // In skip mode, nothing at all is written for an unsupported value.
            ReportExporterNotSuported(value.GetType());
        }
    }

    private static System.Object ImportConverter(System.Type inst_type, LitJson.JsonReader reader)
    {
        // This method reads its own next token. Returning null on ArrayEnd is how the array loops
        // below detect the end, while a JSON null element is still added.
        reader.Read();
        if (reader.Token == LitJson.JsonToken.ArrayEnd)
            return null;

        if (reader.Token == LitJson.JsonToken.Null)
        {
            // Value types cannot hold null, so a null token for one throws even in skip mode.
            if (!inst_type.IsClass)
                throw new LitJson.JsonException(string.Format("Can't assign null to an instance of type {0}", inst_type));
            return null;
        }

        if (reader.Token == LitJson.JsonToken.ArrayStart)
        {
            System.Collections.IList instance; 
            System.Type itemType;
            // Element counts are unknown in advance, so elements are collected in an ArrayList and
            // copied into a typed array. Non-array targets need a parameterless constructor, must
            // implement IList, and must have a generic element type.
            if (inst_type.IsArray)
            {
                instance = new System.Collections.ArrayList();
                itemType = inst_type.GetElementType();
            }
            else
            {
                instance = (System.Collections.IList)System.Activator.CreateInstance(inst_type);
                itemType = inst_type.GetGenericArguments()[0];
            }

            System.Object item = null;
            while (true)
            {
                item = ImportConverter(itemType, reader);
                if (item == null && reader.Token == LitJson.JsonToken.ArrayEnd)
                    break;

                instance.Add(item);
            }

            System.Object finalItem = null;
            if(inst_type.IsArray)
            {
                System.Array arrItems = System.Array.CreateInstance(itemType, instance.Count);
                instance.CopyTo(arrItems, 0);
                finalItem = arrItems;
            }
            else
            {
                finalItem = instance;
            }
            return finalItem;
        }

        if (inst_type.IsEnum)
        {
            long value = 0;
            // Only the number after the last colon is used. 'Red:2' gives 2, text without a colon
            // is parsed whole, and a parse failure leaves 0.
            if (reader.Value is string)
            {
                string enumString = (string)reader.Value;
                int index = enumString.LastIndexOf(':') + 1;
                if (index < enumString.Length)
                {
                    long.TryParse(enumString.Substring(index), out value);
                }
            }
            else
            {
                value = (int)reader.Value;
            }

            // ToObject accepts numbers that no named member of the enum has.
            return System.Enum.ToObject(inst_type, value);
        }

        if (inst_type == jsonEnumType)
        {
            JsonEnum jsonEnum = new JsonEnum();
            // A null value means a token such as an object start, so the next token is read.
            if(reader.Value == null)
            {
                reader.Read();
            }
            if(reader.Value is string)
            {
                string enumString = (string)reader.Value;
                bool stringPreread = true;
                for(int a = 0; a < enumString.Length; a++)
                {
                    if(enumString[a] == ':')
                    {
                        stringPreread = false;
                        break;
                    }
                }

                // Text without a colon is taken as a property name, and the following token is
                // read as the enum name.
                if(stringPreread)
                {
                    reader.Read();
                    enumString = (string)reader.Value;
                }
                
                string[] enumValues = enumString.Split(':');
                int enumValuesLen = enumValues.Length;

                // Text with more than one colon falls through to ReportImporterNotSuported.
                if(enumValuesLen > 0 && enumValuesLen <= 2)
                {
                    if(enumValuesLen == 2)
                    {
                        int enumIntValue = 0;
                        int.TryParse(enumValues[1], out enumIntValue);
                        jsonEnum.SetValue(enumValues[0], enumIntValue);
                    }
                    else
                    {
                        // The two reads skip the next property name and land on its integer value.
                        reader.Read();
                        reader.Read();
                        jsonEnum.SetValue(enumValues[0], (int)reader.Value);
                    }

                    return jsonEnum;
                }
            }
        }

        return ReportImporterNotSuported(inst_type);
    }

    private static System.Object ImportActivatorMonoBehaviour(System.Type value)
    {
        System.Object result = null;

        // Returns null once every queued object has been handed out.
        if (objectsTableIndex < objectsTable.Count)
        {
            result = objectsTable[objectsTableIndex];
            objectsTableIndex++;
        }

        return result;
    }

    private static void ReportExporterNotSuported(System.Type type)
    {
        if(skipNonMembers == false)
        {
            throw new LitJson.JsonException(string.Format("Type {0} is not suported with the custom exporter", type));
        }
    }

    private static System.Object ReportImporterNotSuported(System.Type type)
    {
        if(skipNonMembers == false)
        {
            throw new LitJson.JsonException(string.Format("Type {0} is not suported with the custom importer", type));
        }
        else
        {
            // In skip mode, a string becomes "", any value type becomes a boxed int 0, and
            // everything else becomes null.
            if(type == typeof(string))
            {
                return "";
            }
            else if(type.IsValueType)
            {
                return 0;
            }
        }

        return null;
    }

    // With instance, type is assumed the actual type
    public static System.TypeCode GetTypeCode<T>(T value)
    {
        if (value == null)
        {
            // Type.GetTypeCode returns Object for a Nullable type, so a null Nullable<T> gets
            // TypeCode.Object and ChangeType returns the stored object unchanged.
            return System.Type.GetTypeCode(typeof(T));
        }
        else if (value is float) return System.TypeCode.Single;
        else if (value is int) return System.TypeCode.Int32;
        else if (value is long) return System.TypeCode.Int64;
        else if (value is double) return System.TypeCode.Double;
        else if (value is bool) return System.TypeCode.Boolean;
        else if (value is string) return System.TypeCode.String;
        else if (value is char) return System.TypeCode.Char;
        else if (value is byte) return System.TypeCode.Byte;
        else if (value is System.DateTime) return System.TypeCode.DateTime;
        else if (value is decimal) return System.TypeCode.Decimal;
        else if (value is System.Int16) return System.TypeCode.Int16;
        else if (value is System.UInt16) return System.TypeCode.UInt16;
        else if (value is System.UInt32) return System.TypeCode.UInt32;
        else if (value is System.UInt64) return System.TypeCode.UInt64;
        else if (value is System.SByte) return System.TypeCode.SByte;

        return System.TypeCode.Object;
    }

    /// <summary>
    /// Exports the given object to a JSON file stored in the specified path.
    /// </summary>
    /// <param name="path">Where the JSON file will stored</param>
    /// <param name="fileName">The name that the JSON file will have</param>
    /// <param name="createDir">If true the directory will be created if it does not exist</param>
    /// <param name="obj">The object to be written, could be of any type</param>
    public static void WriteToJson(string path, string fileName, bool createDir, bool hasSerializeAttribute, System.Object obj)
    {
        if (System.IO.Directory.Exists(path) == false)
        {
            if (createDir == false)
            {
                throw new System.Exception(string.Format("Write to json directory does not exist path: {0} filname: {1}", path, fileName));
            }
            System.IO.Directory.CreateDirectory(path);
        }

        if (WriteToJson_Internal(path + '/' + fileName, hasSerializeAttribute, false, obj) == false)
        {
            throw new System.Exception(string.Format("Write to json failed path: {0} filname: {1}", path, fileName));
        }
    }

    /// <summary>
    /// Exports the given object to a JSON file stored in the specified path.
    /// </summary>
    /// <returns><c>true</c>, if to json was written, <c>false</c> otherwise.</returns>
    /// <param name="path">Where the JSON file will stored</param>
    /// <param name="fileName">The name that the JSON file will have</param>
    /// <param name="obj">The object to be written, could be of any type</param>
    public static bool WriteToJson(string path, string fileName, bool createDir, bool hasSerializeAttribute, bool writePretty, System.Object obj)
    {
        if (System.IO.Directory.Exists(path) == false)
        {
            if (createDir == false)
            {
                throw new System.Exception(string.Format("Write to json directory does not exist path: {0} filname: {1}", path, fileName));
            }
            System.IO.Directory.CreateDirectory(path);
        }

        return WriteToJson_Internal(path + '/' + fileName, hasSerializeAttribute, writePretty, obj);
    }

    public static bool WriteToJson(string fullPath, bool createDir, bool hasSerializeAttribute, bool writePretty, System.Object obj)
    {
        string path = System.IO.Path.GetDirectoryName(fullPath);
        if(System.IO.Directory.Exists(path) == false)
        {
            if(createDir == false)
            {
                throw new System.Exception("Write to json directory does not exist path: " + fullPath);
            }
            else
            {
                System.IO.Directory.CreateDirectory(path);
            }
        }
        return WriteToJson_Internal(fullPath, hasSerializeAttribute, writePretty, obj);
    }

    /// <summary>
    /// The lock is needed because HasSerializeAttributes and WritePretty are global LitJson
    /// settings set on each call. A null obj and any exception both return false, and nothing is
    /// written. An existing file is overwritten.
    /// </summary>
    private static bool WriteToJson_Internal(string filePath, bool hasSerializeAttribute, bool writePretty, System.Object obj)
    {
        try
        {
            lock (LockObject)
            {
                if (obj == null)
                {
                    return false;
                }

                LitJson.JsonMapper.HasSerializeAttributes = hasSerializeAttribute;
                LitJson.JsonMapper.WritePretty = writePretty;

                System.IO.TextWriter json = LitJson.JsonMapper.ToJsonData(obj);
                System.IO.File.WriteAllText(filePath, json.ToString());
                return true;
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Loads the given type from json file saved in the given path
    /// </summary>
    /// <param name="path">Where the file is located</param>
    /// <param name="fileName">Name of the Json file which content will be read</param>
    public static System.Object ReadFromJsonFile(string path, string fileName, bool hasSerializeAttribute, System.Type type)
    {
        string filePath = path + '/' + fileName;
        if (System.IO.File.Exists(filePath) == false)
        {
            Custom.PatcherJALRATO.Program.Log("Json read file does not exist: " + filePath);
            return null;
        }

        System.IO.StreamReader reader = new System.IO.StreamReader(filePath);
        System.Object results = ReadFromJson_Internal(type, reader, hasSerializeAttribute, null);
        // ReadFromJson_Internal catches parse errors, so the reader is still closed after a failed
        // parse.
        reader.Close();
        reader.Dispose();

        return results;
    }

    public static System.Object ReadFromJsonFile(string filePath, bool hasSerializeAttribute, System.Type type)
    {
        if (System.IO.File.Exists(filePath) == false)
        {
            Custom.PatcherJALRATO.Program.Log("Json read file does not exist: " + filePath);
            return null;
        }

        System.IO.StreamReader reader = new System.IO.StreamReader(filePath);
        System.Object results = ReadFromJson_Internal(type, reader, hasSerializeAttribute, null);
        reader.Close();
        reader.Dispose();

        return results;
    }

    public static System.Object ReadFromJsonFile(string path, string fileName, bool hasSerializeAttribute, System.Type type, System.Object reffObj)
    {
        string filePath = path + '/' + fileName;
        if (System.IO.File.Exists(filePath) == false)
        {
            Custom.PatcherJALRATO.Program.Log("Json read file does not exist: " + filePath);
            return null;
        }

        System.IO.StreamReader reader = new System.IO.StreamReader(filePath);
        System.Object results = ReadFromJson_Internal(type, reader, hasSerializeAttribute, reffObj);
        reader.Close();
        reader.Dispose();

        return results;
    }

    public static System.Object ReadFromJson(string jsonData, bool hasSerializeAttribute, System.Type type)
    {
        if (jsonData == null || jsonData.Length <= 0)
            return null;

        System.IO.StringReader stringReader = new System.IO.StringReader(jsonData);
        System.Object results = ReadFromJson_Internal(type, stringReader, hasSerializeAttribute, null);
        stringReader.Close();
        stringReader.Dispose();

        return results;
    }

    public static System.Object ReadFromJson(ref string jsonData, bool hasSerializeAttribute, System.Type type)
    {
        if (jsonData == null || jsonData.Length <= 0)
            return null;

        System.IO.StringReader stringReader = new System.IO.StringReader(jsonData);
        System.Object results = ReadFromJson_Internal(type, stringReader, hasSerializeAttribute, null);
        stringReader.Close();
        stringReader.Dispose();

        return results;
    }

    private static System.Object ReadFromJson(byte[] data, bool hasSerializeAttribute, System.Type type)
    {
        if (data == null || data.Length <= 0)
            return null;

        System.IO.StreamReader reader = new System.IO.StreamReader(new System.IO.MemoryStream(data));
        System.Object results = ReadFromJson_Internal(type, reader, hasSerializeAttribute, null);
        reader.Close();
        reader.Dispose();

        return results;
    }

    /// <summary>
    /// Returns null on any failure, and also when obj is given but neither the type nor its base
    /// type has a custom activator; in that case nothing is read. For an array type, obj is cast to
    /// object[].
    /// </summary>
    private static System.Object ReadFromJson_Internal(System.Type type, System.IO.TextReader textReader, bool hasSerializeAttribute, System.Object obj)
    {
        try
        {
            lock (LockObject)
            {
                LitJson.JsonMapper.HasSerializeAttributes = hasSerializeAttribute;
                if (obj != null)
                {
                    bool isArray = type.IsArray;
                    System.Type objType = type;
                    if (isArray)
                    {
                        objType = type.GetElementType();
                    }

                    if (LitJson.JsonMapper.ContainsCustomActivator(objType))
                    {
                        if (isArray)
                        {
                            AddObjectsArrayTable(obj);
                        }
                        else
                        {
                            AddObjectTable(obj);
                        }
                    }
                    else if(LitJson.JsonMapper.ContainsCustomActivator(objType.BaseType))
                    {
                        if (isArray)
                        {
                            AddObjectsArrayTable(obj);
                        }
                        else
                        {
                            AddObjectTable(obj);
                        }
                    }
                    else
                    {
                        Custom.PatcherJALRATO.Program.Log(string.Format("Json read data type: {0} is not suported by reff!", objType));
                        return null;
                    }
                }

                System.Object results = null;
                // StopJsonReader is reached only when ToObject does not throw.
                jReader.StartJsonReader(textReader);
                jReader.SkipNonMembers = skipNonMembers;
                results = LitJson.JsonMapper.ToObject(type, jReader);
                jReader.StopJsonReader();

                return results;
            }
        }
        catch (System.Exception e)
        {
            Custom.PatcherJALRATO.Program.Log(e.ToString());
        }

        return null;
    }
    #endregion
}
