using System;
using System.Globalization;

namespace ChartDirector.Internal
{
    /// <summary>
    /// Unicode character tables for right-to-left text: the bidirectional class of a character,
    /// and the Arabic contextual forms that PDF text needs, since it writes one glyph per
    /// character.
    /// </summary>
    internal static class CharClassTable
    {
        /// <summary>
        /// Sorted, non-overlapping ranges as (first, last, class) triples: the characters whose
        /// class the general category does not give. Marks inside these ranges are classed
        /// before the table is read, so the right-to-left blocks are listed whole.
        /// </summary>
        private static readonly int[] ranges = new int[]
        {
            0x0023, 0x0025, (int)BidiClass.i,
            0x002B, 0x002B, (int)BidiClass.h,
            0x002C, 0x002C, (int)BidiClass.j,
            0x002D, 0x002D, (int)BidiClass.h,
            0x002E, 0x002F, (int)BidiClass.j,
            0x0030, 0x0039, (int)BidiClass.f,
            0x003A, 0x003A, (int)BidiClass.j,
            0x00A0, 0x00A0, (int)BidiClass.j,
            0x00A2, 0x00A5, (int)BidiClass.i,
            0x00B0, 0x00B1, (int)BidiClass.i,
            0x00B2, 0x00B3, (int)BidiClass.f,
            0x00B9, 0x00B9, (int)BidiClass.f,
            0x058F, 0x058F, (int)BidiClass.i,
            0x0590, 0x05FF, (int)BidiClass.c,
            0x0600, 0x0605, (int)BidiClass.g,
            0x0608, 0x0608, (int)BidiClass.d,
            0x0609, 0x060A, (int)BidiClass.i,
            0x060B, 0x060B, (int)BidiClass.d,
            0x060C, 0x060C, (int)BidiClass.j,
            0x060D, 0x060D, (int)BidiClass.d,
            0x0610, 0x065F, (int)BidiClass.d,
            0x0660, 0x0669, (int)BidiClass.g,
            0x066A, 0x066A, (int)BidiClass.i,
            0x066B, 0x066C, (int)BidiClass.g,
            0x066D, 0x06DC, (int)BidiClass.d,
            0x06DD, 0x06DD, (int)BidiClass.g,
            0x06E5, 0x06E6, (int)BidiClass.d,
            0x06EE, 0x06EF, (int)BidiClass.d,
            0x06F0, 0x06F9, (int)BidiClass.f,
            0x06FA, 0x07BF, (int)BidiClass.d,
            0x07C0, 0x085F, (int)BidiClass.c,
            0x0860, 0x08E1, (int)BidiClass.d,
            0x08E2, 0x08E2, (int)BidiClass.g,
            0x08E3, 0x08FF, (int)BidiClass.d,
            0x09F2, 0x09F3, (int)BidiClass.i,
            0x09FB, 0x09FB, (int)BidiClass.i,
            0x0AF1, 0x0AF1, (int)BidiClass.i,
            0x0BF9, 0x0BF9, (int)BidiClass.i,
            0x0E3F, 0x0E3F, (int)BidiClass.i,
            0x17DB, 0x17DB, (int)BidiClass.i,
            0x200E, 0x200E, (int)BidiClass.b,
            0x200F, 0x200F, (int)BidiClass.c,
            0x202F, 0x202F, (int)BidiClass.j,
            0x2030, 0x2034, (int)BidiClass.i,
            0x2044, 0x2044, (int)BidiClass.j,
            0x2070, 0x2070, (int)BidiClass.f,
            0x2074, 0x2079, (int)BidiClass.f,
            0x207A, 0x207B, (int)BidiClass.h,
            0x2080, 0x2089, (int)BidiClass.f,
            0x208A, 0x208B, (int)BidiClass.h,
            0x20A0, 0x20CF, (int)BidiClass.i,
            0x212E, 0x212E, (int)BidiClass.i,
            0x2212, 0x2212, (int)BidiClass.h,
            0x2213, 0x2213, (int)BidiClass.i,
            0x2488, 0x249B, (int)BidiClass.f,
            0xA838, 0xA839, (int)BidiClass.i,
            0xFB1D, 0xFB28, (int)BidiClass.c,
            0xFB29, 0xFB29, (int)BidiClass.h,
            0xFB2A, 0xFB4F, (int)BidiClass.c,
            0xFB50, 0xFD3D, (int)BidiClass.d,
            0xFD40, 0xFDFC, (int)BidiClass.d,
            0xFE50, 0xFE50, (int)BidiClass.j,
            0xFE52, 0xFE52, (int)BidiClass.j,
            0xFE55, 0xFE55, (int)BidiClass.j,
            0xFE5F, 0xFE5F, (int)BidiClass.i,
            0xFE62, 0xFE63, (int)BidiClass.h,
            0xFE69, 0xFE6A, (int)BidiClass.i,
            0xFE70, 0xFEFE, (int)BidiClass.d,
            0xFF03, 0xFF05, (int)BidiClass.i,
            0xFF0B, 0xFF0B, (int)BidiClass.h,
            0xFF0C, 0xFF0C, (int)BidiClass.j,
            0xFF0D, 0xFF0D, (int)BidiClass.h,
            0xFF0E, 0xFF0F, (int)BidiClass.j,
            0xFF10, 0xFF19, (int)BidiClass.f,
            0xFF1A, 0xFF1A, (int)BidiClass.j,
            0xFFE0, 0xFFE1, (int)BidiClass.i,
            0xFFE5, 0xFFE6, (int)BidiClass.i,
            0x10800, 0x10FFF, (int)BidiClass.c,
            0x1E800, 0x1EDFF, (int)BidiClass.c,
            0x1EE00, 0x1EEFF, (int)BidiClass.d,
            0x1EF00, 0x1EFFF, (int)BidiClass.c
        };

