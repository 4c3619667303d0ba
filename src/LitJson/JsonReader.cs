using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;


namespace LitJson
{
	/// <summary>
	/// Reads JSON text one token at a time. Strings may be in double or single quotes. One reader
	/// can be reused: StartJsonReader resets it for new text.
	/// </summary>
	public class JsonReader
	{
		private enum Position
		{
			Opened,
			AfterComma,
			AfterValue
		}

		private TextReader reader;
		// One entry per open object (true) or array (false).
		private Stack<bool> containers = new Stack<bool> ();
		private Position position;
		private bool afterName;
		private bool started;
		private bool finished;
		private JsonToken token;
		private object value;
		private string lexString;
		private string lexNumber;

		public JsonToken Token { get { return token; } }

		public object Value { get { return value; } }

		/// <summary>
		/// Read by JsonMapper: members the target type lacks are skipped instead of throwing.
		/// </summary>
		public bool SkipNonMembers { get; set; }

		public JsonReader ()
		{
		}

		public void StartJsonReader (TextReader textReader)
		{
			reader = textReader;
			containers.Clear ();
			position = Position.Opened;
			afterName = false;
			started = false;
			finished = false;
			token = JsonToken.None;
			value = null;
		}

		/// <summary>
		/// Drops the text reader; closing it is the caller's job.
		/// </summary>
		public void StopJsonReader ()
		{
			// Read must not run again until StartJsonReader sets a new text reader.
			reader = null;
		}

		/// <summary>
		/// Moves to the next token; false once the top-level value has been read to its end.
		/// </summary>
		public bool Read ()
		{
			if (finished)
				return false;

			ParserToken next = NextToken ();

			// At the top level the first token is the value. After that only the end of the text
			// is allowed.
			if (containers.Count == 0) {
				if (started) {
					if (next != ParserToken.End)
						throw new JsonException (next);
					// Once finished, Read returns false without touching the text reader.
					finished = true;
					token = JsonToken.None;
					value = null;
					return false;
				}
				started = true;
				return ReadValue (next);
			}

			// The token after a name is that property's value, whatever the position.
			if (afterName) {
				afterName = false;
				return ReadValue (next);
			}

			bool inObject = containers.Peek ();
			ParserToken close = inObject ? ParserToken.ObjectEnd : ParserToken.ArrayEnd;

			if (position == Position.AfterValue) {
				if (next == close)
					return Close (inObject);
				if (next != ParserToken.Comma)
					throw new JsonException (next);
				position = Position.AfterComma;
				next = NextToken ();
			}
			else if (position == Position.Opened && next == close) {
				return Close (inObject);
			}

			if (!inObject)
				return ReadValue (next);

			if (next != ParserToken.String)
				throw new JsonException (next);
			// Names must be strings. The name is kept before the colon is read.
			string name = lexString;
			ParserToken colon = NextToken ();
			if (colon != ParserToken.Colon)
				throw new JsonException (colon);

			afterName = true;
			token = JsonToken.PropertyName;
			value = name;
			return true;
		}

		private bool ReadValue (ParserToken next)
		{
			value = null;
			switch (next) {
			case ParserToken.ObjectStart:
				containers.Push (true);
				position = Position.Opened;
				token = JsonToken.ObjectStart;
				return true;
			case ParserToken.ArrayStart:
				containers.Push (false);
				position = Position.Opened;
				token = JsonToken.ArrayStart;
				return true;
			case ParserToken.String:
				token = JsonToken.String;
				value = lexString;
				break;
			case ParserToken.Number:
				ReadNumber ();
				break;
			case ParserToken.True:
			case ParserToken.False:
				token = JsonToken.Boolean;
				value = next == ParserToken.True;
				break;
			case ParserToken.Null:
				token = JsonToken.Null;
				break;
			default:
				throw new JsonException (next);
			}

			position = Position.AfterValue;
			return true;
		}

		private bool Close (bool inObject)
		{
			containers.Pop ();
			// A closed container counts as a value in its parent, so a comma or close must follow
			// it.
			position = Position.AfterValue;
			token = inObject ? JsonToken.ObjectEnd : JsonToken.ArrayEnd;
			value = null;
			return true;
		}

