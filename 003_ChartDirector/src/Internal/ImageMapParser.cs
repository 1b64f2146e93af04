/*
 * Splits an HTML image-map string into tag segments, turns each segment's coords into an integer
 * array, and answers hit tests by finding the first area whose shape contains a point. The href,
 * title and dynamic attributes are parsed only when an area is first hit, and the result is cached
 * for that segment. FindArea keeps the last point and the last matched index between calls. A
 * repeated query at the same point returns the cached result, and a call with A_2 false continues
 * scanning after the previous match.
 */
using System;
using System.Collections;
using System.Collections.Generic;
namespace ChartDirector.Internal
{
	internal class ImageMapParser
	{
		private List<string> segments;
		private Hashtable[] attributeCache;
		private int[][] coordinates;
		private int currentIndex;
		private int lastX;
		private int lastY;
		internal ImageMapParser(string A_0)
		{
			this.currentIndex = -1;
			// This sentinel means no point has been remembered yet. FindArea checks against it
			// before trusting lastX and lastY.
			this.lastX = -2147483647;
			this.segments = new List<string>();
			for (int i = 0; i < A_0.Length; i++)
			{
				int index = i;
				int num;
				do
				{
					// A '>' preceded by '*' does not end a segment. For example, "a*>b>" becomes
					// one segment ending at the second '>'.
					num = A_0.IndexOf('>', i + 1);
					i = num;
				}
				while (num > 0 && A_0[i - 1] == '*');
				bool flag = i < 0;
				if (flag)
				{
					// When no closing '>' remains, IndexOf returns -1 and the rest of the string
					// becomes the last segment.
					i = A_0.Length - 1;
				}
				this.segments.Add(A_0.Substring(index, i - index + 1));
			}
			this.coordinates = new int[this.segments.Count][];
			this.attributeCache = new Hashtable[this.segments.Count];
			char[] separator = new char[]
			{
				','
			};
			for (int i = 0; i < this.segments.Count; i++)
			{
				string[] array = this.GetAttribute(this.segments[i], "coords=").Split(separator);
				// A segment with fewer than three numbers is not a hit-testable area, so its
				// coordinates stay null.
				bool flag2 = array.Length >= 3;
				if (flag2)
				{
					int[] array2 = new int[array.Length];
					for (int j = 0; j < array.Length; j++)
					{
						array2[j] = ArrayUtil.d(array[j]);
					}
					this.coordinates[i] = array2;
				}
				else
				{
					this.coordinates[i] = null;
				}
			}
		}
		internal Hashtable FindArea(int A_0, int A_1, bool A_2)
		{
			if (A_2)
			{
				if (this.coordinates == null)
				{
					return null;
				}
				// The same point as the previous call returns the cached match, or null, without
				// rescanning.
				if (A_0 == this.lastX && A_1 == this.lastY)
				{
					if (this.currentIndex < 0)
					{
						return null;
					}
					return this.attributeCache[this.currentIndex];
				}
				bool resume = this.lastX != -2147483647;
				this.lastX = A_0;
				this.lastY = A_1;
				// For maps with more than 200 areas, the previous match is re-tested first. It is
				// reused unless it has a dynamic attribute or its path starts with "!" or "~!".
				// Its cache entry is non-null because currentIndex is set only after caching.
				if (resume && this.currentIndex >= 0 && this.coordinates.Length > 200)
				{
					if (this.IsInside(this.coordinates[this.currentIndex], A_0, A_1))
					{
						Hashtable hashtable = this.attributeCache[this.currentIndex];
						if (!hashtable.ContainsKey("dynamic"))
						{
							string text = (string)hashtable["path"];
							if (text == null || (!text.StartsWith("!") && !text.StartsWith("~!")))
							{
								return hashtable;
							}
						}
					}
				}
			}
			else
			{
				this.lastX = -2147483647;
			}
			// A_2 true restarts from 0. A_2 false continues after the previous match, which lets a
			// caller step through overlapping areas.
			for (int i = (!A_2) ? Math.Max(0, this.currentIndex + 1) : 0; i < this.coordinates.Length; i++)
			{
				if (this.coordinates[i] != null && this.IsInside(this.coordinates[i], A_0, A_1))
				{
					Hashtable hashtable = this.attributeCache[i];
					if (hashtable == null)
					{
						string text = this.segments[i];
						// The segments after the hit, up to the next segment with coordinates, are
						// appended before parsing.
						for (int j = i + 1; j < this.coordinates.Length && this.coordinates[j] == null; j++)
						{
							text += this.segments[j];
						}
						hashtable = (this.attributeCache[i] = this.ParseAttributes(text));
					}
					this.currentIndex = i;
					return hashtable;
				}
			}
			// Resetting to -1 makes the next continuing call start from index 0.
			this.currentIndex = -1;
			return null;
		}
		private bool IsInside(int[] A_0, int A_1, int A_2)
		{
			bool flag = A_0.Length == 3;
			if (flag)
			{
				// Circle x,y,r with an inclusive boundary. For example, centre (10,10), radius 5
				// and point (13,14) give 9+16=25<=25, so the point is inside.
				return (A_1 - A_0[0]) * (A_1 - A_0[0]) + (A_2 - A_0[1]) * (A_2 - A_0[1]) <= A_0[2] * A_0[2];
			}
			bool flag2 = A_0.Length == 4;
			bool result;
			if (flag2)
			{
				// Rectangle corners may come in either order along each axis.
				result = ((A_1 >= A_0[0] && A_1 <= A_0[2]) || (A_1 >= A_0[2] && A_1 <= A_0[0])) && ((A_2 >= A_0[1] && A_2 <= A_0[3]) || (A_2 >= A_0[3] && A_2 <= A_0[1]));
			}
			else
			{
				// Even-odd ray casting over x,y pairs. num starts at the last vertex, so the
				// closing edge is tested first.
				int num = A_0.Length - 2;
				bool flag3 = false;
				int num2 = 0;
				while (num2 < A_0.Length)
				{
					// The half-open y test stops a vertex shared by two edges from being counted
					// twice.
					bool flag4 = (A_2 >= A_0[num2 + 1] && A_2 < A_0[num + 1]) || (A_2 >= A_0[num + 1] && A_2 < A_0[num2 + 1]);
					if (flag4)
					{
						// This is the edge's x at the point's height. A point within 0.01 of it
						// counts as inside, and a crossing to the right of the point toggles the
						// parity.
						double num3 = (double)(A_0[num2] - A_0[num]) * (double)(A_2 - A_0[num + 1]) / (double)(A_0[num2 + 1] - A_0[num + 1]) + (double)A_0[num];
						if (Math.Abs(A_1 - num3) < 0.01)
						{
							return true;
						}
						if (A_1 < num3)
						{
							flag3 = !flag3;
						}
					}
					num = num2;
					num2 += 2;
				}
				result = flag3;
			}
			return result;
		}

