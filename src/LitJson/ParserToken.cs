namespace LitJson {

	/// <summary>
	/// Lexical tokens of the JSON text; JsonException names the one that was not expected.
	/// </summary>
	internal enum ParserToken {
		End,
		ObjectStart,
		ObjectEnd,
		ArrayStart,
		ArrayEnd,
		Colon,
		Comma,
		String,
		Number,
		True,
		False,
		Null
	}

}
