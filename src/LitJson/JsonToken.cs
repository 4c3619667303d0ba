namespace LitJson {

	/// <summary>
	/// Kinds of token JsonReader.Read gives.
	/// </summary>
	public enum JsonToken {
		None,
		ObjectStart,
		PropertyName,
		ObjectEnd,
		ArrayStart,
		ArrayEnd,
		Int,
		Long,
		Double,
		String,
		Boolean,
		Null
	}

}
