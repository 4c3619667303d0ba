using System;
using System.Collections.Generic;
using System.IO;
using System.Text;


namespace LitJson
{
	/// <summary>
	/// Writes JSON text. The writer places the commas between values and members itself; an
	/// explicit WriteArrayObjectSeperator stands for the next one, so none is doubled.
	/// </summary>
	public class JsonWriter
	{
		private class WriterContext
		{
			public Condition Container;
			public int Count;
			public bool SeparatorWritten;
		}

		private static readonly string indentUnit = "    ";

		private TextWriter writer;
		private bool pretty;
		private Stack<WriterContext> contexts = new Stack<WriterContext> ();
		private WriterContext context;

		internal JsonWriter (TextWriter writer, bool pretty)
		{
			this.writer = writer;
			this.pretty = pretty;
			context = new WriterContext ();
			context.Container = Condition.NotAProperty;
		}

		/// <summary>
		/// Writes a quoted, escaped string; null writes null.
		/// </summary>
		public void Write (string str)
		{
			Write (str, true);
		}

		/// <summary>
		/// With isString false the text is written as it is, for numbers, booleans and text the
		/// caller has already formatted.
		/// </summary>
		public void Write (string str, bool isString)
		{
			BeforeValue ();
			if (str == null)
				writer.Write ("null");
			else if (isString)
				WriteString (str);
			else
				writer.Write (str);
		}

		public void WriteArrayStart ()
		{
			BeforeValue ();
			writer.Write ('[');
			PushContext (Condition.InArray);
		}

		public void WriteArrayEnd ()
		{
			PopContext ();
			writer.Write (']');
		}

		public void WriteArrayObjectSeperator ()
		{
			if (context.Count > 0 && !context.SeparatorWritten) {
				writer.Write (',');
				context.SeparatorWritten = true;
			}
		}

		internal void WriteObjectStart ()
		{
			BeforeValue ();
			writer.Write ('{');
			PushContext (Condition.InObject);
		}

		internal void WriteObjectEnd ()
		{
			PopContext ();
			writer.Write ('}');
		}

		internal void WritePropertyName (string name)
		{
			if (context.Count > 0 && !context.SeparatorWritten)
				writer.Write (',');
			context.SeparatorWritten = false;
			context.Count++;
			WriteNewLine ();
			WriteString (name);
			writer.Write (pretty ? ": " : ":");
		}

		private void BeforeValue ()
		{
			// In an object the property name has placed the separator.
			if (context.Container == Condition.InObject)
				return;

			if (context.Container == Condition.InArray) {
				if (context.Count > 0 && !context.SeparatorWritten)
					writer.Write (',');
				context.SeparatorWritten = false;
				WriteNewLine ();
			}
			context.Count++;
		}

		private void PushContext (Condition container)
		{
			contexts.Push (context);
			context = new WriterContext ();
			context.Container = container;
		}

		private void PopContext ()
		{
			bool hadValues = context.Count > 0;
			context = contexts.Pop ();
			if (hadValues)
				WriteNewLine ();
		}

		private void WriteNewLine ()
		{
			if (!pretty)
				return;

			writer.Write ('\n');
			for (int i = 0; i < contexts.Count; i++)
				writer.Write (indentUnit);
		}

		private void WriteString (string str)
		{
			StringBuilder builder = new StringBuilder (str.Length + 2);
			builder.Append ('"');
			foreach (char c in str) {
				switch (c) {
				case '"':  builder.Append ("\\\""); break;
				case '\\': builder.Append ("\\\\"); break;
				case '\n': builder.Append ("\\n"); break;
				case '\r': builder.Append ("\\r"); break;
				case '\t': builder.Append ("\\t"); break;
				case '\b': builder.Append ("\\b"); break;
				case '\f': builder.Append ("\\f"); break;
				default:
					if (c < ' ')
						builder.AppendFormat ("\\u{0:x4}", (int)c);
					else
						builder.Append (c);
					break;
				}
			}
			builder.Append ('"');
			writer.Write (builder.ToString ());
		}
	}
}
