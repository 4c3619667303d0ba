using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;


namespace LitJson
{
	/// <summary>
	/// Maps objects to JSON text and back through reflection. The settings are static and shared;
	/// JsonHelper sets them under its lock before each call.
	/// </summary>
	internal static class JsonMapper
	{
		private static bool hasSerializeAttributes;
		private static bool writePretty;

		private static Type serializeAttribute;
		private static Type nonSerializeAttribute;

		private static Type converterAttribute;
		private static ExporterFunc converterExporter;
		private static Func<Type, JsonReader, object> converterImporter;

		private static readonly Dictionary<Type, ExporterFunc> customExporters = new Dictionary<Type, ExporterFunc> ();
		// Keyed by the JSON value's type, then by the target type. An importer whose JSON type is
		// JsonReader is handed the reader itself.
		private static readonly Dictionary<Type, Dictionary<Type, ImporterFunc>> customImporters = new Dictionary<Type, Dictionary<Type, ImporterFunc>> ();
		// Nothing registers an activator, so ContainsCustomActivator is always false.
		private static readonly Dictionary<Type, Func<Type, object>> customActivators = new Dictionary<Type, Func<Type, object>> ();

		// Members differ with HasSerializeAttributes, so each setting has its own cache.
		private static readonly Dictionary<Type, List<PropertyMetadata>> publicMembers = new Dictionary<Type, List<PropertyMetadata>> ();
		private static readonly Dictionary<Type, List<PropertyMetadata>> attributeMembers = new Dictionary<Type, List<PropertyMetadata>> ();

		/// <summary>
		/// False maps public fields and readable public properties; true maps the fields marked
		/// with the serialize attribute, private ones included.
		/// </summary>
		public static bool HasSerializeAttributes { set { hasSerializeAttributes = value; } }

		public static bool WritePretty { set { writePretty = value; } }

		/// <summary>
		/// Members marked with exclude are never mapped.
		/// </summary>
		public static void SetSerializeAttributes (Type include, Type exclude)
		{
			serializeAttribute = include;
			nonSerializeAttribute = exclude;
		}

		/// <summary>
		/// Fields marked with attributeType are written by exporter and read by importer, which
		/// reads its own next token.
		/// </summary>
		public static void SetSerializeConverter (Type attributeType, ExporterFunc exporter, Func<Type, JsonReader, object> importer)
		{
			converterAttribute = attributeType;
			converterExporter = exporter;
			converterImporter = importer;
		}

		public static void RegisterExporter<T> (ExporterFunc<T> exporter)
		{
			customExporters[typeof (T)] = delegate (object obj, JsonWriter writer) {
				exporter ((T)obj, writer);
			};
		}

		public static void RegisterImporter<TJson, TValue> (ImporterFunc<TJson, TValue> importer)
		{
			Dictionary<Type, ImporterFunc> importers;
			if (!customImporters.TryGetValue (typeof (TJson), out importers)) {
				importers = new Dictionary<Type, ImporterFunc> ();
				customImporters[typeof (TJson)] = importers;
			}

			importers[typeof (TValue)] = delegate (object input) {
				return importer ((TJson)input);
			};
		}

		public static bool ContainsCustomActivator (Type type)
		{
			return customActivators.ContainsKey (type);
		}

		/// <summary>
		/// Returns a StringWriter holding the JSON text of obj.
		/// </summary>
		public static TextWriter ToJsonData (object obj)
		{
			StringWriter textWriter = new StringWriter (CultureInfo.InvariantCulture);
			WriteValue (obj, new JsonWriter (textWriter, writePretty));
			return textWriter;
		}

		/// <summary>
		/// Reads one value as type; text left after it throws.
		/// </summary>
		public static object ToObject (Type type, JsonReader reader)
		{
			// ReadValue leaves the reader on the value's last token, so this Read must reach the
			// end of the text. Any text left after the value throws here.
			object result = ReadValue (type, reader);
			reader.Read ();
			return result;
		}

		/// <summary>
		/// Reads the next value as type; returns null when the next token ends an array.
		/// </summary>
		public static object ReadValueFromCustomImporter (Type type, JsonReader reader)
		{
			return ReadValue (type, reader);
		}