		/// <summary>
		/// A number without fraction or exponent is an int when it fits, else a long; the rest are
		/// doubles.
		/// </summary>
		private void ReadNumber ()
		{
			// "12" becomes an int, "3000000000" a long, and "1e3" the double 1000. Digits too
			// large for a long also end as a double.
			if (lexNumber.IndexOfAny (new char[] { '.', 'e', 'E' }) < 0) {
				int intValue;
				if (int.TryParse (lexNumber, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out intValue)) {
					token = JsonToken.Int;
					value = intValue;
					return;
				}
				long longValue;
				if (long.TryParse (lexNumber, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out longValue)) {
					token = JsonToken.Long;
					value = longValue;
					return;
				}
			}

			double doubleValue;
			// The lexer takes any run of digits, signs, dots and e. A run such as "1-2" fails
			// every parse and throws here.
			if (!double.TryParse (lexNumber, NumberStyles.Float, CultureInfo.InvariantCulture, out doubleValue))
				throw new JsonException (string.Format ("Invalid number '{0}' in input string", lexNumber));
			token = JsonToken.Double;
			value = doubleValue;
		}

		private ParserToken NextToken ()
		{
			int c = reader.Read ();
			while (c == ' ' || c == '\t' || c == '\r' || c == '\n')
				c = reader.Read ();

			switch (c) {
			case -1:  return ParserToken.End;
			case '{': return ParserToken.ObjectStart;
			case '}': return ParserToken.ObjectEnd;
			case '[': return ParserToken.ArrayStart;
			case ']': return ParserToken.ArrayEnd;
			case ':': return ParserToken.Colon;
			case ',': return ParserToken.Comma;
			case '"':
			case '\'':
				lexString = LexString ((char)c);
				return ParserToken.String;
			}

			if (c == '-' || (c >= '0' && c <= '9')) {
				StringBuilder number = new StringBuilder ();
				number.Append ((char)c);
				int p = reader.Peek ();
				while ((p >= '0' && p <= '9') || p == '.' || p == 'e' || p == 'E' || p == '+' || p == '-') {
					number.Append ((char)reader.Read ());
					p = reader.Peek ();
				}
				lexNumber = number.ToString ();
				return ParserToken.Number;
			}

			// Only lowercase words are read, so True or NULL throws.
			if (c >= 'a' && c <= 'z') {
				StringBuilder word = new StringBuilder ();
				word.Append ((char)c);
				int p = reader.Peek ();
				while (p >= 'a' && p <= 'z') {
					word.Append ((char)reader.Read ());
					p = reader.Peek ();
				}
				switch (word.ToString ()) {
				case "true":  return ParserToken.True;
				case "false": return ParserToken.False;
				case "null":  return ParserToken.Null;
				}
			}

			throw new JsonException (c);
		}

		private string LexString (char quote)
		{
			StringBuilder builder = new StringBuilder ();
			while (true) {
				int c = reader.Read ();
				// An unclosed string throws.
				if (c == -1)
					throw new JsonException (ParserToken.End);
				// A string ends only on its own quote, so 'say "hi"' keeps its double quotes.
				if (c == quote)
					return builder.ToString ();
				if (c != '\\') {
					builder.Append ((char)c);
					continue;
				}

				c = reader.Read ();
				switch (c) {
				case '"':
				case '\'':
				case '\\':
				case '/':
					builder.Append ((char)c);
					break;
				case 'b': builder.Append ('\b'); break;
				case 'f': builder.Append ('\f'); break;
				case 'n': builder.Append ('\n'); break;
				case 'r': builder.Append ('\r'); break;
				case 't': builder.Append ('\t'); break;
				case 'u':
					char[] hex = new char[4];
					int code;
					if (reader.ReadBlock (hex, 0, 4) < 4 ||
						!int.TryParse (new string (hex), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
						throw new JsonException (c);
					builder.Append ((char)code);
					break;
				default:
					throw new JsonException (c);
				}
			}
		}
	}
}