		/// <summary>
		/// Attempts to obtain the named attribute from a HTML tag. This method will return
		/// an empty string if the attribute does not exist, without differentiating between
		/// empty attribute and non-existing attribute.
		/// </summary>
		/// <param name="A_0">The HTML segment.</param>
		/// <param name="A_1">The name of the attribute.</param>
		/// <returns>The value of the attribute.</returns>
		private string GetAttribute(string A_0, string A_1)
		{
			int num = A_0.IndexOf(A_1, StringComparison.OrdinalIgnoreCase);
			bool flag = num < 0 || (num += A_1.Length) >= A_0.Length;
			string result;
			if (flag)
			{
				result = "";
			}
			else
			{
				// If the value is unquoted, it ends at the next space or at the end. For example,
				// coords=1,2,3 x yields "1,2,3".
				char charAt = A_0[num++];
				if (charAt != '"' && charAt != '\'')
				{
					charAt = ' ';
					num--;
				}
				bool flag2 = num >= A_0.Length;
				if (flag2)
				{
					result = "";
				}
				else
				{
					int num2 = A_0.IndexOf(charAt, num);
					bool flag3 = num2 >= num;
					if (flag3)
					{
						result = A_0.Substring(num, num2 - num);
					}
					else
					{
						result = A_0.Substring(num);
					}
				}
			}
			return result;
		}
		/// <summary>
		/// Parse a HTML segment into a hashtable of attributes.
		/// </summary>
		/// <param name="A_0">The HTML segment.</param>
		/// <returns>A hash table of all the parsed attributes.</returns>
		private Hashtable ParseAttributes(string A_0)
		{
			Hashtable hashtable = this.ParseUrl(this.GetAttribute(A_0, "href="));
			hashtable["coords"] = this.GetAttribute(A_0, "coords=");
			hashtable["title"] = this.DecodeHtmlEntities(this.GetAttribute(A_0, "title="));
			string text = this.GetAttribute(A_0, "dynamic=");
			bool flag = !ArrayUtil.b(text);
			if (flag)
			{
				hashtable["dynamic"] = text;
			}
			return hashtable;
		}
		private Hashtable ParseUrl(string A_0)
		{
			Hashtable hashtable = new Hashtable();
			// The string is split at the first '?' only, giving the path and then the query.
			string[] array = this.DecodeHtmlEntities(A_0).Split(new char[]
			{
				'?'
			}, 2);
			hashtable.Add("path", array[0]);
			bool flag = array.Length > 1;
			if (flag)
			{
				string[] array2 = array[1].Split(new char[]
				{
					'&'
				});
				foreach (string text in array2)
				{
					array = text.Split(new char[]
					{
						'='
					}, 2);
					string key = array[0];
					string text2 = "";
					bool flag2 = array.Length > 1;
					if (flag2)
					{
						text2 = this.DecodeUrl(array[1]);
					}
					// Repeated keys are joined with char 31. For example, "a=1&a=2" gives "1",
					// char 31, "2". Keys are not URL-decoded.
					bool flag3 = hashtable.ContainsKey(key);
					if (flag3)
					{
						hashtable[key] = string.Concat(new object[]
						{
							hashtable[key],
							Convert.ToChar(31),
							text2
						});
					}
					else
					{
						hashtable[key] = text2;
					}
				}
			}
			return hashtable;
		}
		private string DecodeHtmlEntities(string A_0)
		{
			int num = -1;
			// Each "&#...;" is replaced by the character from ArrayUtil.d of its contents, and a
			// zero result leaves the text unchanged. The search resumes just past the replaced
			// position.
			while ((num = A_0.IndexOf("&#", num + 1)) >= 0)
			{
				int num2 = A_0.IndexOf(';', num);
				bool flag = num2 > num;
				if (flag)
				{
					char c = (char)ArrayUtil.d(A_0.Substring(num + 2, num2 - num - 2));
					bool flag2 = c != '\0';
					if (flag2)
					{
						A_0 = A_0.Substring(0, num) + Convert.ToString(c) + A_0.Substring(num2 + 1);
					}
				}
			}
			return A_0;
		}
		private string DecodeUrl(string A_0)
		{
			int num = -1;
			// Each '%' followed by two characters is converted with ArrayUtil.c in base 16. A '%'
			// within the last two characters stops decoding.
			while ((num = A_0.IndexOf('%', num + 1)) >= 0 && num <= A_0.Length - 3)
			{
				char c = (char)ArrayUtil.c(A_0.Substring(num + 1, 2), 16);
				bool flag = c != '\0';
				if (flag)
				{
					A_0 = A_0.Substring(0, num) + Convert.ToString(c) + A_0.Substring(num + 3);
				}
			}
			return A_0;
		}
	}
}