		private static void WriteValue (object obj, JsonWriter writer)
		{
			if (obj == null) {
				writer.Write (null);
				return;
			}

			Type type = obj.GetType ();

			ExporterFunc exporter;
			// The lookup uses the exact runtime type, so a subclass does not match. It runs before
			// the built-in cases, so an exporter registered for string or bool takes over from
			// them.
			if (customExporters.TryGetValue (type, out exporter)) {
				exporter (obj, writer);
				return;
			}

			if (obj is string) {
				writer.Write ((string)obj);
				return;
			}

			if (obj is bool) {
				writer.Write ((bool)obj ? "true" : "false", false);
				return;
			}

			if (obj is Enum) {
				// Format "D" writes the numeric value, so an enum whose underlying value is 2 is
				// written as 2.
				writer.Write (((Enum)obj).ToString ("D"), false);
				return;
			}

			if ((type.IsPrimitive && type != typeof (char)) || obj is decimal) {
				// With the invariant culture, 1.5 is written as "1.5" and never as "1,5".
				writer.Write (Convert.ToString (obj, CultureInfo.InvariantCulture), false);
				return;
			}

			// IDictionary is tested before IList. Keys are written through ToString.
			if (obj is IDictionary) {
				writer.WriteObjectStart ();
				foreach (DictionaryEntry entry in (IDictionary)obj) {
					writer.WritePropertyName (entry.Key.ToString ());
					WriteValue (entry.Value, writer);
				}
				writer.WriteObjectEnd ();
				return;
			}

			if (obj is IList) {
				writer.WriteArrayStart ();
				foreach (object item in (IList)obj)
					WriteValue (item, writer);
				writer.WriteArrayEnd ();
				return;
			}

			writer.WriteObjectStart ();
			foreach (PropertyMetadata member in GetMembers (type)) {
				object memberValue = member.IsField ?
					((FieldInfo)member.Info).GetValue (obj) :
					((PropertyInfo)member.Info).GetValue (obj, null);

				writer.WritePropertyName (member.Info.Name);
				if (member.hasConverterAttribute)
					converterExporter (memberValue, writer);
				else
					WriteValue (memberValue, writer);
			}
			writer.WriteObjectEnd ();
		}

		private static object ReadValue (Type type, JsonReader reader)
		{
			// A null return with the ArrayEnd token tells ReadArray that its array has ended. A
			// JSON null item carries the Null token instead, so it is kept.
			reader.Read ();
			if (reader.Token == JsonToken.ArrayEnd)
				return null;

			Dictionary<Type, ImporterFunc> importers;
			ImporterFunc importer;
			// Importers registered for JsonReader run before the token switch. They get the reader
			// on its current token. Null skips them so that null still meets the value-type check.
			if (reader.Token != JsonToken.Null &&
				customImporters.TryGetValue (typeof (JsonReader), out importers) &&
				importers.TryGetValue (type, out importer))
				return importer (reader);

			switch (reader.Token) {
			case JsonToken.Null:
				if (type.IsValueType)
					throw new JsonException (string.Format ("Can't assign null to an instance of type {0}", type));
				return null;

			case JsonToken.Int:
			case JsonToken.Long:
			case JsonToken.Double:
			case JsonToken.String:
			case JsonToken.Boolean:
				return ConvertValue (type, reader.Value);

			case JsonToken.ArrayStart:
				return ReadArray (type, reader);

			case JsonToken.ObjectStart:
				if (typeof (IDictionary).IsAssignableFrom (type))
					return ReadDictionary (type, reader);
				return ReadObject (type, reader);
			}

			throw new JsonException (string.Format ("Unexpected token {0} for type {1}", reader.Token, type));
		}

		/// <summary>
		/// Turns a read string, number or boolean into type: directly when it fits, then through a
		/// registered importer, then as an enum or another number type.
		/// </summary>
		private static object ConvertValue (Type type, object jsonValue)
		{
			Type jsonType = jsonValue.GetType ();
			// JSON int 5 goes directly into an object or int target. A long target is not
			// assignable from int, so it reaches ChangeType below.
			if (type.IsAssignableFrom (jsonType))
				return jsonValue;

			Dictionary<Type, ImporterFunc> importers;
			ImporterFunc importer;
			if (customImporters.TryGetValue (jsonType, out importers) &&
				importers.TryGetValue (type, out importer))
				return importer (jsonValue);

			bool isNumber = !(jsonValue is string) && !(jsonValue is bool);
			// Enum.ToObject does not check that the number names a defined member.
			if (isNumber && type.IsEnum)
				return Enum.ToObject (type, jsonValue);

			if (isNumber && (type.IsPrimitive || type == typeof (decimal)))
				return Convert.ChangeType (jsonValue, type, CultureInfo.InvariantCulture);

			throw new JsonException (string.Format ("Can't assign value '{0}' (type {1}) to type {2}", jsonValue, jsonType, type));
		}

		private static object ReadArray (Type type, JsonReader reader)
		{
			Type itemType;
			IList list;
			if (type.IsArray) {
				itemType = type.GetElementType ();
				// The length is unknown until ArrayEnd, so items are gathered in an ArrayList
				// first.
				list = new ArrayList ();
			}
			else if (typeof (IList).IsAssignableFrom (type) && type.IsGenericType) {
				itemType = type.GetGenericArguments ()[0];
				// A generic list needs a parameterless constructor. Its first type argument is the
				// item type.
				list = (IList)Activator.CreateInstance (type);
			}
			else {
				throw new JsonException (string.Format ("Type {0} can't act as an array", type));
			}

