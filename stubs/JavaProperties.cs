/*
 * Stand-in for Kajabity.Tools.Java (not served by any registry here): a Java .properties file
 * reader and writer with the members the installer calls. Handles comments, '=' / ':' / blank
 * separators, backslash escapes (\uXXXX too) and line continuations.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Kajabity.Tools.Java
{
	public class JavaProperties : Hashtable
	{
		public string GetProperty (string key)
		{
			return this [key] as string;
		}

		public string GetProperty (string key, string defaultValue)
		{
			return GetProperty (key) ?? defaultValue;
		}

		public void SetProperty (string key, string value)
		{
			this [key] = value;
		}

		public void Load (Stream stream)
		{
			var reader = new StreamReader (stream, Encoding.GetEncoding ("ISO-8859-1"));
			string line;
			while ((line = reader.ReadLine ()) != null) {
				line = line.TrimStart ();
				if (line.Length == 0 || line [0] == '#' || line [0] == '!')
					continue;
				while (EndsWithContinuation (line)) {
					string next = reader.ReadLine ();
					line = line.Substring (0, line.Length - 1) + (next ?? String.Empty).TrimStart ();
					if (next == null)
						break;
				}
				int sep = FindSeparator (line);
				string key = line.Substring (0, sep);
				string rest = sep < line.Length ? line.Substring (sep + 1).TrimStart () : String.Empty;
				if (sep < line.Length && Char.IsWhiteSpace (line [sep]) && rest.Length > 0 && (rest [0] == '=' || rest [0] == ':'))
					rest = rest.Substring (1).TrimStart ();
				this [Unescape (key)] = Unescape (rest);
			}
		}

		public void Store (Stream stream, string comments)
		{
			var writer = new StreamWriter (stream, Encoding.GetEncoding ("ISO-8859-1"));
			if (!String.IsNullOrEmpty (comments))
				writer.WriteLine ("#" + comments);
			foreach (DictionaryEntry e in this)
				writer.WriteLine (Escape ((string) e.Key, true) + "=" + Escape ((string) e.Value, false));
			writer.Flush ();
		}

		static bool EndsWithContinuation (string line)
		{
			int n = 0;
			for (int i = line.Length - 1; i >= 0 && line [i] == '\\'; i--)
				n++;
			return n % 2 == 1;
		}

		static int FindSeparator (string line)
		{
			for (int i = 0; i < line.Length; i++) {
				char c = line [i];
				if (c == '\\')
					i++;
				else if (c == '=' || c == ':' || Char.IsWhiteSpace (c))
					return i;
			}
			return line.Length;
		}

		static string Unescape (string s)
		{
			var sb = new StringBuilder ();
			for (int i = 0; i < s.Length; i++) {
				char c = s [i];
				if (c != '\\' || i + 1 >= s.Length) {
					sb.Append (c);
					continue;
				}
				c = s [++i];
				switch (c) {
					case 't': sb.Append ('\t'); break;
					case 'n': sb.Append ('\n'); break;
					case 'r': sb.Append ('\r'); break;
					case 'f': sb.Append ('\f'); break;
					case 'u':
						sb.Append ((char) Convert.ToInt32 (s.Substring (i + 1, 4), 16));
						i += 4;
						break;
					default: sb.Append (c); break;
				}
			}
			return sb.ToString ();
		}

		static string Escape (string s, bool isKey)
		{
			var sb = new StringBuilder ();
			foreach (char c in s ?? String.Empty) {
				switch (c) {
					case '\\': sb.Append ("\\\\"); break;
					case '\t': sb.Append ("\\t"); break;
					case '\n': sb.Append ("\\n"); break;
					case '\r': sb.Append ("\\r"); break;
					case '=': case ':': case '#': case '!':
						sb.Append ('\\').Append (c); break;
					case ' ':
						sb.Append (isKey ? "\\ " : " "); break;
					default:
						if (c > 0xff)
							sb.AppendFormat ("\\u{0:x4}", (int) c);
						else
							sb.Append (c);
						break;
				}
			}
			return sb.ToString ();
		}
	}
}