        /// <summary>
        /// Returns the bidirectional class of a code point. Marks are non-spacing; then the range
        /// table decides; any other letter, spacing mark, digit or private-use character is left
        /// to right, and the rest (spaces, punctuation, symbols, controls, lone surrogates) is
        /// neutral.
        /// </summary>
        internal static BidiClass a(int ch)
        {
            UnicodeCategory category = (ch <= 0xFFFF) ? CharUnicodeInfo.GetUnicodeCategory((char)ch) : CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(ch), 0);
            if (category == UnicodeCategory.NonSpacingMark || category == UnicodeCategory.EnclosingMark)
            {
                return BidiClass.e;
            }
            int low = 0;
            int high = ranges.Length / 3 - 1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                if (ch < ranges[middle * 3])
                {
                    high = middle - 1;
                }
                else if (ch > ranges[middle * 3 + 1])
                {
                    low = middle + 1;
                }
                else
                {
                    return (BidiClass)ranges[middle * 3 + 2];
                }
            }
            switch (category)
            {
                case UnicodeCategory.UppercaseLetter:
                case UnicodeCategory.LowercaseLetter:
                case UnicodeCategory.TitlecaseLetter:
                case UnicodeCategory.ModifierLetter:
                case UnicodeCategory.OtherLetter:
                case UnicodeCategory.SpacingCombiningMark:
                case UnicodeCategory.DecimalDigitNumber:
                case UnicodeCategory.LetterNumber:
                case UnicodeCategory.PrivateUse:
                    return BidiClass.b;
                default:
                    return BidiClass.a;
            }
        }

        /// <summary>
        /// Number of contextual forms of each letter from U+0621 to U+064A in the Arabic
        /// Presentation Forms-B block: 1 (isolated only), 2 (isolated, final), 4 (isolated, final,
        /// initial, medial), 0 for none. The forms follow one another from U+FE80 in letter order.
        /// </summary>
        private static readonly int[] formCounts = new int[]
        {
            1, 2, 2, 2, 2, 4, 2, 4, 2, 4, 4, 4, 4, 4, 2, 2, 2, 2, 4, 4, 4, 4, 4, 4, 4, 4,
            0, 0, 0, 0, 0, 0,
            4, 4, 4, 4, 4, 4, 4, 2, 2, 4
        };

        private static int[] formBases;

        /// <summary>
        /// Replaces the Arabic letters in chars[start .. start+length) by their contextual
        /// presentation forms, in logical order. Marks between letters do not break a join; a
        /// tatweel or zero width joiner joins on both sides. Lam followed by an alef becomes one
        /// lam-alef ligature, and the alef's place is set to U+FFFF for the caller to drop.
        /// </summary>
        internal static void a(char[] chars, int start, int length)
        {
            if (formBases == null)
            {
                int[] bases = new int[formCounts.Length];
                int next = 0xFE80;
                for (int k = 0; k < formCounts.Length; k++)
                {
                    bases[k] = next;
                    next += formCounts[k];
                }
                formBases = bases;
            }
            int end = start + length;
            // Whether the character before the current one joins to the character after it.
            bool previousJoins = false;
            for (int k = start; k < end; k++)
            {
                char c = chars[k];
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
                {
                    continue;
                }
                int count = FormCount(c);
                if (count == 0)
                {
                    previousJoins = (c == 0x0640 || c == 0x200D);
                    continue;
                }
                int alef = (c == 0x0644 && k + 1 < end) ? "\u0622\u0623\u0625\u0627".IndexOf(chars[k + 1]) : -1;
                if (alef >= 0)
                {
                    chars[k] = (char)(0xFEF5 + alef * 2 + (previousJoins ? 1 : 0));
                    chars[++k] = (char)0xFFFF;
                    previousJoins = false;
                    continue;
                }
                bool joinsNext = false;
                if (count == 4)
                {
                    for (int m = k + 1; m < end; m++)
                    {
                        char following = chars[m];
                        if (CharUnicodeInfo.GetUnicodeCategory(following) != UnicodeCategory.NonSpacingMark)
                        {
                            joinsNext = FormCount(following) >= 2 || following == 0x0640 || following == 0x200D;
                            break;
                        }
                    }
                }
                int form = 0;
                if (count >= 2 && previousJoins)
                {
                    form = joinsNext ? 3 : 1;
                }
                else if (joinsNext)
                {
                    form = 2;
                }
                chars[k] = (char)(formBases[c - 0x0621] + form);
                previousJoins = joinsNext;
            }
        }

        private static int FormCount(char c)
        {
            return (c >= 0x0621 && c <= 0x064A) ? formCounts[c - 0x0621] : 0;
        }
    }
}
