/*
 * Splits comma-separated text into key=value pairs, one per ReadPair call, which advances an
 * internal position and stores the pair for GetKey and GetValue. ReadToken returns raw text up to
 * a separator and then reads the next pair starting at that separator.
 */
using ChartDirector;
using ChartDirector.Internal;
using System;

namespace ChartDirector.Internal
{
	//
	// Parser for property strings.
	//
	internal class KeyValueParser
	{
		private string text;
		private int pos;
		private string key, value;

		internal KeyValueParser(string text)
		{
			this.text = text;
			pos = 0;
		}

		// Go to the next property
		internal bool ReadPair()
		{
			if (pos >= text.Length) return false;

			// Find next comma
			int commaPos = text.IndexOf(',', pos);
			if (-1 == commaPos) commaPos = text.Length;

			// Find next equal sign before the next comma
			int eqPos = text.IndexOf('=', pos);
			// A segment without an equals sign before its comma becomes a key with an empty value,
			// and nothing is trimmed: "a, b=1" yields "a", then " b" with "1".
			if ((-1 == eqPos) || (eqPos >= commaPos))
			{
				key = text.Substring(pos, commaPos - pos);
				value = "";
			}
			else
			{
				key = text.Substring(pos, eqPos - pos);
				value = text.Substring(eqPos + 1, commaPos - (eqPos + 1));
			}

			// Go beyond the comma
			pos = commaPos + 1;

			return true;
		}

		// Get the text from the current position upto the given separator
		internal string ReadToken(char separator)
		{
			if (pos >= text.Length) return "";

			// Find the seperator
			int sepPos = text.IndexOf(separator, pos);
			if (-1 == sepPos) sepPos = text.Length;
			String s = text.Substring(pos, sepPos - pos);

			pos = sepPos;
			ReadPair(); // Go to the next property

			return s;
		}

		internal string GetKey()
		{
			return key;
		}

		internal string GetValue()
		{
			return value;
		}
	}
}