			while (true) {
				object item = ReadValue (itemType, reader);
				if (item == null && reader.Token == JsonToken.ArrayEnd)
					break;
				list.Add (item);
			}

			if (!type.IsArray)
				return list;

			Array array = Array.CreateInstance (itemType, list.Count);
			list.CopyTo (array, 0);
			return array;
		}

		private static object ReadDictionary (Type type, JsonReader reader)
		{
			// The target must be generic with the value type as its second argument. Keys always
			// go in as strings.
			Type valueType = type.GetGenericArguments ()[1];
			IDictionary dictionary = (IDictionary)Activator.CreateInstance (type);

			while (true) {
				reader.Read ();
				if (reader.Token == JsonToken.ObjectEnd)
					break;

				string key = (string)reader.Value;
				// A repeated key keeps its last value.
				dictionary[key] = ReadValue (valueType, reader);
			}

			return dictionary;
		}

		private static object ReadObject (Type type, JsonReader reader)
		{
			// The type needs a public parameterless constructor.
			object instance = Activator.CreateInstance (type);
			List<PropertyMetadata> members = GetMembers (type);

			while (true) {
				reader.Read ();
				if (reader.Token == JsonToken.ObjectEnd)
					break;

				string name = (string)reader.Value;
				// Names match case-sensitively.
				int index = members.FindIndex (delegate (PropertyMetadata m) { return m.Info.Name == name; });
				if (index < 0) {
					if (!reader.SkipNonMembers)
						throw new JsonException (string.Format ("The type {0} doesn't have the property '{1}'", type, name));
					// The skip reads past the unknown member's value so that the next Read lands
					// on a name or on ObjectEnd.
					SkipValue (reader);
					continue;
				}

				PropertyMetadata member = members[index];
				if (member.hasConverterAttribute) {
					((FieldInfo)member.Info).SetValue (instance, converterImporter (member.Type, reader));
				}
				else if (member.IsField) {
					((FieldInfo)member.Info).SetValue (instance, ReadValue (member.Type, reader));
				}
				else {
					// Read-only properties, such as counts computed from fields, are read and ignored.
					PropertyInfo property = (PropertyInfo)member.Info;
					// The value must still be read past, or the next name would be read from
					// inside it.
					if (property.GetSetMethod () == null)
						SkipValue (reader);
					else
						property.SetValue (instance, ReadValue (member.Type, reader), null);
				}
			}

			return instance;
		}

		/// <summary>
		/// Reads past the next value, nested objects and arrays included.
		/// </summary>
		private static void SkipValue (JsonReader reader)
		{
			// A scalar ends the loop after one Read. For [1,[2]] depth goes 1, 2, 1, 0.
			int depth = 0;
			do {
				reader.Read ();
				if (reader.Token == JsonToken.ObjectStart || reader.Token == JsonToken.ArrayStart)
					depth++;
				else if (reader.Token == JsonToken.ObjectEnd || reader.Token == JsonToken.ArrayEnd)
					depth--;
			} while (depth > 0);
		}

		private static List<PropertyMetadata> GetMembers (Type type)
		{
			// Entries are built once per type. Later calls to SetSerializeAttributes or
			// SetSerializeConverter do not rebuild them.
			Dictionary<Type, List<PropertyMetadata>> cache = hasSerializeAttributes ? attributeMembers : publicMembers;
			List<PropertyMetadata> members;
			if (cache.TryGetValue (type, out members))
				return members;

			members = new List<PropertyMetadata> ();
			BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
			if (hasSerializeAttributes)
				flags |= BindingFlags.NonPublic;

			foreach (FieldInfo field in type.GetFields (flags)) {
				// IsDefined throws ArgumentNullException on a null type, so both attribute calls
				// must run before the first mapping.
				if (field.IsDefined (nonSerializeAttribute, true))
					continue;
				if (hasSerializeAttributes && !field.IsDefined (serializeAttribute, true))
					continue;

				PropertyMetadata member = new PropertyMetadata ();
				member.Info = field;
				member.IsField = true;
				member.Type = field.FieldType;
				member.hasConverterAttribute = field.IsDefined (converterAttribute, true);
				members.Add (member);
			}

			// In attribute mode only marked fields are mapped, never properties.
			if (!hasSerializeAttributes) {
				foreach (PropertyInfo property in type.GetProperties (flags)) {
					// Write-only properties and indexers are skipped.
					if (property.GetGetMethod () == null || property.GetIndexParameters ().Length > 0)
						continue;

					PropertyMetadata member = new PropertyMetadata ();
					member.Info = property;
					member.IsField = false;
					member.Type = property.PropertyType;
					members.Add (member);
				}
			}

			cache[type] = members;
			return members;
		}
	}
}
