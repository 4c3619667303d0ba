/*
 * Declares importer delegates mapping an input to a value: internal untyped, public generic.
 */
namespace LitJson {

	internal delegate object ImporterFunc (object input);
	public delegate TValue ImporterFunc<TJson, TValue> (TJson input);

}
