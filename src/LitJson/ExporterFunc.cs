/*
 * Declares exporter delegates, untyped internal and generic public, each receiving a value and
 * JsonWriter.
 */
namespace LitJson {

	internal delegate void ExporterFunc (object obj, JsonWriter writer);
	public delegate void ExporterFunc<T> (T obj, JsonWriter writer);

}
