/*
 * Carries LitJson parsing errors. The internal constructors build an "Invalid token" message from
 * a ParserToken or an "Invalid character" message from a character code, and the public ones take
 * a caller's message, each optionally with an inner exception.
 */
using System;


namespace LitJson
{
	public class JsonException : Exception
	{
		public JsonException ()
		{
		}

		internal JsonException (ParserToken token) : 
			base (String.Format (
					"Invalid token '{0}' in input string", 
					token))
		{
		}

		internal JsonException (ParserToken token,
					Exception inner_exception) : 
			base (String.Format (
					"Invalid token '{0}' in input string", token),
					inner_exception)
		{
		}

		/// <summary>
		/// The int is cast to char for the message, so 65 shows as 'A'.
		/// </summary>
		internal JsonException (int c) : 
			base (String.Format (
					"Invalid character '{0}' in input string", (char)c))
		{
		}


		internal JsonException (int c, 
					Exception inner_exception) : 
			base (String.Format (
					"Invalid character '{0}' in input string", (char)c),
					inner_exception)
		{
		}

		public JsonException (string message) : base (message)
		{
		}
		
		public JsonException (string message, 
				      Exception inner_exception) : 
			base (message, inner_exception)
		{
		}
	}
}
