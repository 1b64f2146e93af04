/*
 * Records 2D drawing commands and turns them into pixels only when they are needed, with output
 * gated by a process-wide license state. Public drawing calls first resolve colour codes through
 * getARGBColor. They then cull against the clip rectangle or the area bounds and hand shapes to
 * the CommandRecorder, mostly through a PathBuilder that wraps the recorder's shared path.
 * GetCanvas replays the recorded commands onto a Surface only when pixels are read, flood-filled,
 * warped or saved. Gradients, patterns and shaded colours are handed out as dynamic colour slots;
 * DynamicLayer children share that numbering and removeDynamicLayer rolls it back. License keys
 * are loaded once from a search path of files and resources, and the image output methods call
 * DrawWatermark, which stamps a band when no key has verified.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using ChartDirector.Internal;

namespace ChartDirector
{

    /// <summary>
    /// The <c>DrawArea</c> class provides methods for drawing common 2D shapes and texts.
    /// </summary>
    public class DrawArea
    {
        /// <summary>
        /// Message for the IOException LoadImageStream throws when ReadImageSize cannot produce a
        /// positive width and height from the header.
        /// </summary>
        private const string CorruptImageMessage = "Cannot determine image size - probably corrupted image";

        private const string ImageTooLargeMessage = "Image size too large - over 125M pixels - can be caused by a corrupted image";

        private const string FileTooLargeMessage = "Image file too large - over 200MB";

        private const string UnknownImageTypeMessage = "Unknown image type";

        private const string UnexpectedImageTypeMessage = "Unexpected image type - expecting ";

        /// <summary>
        /// Upper bound on width times height accepted by LoadImageStream and load(Bitmap). For
        /// example, 20000 by 10000 pixels is 200,000,000 and is rejected with ImageTooLargeMessage.
        /// </summary>
        private const int MaxPixels = 125000000;

        /// <summary>
        /// Largest stream length LoadImageStream will buffer. It is checked before the whole stream
        /// is copied into one byte array, so an oversized file fails without being read.
        /// </summary>
        private const int MaxFileSize = 200000000;

        /// <summary>
        /// Thirty-two symbols used by DecodeBase32Word. A character's index in this string is its
        /// 5-bit value, so four characters carry 20 bits.
        /// </summary>
        private const string KeyAlphabet = "23456789ABCDEFGHJKLMNPQRSTUVWXYZ";

        /// <summary>
        /// Modulus, base and exponent for CombineSignature. All three are below 2^40, so the
        /// doubling and adding in MulMod stays well inside a signed 64-bit long.
        /// </summary>
        private const long SignatureModulus = 686792328091L;

        private const long SignatureBase = 171302839484L;

        private const long SignatureExponent = 882771195833L;

        /// <summary>
        /// Flag bits OR'ed into the status that the key checkers return, above the low byte that
        /// carries the number of versions a key covers; VerifyLicenseText and GetLicenseMessage
        /// read them back.
        /// </summary>
        private const int FlagAllPlatforms = 256;

        private const int FlagRedistribute = 512;

        private const int FlagUpgrade = 1024;

        private const int FlagSiteLicense = 2048;

        /// <summary>
        /// Error statuses. Each has bits set above the low 16, which is the test VerifyLicenseText
        /// and GetLicenseMessage use to tell an error from a success status.
        /// </summary>
        private const int ErrChecksum = 2013265921;

        private const int ErrPlatform = 2013265922;

        private const int ErrVersion = 2013265924;

        /// <summary>
        /// Base for the too-old error. VerifyLicenseText adds the accumulated version count, and
        /// GetLicenseMessage recovers it from the low byte because this base has a zero low byte.
        /// </summary>
        private const int ErrTooOldBase = 2013267200;

        private const int ErrSignature = 2013265926;

        private const int ErrUpgradeOnly = 2013265927;

        /// <summary>
        /// Base for the upgrade-mismatch error. The added 4-bit code holds the base key type in
        /// bits 2-3 and the upgrade key type in bits 0-1.
        /// </summary>
        private const int ErrUpgradeMismatchBase = 2013267968;

        private const int ErrSiteLicense = 2013265929;

        private const int ErrDuplicate = 2013265930;

        /// <summary>
        /// Low 12 bits of a raised-effect value, read by DrawBoxStyled as the bevel or edge depth
        /// in pixels.
        /// </summary>
        internal const int ShapeIdMask = 4095;

        /// <summary>
        /// Raised-effect bit that makes DrawBoxStyled read the depth as a percentage of the smaller
        /// box side when it is 50 or less, and as depth minus 50 pixels above that.
        /// </summary>
        internal const int FlagScaleEdge = 4096;

        /// <summary>
        /// Raised-effect bit choosing RaisedSoftPalette instead of RaisedPlainPalette for the bevel
        /// ring transparency.
        /// </summary>
        internal const int FlagUseSecondPalette = 8192;

        /// <summary>
        /// Bit position of the red byte in a 0xAARRGGBB colour; green sits at bit 8 and blue at bit
        /// 0.
        /// </summary>
        internal const int ShiftRed = 16;

        /// <summary>
        /// Raised-effect bits that DrawBoxStyled reads, one per side, to choose between the light
        /// shade, the dark shade or no colour for that side of the bevel.
        /// </summary>
        internal const int FlagHideLeft = 1048576;

        internal const int FlagHideTop = 2097152;

        internal const int FlagHideRight = 4194304;

        internal const int FlagHideBottom = 8388608;

        /// <summary>
        /// Salt hashed before and after the block contents when ParseLicenseBlock computes a key's
        /// checksum.
        /// </summary>
        private static readonly byte[] LicenseSalt = Encoding.ASCII.GetBytes("LICENSE_SALT_PLACEHOLDER");

        /// <summary>
        /// Semicolon-separated list of license file paths and @/ resource names. It is null until
        /// InitLicenseSearchPath builds it, and LoadLicenseFiles replaces it when called with an
        /// explicit path.
        /// </summary>
        private static string licenseSearchPath = null;

        /// <summary>
        /// Set only by VerifyLicenseText once a key chain covers the running version; after that
        /// CheckLicense returns at once. Shared by all instances and read or written under a lock
        /// on the DrawArea type.
        /// </summary>
        private static bool licensed = false;

        /// <summary>
        /// Time of the last LoadLicenseFiles run. DateTime.MinValue marks that no run has happened
        /// yet, which is the only run that reads @/ resources, and CheckLicense uses the time to
        /// space out retries.
        /// </summary>
        private static DateTime lastLicenseCheck = DateTime.MinValue;

        /// <summary>
        /// Name=value entries taken from license lines that start with '@' or '$', read through
        /// GetLicenseOption.
        /// </summary>
        private static Dictionary<string, string> licenseOptions = new Dictionary<string, string>();

        /// <summary>
        /// Salt placed before and after the first eight key characters when CheckSignedKey hashes
        /// them into the expected signature value.
        /// </summary>
        private static readonly byte[] SignatureSalt = Encoding.ASCII.GetBytes("SIGNATURE_SALT_PLACEHOLDER");

        /// <summary>
        /// Digests that CheckLegacyKey compares with the hash of selected key characters to decide
        /// which family a 20-character key belongs to.
        /// </summary>
        private static readonly byte[] DeveloperKeyHash = Encoding.ASCII.GetBytes("DEVELOPER_KEY_HASH_PLACEHOLDER");

        private static readonly byte[] RedistributeKeyHash = Encoding.ASCII.GetBytes("REDISTRIBUTE_KEY_HASH_PLACEHOLDER");

        private static readonly byte[] SpecialKeyHash = Encoding.ASCII.GetBytes("SPECIAL_KEY_HASH_PLACEHOLDER");

        /// <summary>
        /// Timestamped license messages, one line per entry. AppendLicenseLog refuses any addition
        /// that would take it past 2016 characters.
        /// </summary>
        private static string licenseLog = "";

        /// <summary>
        /// Process-wide text anti-alias mode resolved once by GetTextAntiAliasMode; -1 means it has
        /// not been resolved yet.
        /// </summary>
        private static int textAntiAliasMode = -1;

        /// <summary>
        /// Bevel transparency levels, outermost ring first, which DrawBoxStyled interpolates by
        /// ring index. In these colours the top byte is transparency (0 is opaque, per
        /// IsOpaqueColor), so larger values give fainter rings.
        /// </summary>
        private static readonly int[] RaisedSoftPalette = new int[] { 184, 216, 240, 250 };

        private static readonly int[] RaisedPlainPalette = new int[] { 96 };

        /// <summary>
        /// Lighting table of position, brightness pairs in which 1024 means unchanged: brighter at
        /// position 0, neutral at 128 and darker at 256. ApplyLightingToStops turns each brightness
        /// into a blended colour for shaded box fills.
        /// </summary>
        internal static readonly int[] ShadowBlurPalette = new int[] { 0, 2048, 128, 1024, 256, 768 };

        /// <summary>
        /// Holds every drawing command. Pixels exist only after GetCanvas has the recorder replay
        /// its commands onto the canvas.
        /// </summary>
        private CommandRecorder recorder;

        /// <summary>
        /// When true, the file and stream helpers rethrow caught exceptions instead of returning
        /// false or null.
        /// </summary>
        private bool exceptionsEnabled;

        /// <summary>
        /// Rasterised Surface, created on first use by makeCanvas and dropped by ReleaseCanvas so
        /// the next GetCanvas replays everything.
        /// </summary>
        internal Surface canvas;

        /// <summary>
        /// Progress value returned by recorder.RenderBitmap and passed back on the next GetCanvas,
        /// so only commands recorded since then are replayed.
        /// </summary>
        private int renderedCount;

        /// <summary>
        /// Dynamic colour count and colour cache size saved by initDynamicLayer, so
        /// removeDynamicLayer can release what was allocated after the layer opened.
        /// </summary>
        private int layerColorCount;

        private int layerCacheCount;

        /// <summary>
        /// At most ten name-to-area pairs; RegisterNamedArea drops the oldest when full.
        /// </summary>
        private List<NamedArea> namedAreas;

        /// <summary>
        /// Shapes in registration order; the index RegisterLayerShape returns is the key for
        /// getRegisteredShape.
        /// </summary>
        private List<DrawLayer> registeredShapes;

        /// <summary>
        /// Per-instance resources by id, created on first store and consulted by getResource before
        /// the global Chart resources.
        /// </summary>
        private Dictionary<string, object> resources;

        internal int width;

        internal int height;

        /// <summary>
        /// Clip rectangle in inclusive pixel coordinates, kept inside the area by setClipRect and
        /// reset to the whole area by UpdateSize.
        /// </summary>
        private int clipLeft;

        private int clipTop;

        private int clipRight;

        private int clipBottom;

        private bool interlace;

        /// <summary>
        /// -16777216 (no colour) by default; setTransparentColor stores -1 as is and resolves every
        /// other value.
        /// </summary>
        private int transparentColor;

        /// <summary>
        /// Text anti-alias setting. 2 defers to the process-wide mode and 6 is mapped straight to 2
        /// in GetEffectiveTextAntiAlias.
        /// </summary>
        private int textAntiAlias;

        private bool shapeAntiAlias;

        private int paletteMode;

        private int ditherMethod;

        /// <summary>
        /// Number of used colorTable entries; getARGBColor wraps palette indices at or beyond it.
        /// </summary>
        private int colorTableSize;

        /// <summary>
        /// Number of dynamic colour slots handed out. dynamicColor takes the next index and
        /// freeColor gives back only the most recent one.
        /// </summary>
        private int dynamicColorCount;

        /// <summary>
        /// Directories separated by the platform path separator, searched by loadResource for
        /// relative file names.
        /// </summary>
        private string searchPath;

        /// <summary>
        /// Font names by index. Slots 0-3 hold normal, bold, italic and bold italic, and
        /// fontTableSize counts the slots in use.
        /// </summary>
        private string[] fontTable;

        private int fontTableSize;

        /// <summary>
        /// Recorder layer id returned by initDynamicLayer, or -1 when no layer is open.
        /// </summary>
        private int layerId = -1;

        /// <summary>
        /// Palette for colour codes whose top 16 bits are all ones. Slots added when the table
        /// grows hold -16777216 until set.
        /// </summary>
        private int[] colorTable = new int[128];

        /// <summary>
        /// Slot index marked by reuseBrush to be handed out by the next dynamicColor call, or -1
        /// for none.
        /// </summary>
        private int reusableColor = -1;

        /// <summary>
        /// Caches resolved or derived colours. Keys are the unsigned 32-bit colour code, or for
        /// adjustBrightness a tagged key that also holds the brightness level above bit 32.
        /// </summary>
        private Dictionary<long, int> colorCache = new Dictionary<long, int>();

        /// <summary>
        /// Maps a key character to a digit value: '0'-'9' give 0-9 and letters give 10 upward
        /// counting from 'a' or 'A', so 'f' is 15. 'l' and 'I' read as 1 and 'o' and 'O' as 0, so
        /// look-alike characters decode to the digit they resemble. ParseLicenseBlock reads pairs
        /// of these as hex nibbles and CheckLegacyKey builds a 16-bit serial from four.
        /// </summary>
        private static int DecodeKeyChar(char ch)
        {
            if (ch >= 'a')
            {
                if (ch == 'l')
                {
                    return 1;
                }
                if (ch == 'o')
                {
                    return 0;
                }
                return ch - 'a' + 10;
            }
            if (ch >= 'A')
            {
                if (ch == 'I')
                {
                    return 1;
                }
                if (ch == 'O')
                {
                    return 0;
                }
                return ch - 'A' + 10;
            }
            return ch - '0';
        }

        /// <summary>
        /// Horizontal offset for an alignment code laid out as a 3 by 3 grid: 1, 4 and 7 are left
        /// (0), 2, 5 and 8 centre (size / 2), 3, 6 and 9 right (size - 1). With AlignOffsetY, 7 is
        /// top-left and 5 the centre; for size 10 and alignment 5 both offsets are 5. Callers
        /// subtract the offset from the anchor point.
        /// </summary>
        internal static int AlignOffsetX(int size, int alignment)
        {
            switch (alignment)
            {
                case 2:
                case 5:
                case 8:
                    return (size / 2);
                case 3:
                case 6:
                case 9:
                    return (size - 1);
                default:
                    return (0);
            }
        }

        /// <summary>
        /// Vertical offset for the same grid: codes 1-3 are the bottom row (size - 1), 4-6 the
        /// middle (size / 2) and the rest the top (0). The unsigned cast turns each range test into
        /// one comparison, since a value below the range wraps to a large number.
        /// </summary>
        internal static int AlignOffsetY(int size, int alignment)
        {
            if ((uint)(alignment - 1) <= 2u)
            {
                return (size - 1);
            }
            if ((uint)(alignment - 4) <= 2u)
            {
                return (size / 2);
            }
            return (0);
        }

        /// <summary>
        /// Runs once per process: builds the default search path, loads license files from it and
        /// logs the messages. Returns false when the path already exists, which tells CheckLicense
        /// to go on to its own timed reload instead.
        /// </summary>
        private static bool InitLicenseSearchPath()
        {
            if (licenseSearchPath != null)
            {
                return (false);
            }
            // The list starts with the @/ resource entry, so an embedded license is tried before
            // any file.
            licenseSearchPath = "@/chartdir.lic;";
            string baseDirectory = "";
            // Each directory lookup is wrapped separately, so a platform that cannot supply one
            // location still contributes the others.
            try
            {
                baseDirectory = System.AppDomain.CurrentDomain.BaseDirectory;
            }
            catch (System.Exception)
            {
            }

            try
            {
                baseDirectory = NormalizeBaseDirectory(baseDirectory);
            }
            catch (System.Exception)
            {
            }

            licenseSearchPath = licenseSearchPath + baseDirectory + "chartdir.lic;";
            try
            {
                licenseSearchPath = licenseSearchPath + System.Environment.GetFolderPath(System.Environment.SpecialFolder.Windows) + "/chartdir.lic;";
            }
            catch (System.Exception)
            {
            }

            try
            {
                licenseSearchPath = licenseSearchPath + System.Environment.SystemDirectory + "/chartdir.lic;";
            }
            catch (System.Exception)
            {
            }

            // Removes the trailing ';' left by the last appended entry.
            licenseSearchPath = licenseSearchPath.Substring(0, licenseSearchPath.Length - 1);
            StringBuilder messages = new StringBuilder();
            // Loading with this explicit path also stores it as licenseSearchPath for later
            // reloads.
            LoadLicenseFiles(licenseSearchPath, messages);
            AppendLicenseLog(messages.ToString());
            return true;
        }

        private static string NormalizeBaseDirectory(string path)
        {
            return path;
        }

        /// <summary>
        /// Checks a 20-character key. Character 4 must be one of two values, and one of them marks
        /// an all-platform key; characters 8-11 form a 16-bit serial read as hex nibbles. A hash of
        /// selected characters is compared with three stored digests to pick the family, and serial
        /// ranges then choose between two statuses. Returns the version count in the low byte with
        /// flag bits, or ErrVersion.
        /// </summary>
        private static int CheckLegacyKey(byte[] key, int length)
        {
            if ((key[4] != 48) && (key[4] != 49))
            {
                return (ErrVersion);
            }
            bool allPlatforms = key[4] == 49;
            // Four hex-style characters packed most significant first; each DecodeKeyChar value
            // fills 4 bits.
            int serial = DecodeKeyChar((char)key[8]) << 12 | DecodeKeyChar((char)key[9]) << 8 | DecodeKeyChar((char)key[10]) << 4 | DecodeKeyChar((char)key[11]);
            ArrayUtil.ByteHasher hasher = new ArrayUtil.ByteHasher();
            hasher.Update(key, 0, 4);
            hasher.Update(key, 5, 1);
            hasher.Update(key, 5, 3);
            byte[] digest = hasher.Digest();
            // The serial ranges below decide whether the key covers two or three versions. For
            // example 259 is FlagAllPlatforms (256) plus a count of 3.
            if (ArrayUtil.BytesEqual(digest, DeveloperKeyHash))
            {
                if (allPlatforms)
                {
                    if (!ArrayUtil.InRange(1013, serial, 1360) && !ArrayUtil.InRange(1100, serial, 1136) && !ArrayUtil.InRange(1700, serial, 1732))
                        return (258);
                    return (259);
                }
                else
                {
                    if (!ArrayUtil.InRange(3341, serial, 8192) && !ArrayUtil.InRange(2097, serial, 2336) && !ArrayUtil.InRange(3043, serial, 3136))
                        return (2);
                    return (3);
                }
            }
            if (ArrayUtil.BytesEqual(digest, RedistributeKeyHash))
            {
                if (allPlatforms)
                {
                    if (!ArrayUtil.InRange(1002, serial, 1064) && !ArrayUtil.InRange(1100, serial, 1114) && !ArrayUtil.InRange(1200, serial, 1216))
                        return (770);
                    return (771);
                }
                else
                {
                    if (!ArrayUtil.InRange(1156, serial, 1680) && !ArrayUtil.InRange(2005, serial, 2064) && !ArrayUtil.InRange(3009, serial, 3040))
                        return (514);
                    return (515);
                }
            }
            // This family accepts only a single-platform key whose last eight characters,
            // lower-cased, match one of two listed values, giving a site license for three
            // versions (2051 = FlagSiteLicense + 3).
            if (ArrayUtil.BytesEqual(digest, SpecialKeyHash))
            {
                string tail = ArrayUtil.BytesToString(key, length - 8, 8).ToLower();
                if (!allPlatforms)
                {
                    if ((tail.Equals("82ec1ae9")) || (tail.Equals("7c6768b5")))
                    {
                        return (2051);
                    }
                }
            }
            return (ErrVersion);
        }

        /// <summary>
        /// Decodes four key characters as a 20-bit number at 5 bits each through KeyAlphabet, first
        /// character most significant. For example characters at alphabet indices 1, 0, 0 and 2
        /// give (1 &lt;&lt; 15) | 2 = 32770.
        /// </summary>
        private static int DecodeBase32Word(byte[] key, int offset)
        {
            int digit0 = KeyAlphabet.IndexOf((char)(key[offset + 3]));
            int digit1 = KeyAlphabet.IndexOf((char)(key[offset + 2]));
            int digit2 = KeyAlphabet.IndexOf((char)(key[offset + 1]));
            return KeyAlphabet.IndexOf((char)(key[offset])) << 15 | digit2 << 10 | digit1 << 5 | digit0;
        }

        /// <summary>
        /// Computes a * b mod modulus by shift-and-add, so no full 64-bit product is formed. For a
        /// = 3, b = 5, modulus 7: bit 0 adds 3, a doubles to 6, then to 12 mod 7 = 5, and bit 2
        /// adds 5, giving 8 mod 7 = 1, which is 15 mod 7. b of 0 gives 0.
        /// </summary>
        private static long MulMod(long a, long b, long modulus)
        {
            long result = 0;
            while (b > 0)
            {
                if ((b & 1) != 0)
                    result = (result + a) % modulus;
                b = b >> 1;
                a = (a + a) % modulus;
            }
            return result;
        }

        /// <summary>
        /// Square-and-multiply exponentiation with every product taken through MulMod: each set bit
        /// of the exponent multiplies the result by the current power of a. An exponent of 0
        /// returns 1.
        /// </summary>
        private static long PowMod(long a, long exponent, long modulus)
        {
            long result = 1;
            while (exponent > 0)
            {
                if ((exponent & 1) != 0)
                    result = MulMod(result, a, modulus);
                exponent = exponent >> 1;
                a = MulMod(a, a, modulus);
            }
            return result;
        }

        /// <summary>
        /// Returns a^SignatureExponent * SignatureBase^b mod SignatureModulus, the value
        /// CheckSignedKey compares against a hash of the key's first eight characters.
        /// </summary>
        private static long CombineSignature(long a, long b)
        {
            return MulMod(PowMod(a, SignatureExponent, SignatureModulus), PowMod(SignatureBase, b, SignatureModulus), SignatureModulus);
        }

        /// <summary>
        /// Verifies a key longer than 20 characters. Characters 0-7 and 8-15 decode into two 40-bit
        /// numbers, and combined through CombineSignature they must equal the low 39 bits of a
        /// salted hash of characters 0-7. Then the first character selects the key family, bit 0 of
        /// character 4 sets FlagAllPlatforms, and the low 15 bits of the word at 4 are the serial
        /// that fixes the version count. Returns count plus flags, or an error status.
        /// </summary>
        private static int CheckSignedKey(byte[] key, int length)
        {
            ArrayUtil.ByteHasher hasher = new ArrayUtil.ByteHasher();
            hasher.Update(SignatureSalt);
            hasher.Update(key, 0, 8);
            hasher.Update(SignatureSalt);
            byte[] digest = hasher.Digest();
            long expected = 0L;
            for (int i = 0; i < 5; ++i)
                expected = ((expected << 8) | ((uint)(digest[i] & 0xff)));
            // Keeps the low 39 bits of the five leading digest bytes; 549755813887 is 2^39 - 1.
            expected &= 549755813887L;
            // Characters 8-11 give the high 20 bits and characters 12-15 the low 20 bits of the
            // signature operand.
            long signature = ((((long)DecodeBase32Word(key, 8)) << 20) | ((uint)(DecodeBase32Word(key, 12))));
            // Characters 4-7 and 0-3 form the other operand in the same layout.
            signature = CombineSignature(((((long)DecodeBase32Word(key, 4)) << 20) | ((uint)DecodeBase32Word(key, 0))), signature);
            if (signature != expected)
            {
                return (ErrSignature);
            }
            int flags = 0;
            if ((key[4] & 1) != 0)
            {
                flags = flags | FlagAllPlatforms;
            }
            // The serial is the low 15 bits of the word decoded from characters 4-7.
            int serial = DecodeBase32Word(key, 4) & 32767;
            // Each family checks its next three characters and then maps serial ranges to a
            // version count of 4, 5 or 6 in the low byte, with the family's flag bits added.
            switch (key[0])
            {
                case 68:
                    if ((key[1] != 69) || (key[2] != 86) || (key[3] != 80))
                    {
                        return (ErrVersion);
                    }
                    if ((flags & FlagAllPlatforms) == 0)
                    {
                        if (serial < 7000)
                        {
                            return (ErrVersion);
                        }
                        if ((serial <= 15148) || ArrayUtil.InRange(15500, serial, 15502))
                        {
                            if (!ArrayUtil.InRange(14043, serial, 14049) && !ArrayUtil.InRange(13234, serial, 13339) && !ArrayUtil.InRange(14494, serial, 14999))
                            {
                                return (4 | flags);
                            }
                        }
                        if ((serial <= 19258) && !ArrayUtil.InRange(15955, serial, 15960) && !ArrayUtil.InRange(15971, serial, 15991))
                        {
                            return (5 | flags);
                        }
                        return (6 | flags);
                    }
                    if (serial < 1100)
                    {
                        return (ErrVersion);
                    }
                    if ((serial < 4000) && !ArrayUtil.InRange(2833, serial, 2999) && !ArrayUtil.InRange(3071, serial, 3499) && !ArrayUtil.InRange(3513, serial, 3523) && !ArrayUtil.InRange(2596, serial, 2599) && !ArrayUtil.InRange(2780, serial, 2829))
                    {
                        return (4 | flags);
                    }
                    if (((serial < 4130) && !ArrayUtil.InRange(2927, serial, 2966)) || (ArrayUtil.InRange(4500, serial, 4547) && !ArrayUtil.InRange(4517, serial, 4535)))
                    {
                        return (5 | flags);
                    }
                    return (6 | flags);
                case 82:
                    if ((key[1] != 68) || (key[2] != 83) || (key[3] != 84))
                    {
                        return (ErrVersion);
                    }
                    if ((flags & FlagAllPlatforms) == 0)
                    {
                        if (serial < 2000)
                        {
                            return (ErrVersion);
                        }
                        if ((serial < 3500) && !ArrayUtil.InRange(2671, serial, 2699) && !ArrayUtil.InRange(3299, serial, 3313) && !ArrayUtil.InRange(2581, serial, 2599))
                        {
                            return (4 | flags | FlagRedistribute);
                        }
                        if (((serial < 4245) && !ArrayUtil.InRange(4052, serial, 4057) && !ArrayUtil.InRange(4083, serial, 4099)) || ArrayUtil.InRange(4504, serial, 4505))
                        {
                            return (5 | flags | FlagRedistribute);
                        }
                        return (6 | flags | FlagRedistribute);
                    }
                    if (serial < 2000)
                    {
                        return (ErrVersion);
                    }
                    if ((serial <= 2763) && !ArrayUtil.InRange(2685, serial, 2699) && !ArrayUtil.InRange(2337, serial, 2341) && !ArrayUtil.InRange(2522, serial, 2599))
                    {
                        return (4 | flags | FlagRedistribute);
                    }
                    // A single serial maps to a count of 999, so the totalVersions + 1 >=
                    // currentVersion test in VerifyLicenseText passes for any major version the
                    // byte can hold.
                    if (serial == 3028)
                    {
                        return (999 | flags | FlagRedistribute);
                    }
                    if ((serial < 2889) || (ArrayUtil.InRange(3000, serial, 3028) && !ArrayUtil.InRange(3009, serial, 3019)))
                    {
                        if (!ArrayUtil.InRange(2544, serial, 2599))
                        {
                            return (5 | flags | FlagRedistribute);
                        }
                    }
                    return (6 | flags | FlagRedistribute);
                // This family has no serial check: a site license covering four versions.
                case 83:
                    return (4 | flags | FlagSiteLicense);
                // Upgrade keys carry FlagUpgrade and add one version, or two for the listed serial
                // ranges; the second character selects the redistribute variant.
                case 85:
                    flags = flags | FlagUpgrade;
                    if (key[1] == 82)
                    {
                        flags = flags | FlagRedistribute;
                    }
                    if ((flags & FlagAllPlatforms) != 0)
                    {
                        if (((flags & FlagRedistribute) == 0) && ArrayUtil.InRange(1004, serial, 1008))
                        {
                            return (2 | flags);
                        }
                    }
                    else if ((flags & FlagRedistribute) == 0)
                    {
                        if (ArrayUtil.InRange(1171, serial, 1192))
                        {
                            return (2 | flags);
                        }
                    }
                    else if (ArrayUtil.InRange(1031, serial, 1036))
                    {
                        return (2 | flags);
                    }
                    return (1 | flags);
                default:
                    return (ErrVersion);
            }
        }

        /// <summary>
        /// Parses one key block. Lines split on '\n' are compacted in place, dropping tabs, spaces,
        /// CR, '-' and bytes of 128 or more. Lines starting with '@' or '$' that contain '=' become
        /// license options. Every line not starting with '@' goes into the hash except the last
        /// such line, which is the key; its final eight characters are a hex checksum of the first
        /// four digest bytes. Returns a digest-derived serial in the high 32 bits and the key
        /// status in the low 32.
        /// </summary>
        private static long ParseLicenseBlock(string text)
        {
            ArrayUtil.ByteHasher hasher = new ArrayUtil.ByteHasher();
            hasher.Update(LicenseSalt);
            byte[] lastLine = null;
            int lastLength = 0;
            while ((text != null) && ((text.Length != 0)))
            {
                int newline = text.IndexOf('\n');
                byte[] line;

                if (-1 == newline)
                {
                    line = ArrayUtil.StringToBytes(text);
                    text = null;
                }
                else
                {
                    line = ArrayUtil.StringToBytes(text.Substring(0, newline));
                    text = text.Substring(newline + 1);
                }

                // Kept bytes are written back into the same array, so lineLength is the compacted
                // length and bytes past it are stale.
                int lineLength = 0;
                for (int i = 0; i < line.Length; ++i)
                {
                    byte ch = line[i];
                    switch (ch)
                    {
                        case (byte)'\t':
                        case (byte)' ':
                        case (byte)'\n':
                        case (byte)'\r':
                        case (byte)'-':
                            continue;
                    }
                    if (ch < 128)
                        line[lineLength++] = ch;
                }
                if (lineLength != 0)
                {
                    if ((line[0] == '@') || (line[0] == '$'))
                    {
                        // The option is split at the first '='; for example "@X=1" stores key "@X"
                        // with value "1", and a later line with the same key replaces the earlier
                        // value.
                        string entry = ArrayUtil.BytesToString(line, 0, lineLength);
                        int equals = entry.IndexOf('=');
                        if (-1 != equals)
                        {
                            licenseOptions[entry.Substring(0, equals)] = entry.Substring(equals + 1);
                        }
                    }

                    // A line is hashed only when the next key-bearing line arrives, so the last
                    // one is held back and handled as the key.
                    if ((line[0] != '@'))
                    {
                        if ((lastLine != null))
                            hasher.Update(lastLine, 0, lastLength);
                        lastLine = line;
                        lastLength = lineLength;
                    }
                }
            }
            // The key line needs at least its eight checksum characters.
            if (lastLength < 8)
                return (ErrChecksum);
            int checksumOffset = lastLength - 8;
            // The hash covers the salt, every earlier kept line, the key without its checksum, and
            // the salt again.
            hasher.Update(lastLine, 0, lastLength - 8);
            hasher.Update(LicenseSalt);
            byte[] digest = hasher.Digest();
            // Each checksum byte is two key characters read as nibbles; for example "3f" decodes
            // to 0x3f and must equal the matching digest byte.
            for (int i = 0; i < 4; ++i)
            {
                if ((digest[i] & 0xff) != (DecodeKeyChar((char)(lastLine[checksumOffset + i * 2])) << 4 | DecodeKeyChar((char)(lastLine[checksumOffset + i * 2 + 1]))))
                {
                    return (ErrChecksum);
                }
            }
            // A key of 8 to 19 characters can pass the checksum but matches neither key format.
            if (lastLength < 20)
                return (ErrVersion);
            // The first four digest bytes double as a serial, which VerifyLicenseText uses to
            // detect the same key used twice in one chain.
            int serial = (digest[0] & 0xff) << 24 | (digest[1] & 0xff) << 16 | (digest[2] & 0xff) << 8 | digest[3] & 0xff;
            // Exactly 20 characters selects the legacy format; anything longer is treated as a
            // signed key.
            if (lastLength == 20)
            {
                return ((long)serial << 32 | CheckLegacyKey(lastLine, lastLength) & 4294967295L);
            }
            else
            {
                return ((long)serial << 32 | CheckSignedKey(lastLine, lastLength) & 4294967295L);
            }
        }

        /// <summary>
        /// Walks a chain of keys: the first block is the base and each later block an upgrade. Low
        /// status bytes are summed as versions covered, and once the sum plus one reaches the
        /// running major version, licensed is set and 0 returned. Otherwise returns the first block
        /// error, a chain-rule error, ErrVersion when nothing counted, or ErrTooOldBase plus the
        /// total. At major version 7, a base covering 5 plus an upgrade covering 1 gives 6 + 1 = 7,
        /// which passes.
        /// </summary>
        private static int VerifyLicenseText(string text)
        {
            // Major version number from the top byte of Chart.getVersion().
            int currentVersion = Chart.getVersion() >> 24 & 0xff;
            bool first = true;
            int totalVersions = 0;
            bool baseAllPlatforms = false;
            bool baseRedistribute = false;
            int[] seenSerials = new int[4];
            int seenCount = 0;
            while (!ArrayUtil.IsEmpty(text))
            {
                int split = -1;
                // Only text of 44 characters or more is searched for a second block; the next
                // block starts at the first "UDEV" or "URDT" found after position 0, whichever
                // comes earlier.
                if ((text.Length >= 44))
                {
                    split = text.IndexOf("UDEV", 1);
                    int other = text.IndexOf("URDT", 1);
                    if (-1 == split || (other != -1 && other < split))
                        split = other;
                }
                string block;
                if (-1 != split)
                {
                    block = text.Substring(0, split);
                    text = text.Substring(split);
                }
                else
                {
                    block = text;
                    text = "";
                }

                // Unpacks the serial from the high 32 bits and the status from the low 32, as
                // packed by ParseLicenseBlock.
                long result = ParseLicenseBlock(block);
                int serial = (int)(result >> 32);
                int status = (int)(result & 4294967295L);
                // Any bit above the low 16 marks an error, and the chain stops at the first bad
                // block.
                if ((status & -65536) != 0)
                {
                    return (status);
                }
                totalVersions = totalVersions + (status & 0xff);
                bool allPlatforms = (status & FlagAllPlatforms) != 0;
                bool redistribute = (status & FlagRedistribute) != 0;
                // The base key fixes the platform and redistribute scope that upgrades must fit,
                // and it may not be an upgrade itself.
                if (first)
                {
                    first = false;
                    baseAllPlatforms = allPlatforms;
                    baseRedistribute = redistribute;
                    if ((status & FlagUpgrade) != 0)
                    {
                        return (ErrUpgradeOnly);
                    }
                    // A site license fails unless it reaches the running version on its own.
                    if (((status & FlagSiteLicense) != 0) && (totalVersions + 1 < currentVersion))
                    {
                        return (ErrSiteLicense);
                    }
                }
                else
                {
                    // Upgrade serials are compared with those already seen so the same key cannot
                    // count twice.
                    for (int i = 0; i < seenCount; ++i)
                    {
                        if (serial == seenSerials[i])
                            return (ErrDuplicate);
                    }
                    // Serials go into a four-slot array, with the write position wrapping.
                    seenCount = seenCount % seenSerials.Length;
                    seenSerials[seenCount++] = serial;
                    // Four-bit code: base redistribute (8), base all-platform (4), upgrade
                    // redistribute (2) and upgrade all-platform (1). Added to
                    // ErrUpgradeMismatchBase so GetLicenseMessage can name both key types.
                    int mismatch = (baseRedistribute ? 8 : 0) + (baseAllPlatforms ? 4 : 0) + (redistribute ? 2 : 0) + (allPlatforms ? 1 : 0);
                    // A redistribute base needs a redistribute upgrade, and an all-platform
                    // redistribute base needs both flags. An all-platform developer base rejects
                    // only an upgrade with neither flag; a single-platform developer base accepts
                    // any upgrade.
                    if (baseRedistribute)
                    {
                        if (baseAllPlatforms)
                        {
                            if ((!redistribute) || (!allPlatforms))
                            {
                                return (ErrUpgradeMismatchBase + mismatch);
                            }
                        }
                        else if (!redistribute)
                        {
                            return (ErrUpgradeMismatchBase + mismatch);
                        }
                    }
                    else if (baseAllPlatforms && !allPlatforms && !redistribute)
                    {
                        return (ErrUpgradeMismatchBase + mismatch);
                    }
                }
                // Succeeds as soon as the running total covers the version, so blocks after that
                // point are not examined.
                if (totalVersions + 1 >= currentVersion)
                {
                    licensed = true;
                    return (0);
                }
            }
            if (totalVersions == 0)
            {
                return (ErrVersion);
            }
            return (ErrTooOldBase + totalVersions);
        }

        /// <summary>
        /// Returns the cached licensed flag or tries to load a license. The first call builds the
        /// search path and loads from it; later calls reload with the stored path. Without a
        /// messages buffer, a reload happens at most once per 10 seconds measured from the last
        /// LoadLicenseFiles run, so repeated output calls on an unlicensed setup do not rescan the
        /// files each time.
        /// </summary>
        private static bool CheckLicense(System.Text.StringBuilder messages)
        {
            lock (typeof(DrawArea))
            {
                if (licensed)
                {
                    return (true);
                }
                if (InitLicenseSearchPath())
                {
                    return (licensed);
                }
                if (messages == null)
                {
                    if (Math.Abs(DateTime.Now.Subtract(lastLicenseCheck).TotalSeconds) < 10)
                    {
                        return (false);
                    }
                }
                // A temporary buffer so LoadLicenseFiles always has one to fill; its text goes to
                // the log only when loading succeeds.
                if (messages == null)
                {
                    messages = new System.Text.StringBuilder();
                }
                if (LoadLicenseFiles(null, messages))
                {
                    AppendLicenseLog(messages.ToString());
                }
                return (licensed);
            }
        }

        /// <summary>
        /// Passes no buffer, so calls from DrawWatermark and GetLicenseOption are subject to the
        /// 10-second reload spacing.
        /// </summary>
        internal static bool IsLicensed()
        {
            return (CheckLicense(null));
        }

        /// <summary>
        /// Runs the license check first so options from license files are parsed before the lookup.
        /// A null key or a missing option returns null.
        /// </summary>
        internal static string GetLicenseOption(string key)
        {
            IsLicensed();
            lock (typeof(DrawArea))
            {
                if (key == null)
                {
                    return (null);
                }
                return (ArrayUtil.GetOrDefault(licenseOptions, key, (string)null));
            }
        }

        /// <summary>
        /// Tries each ';'-separated entry of path, or of the stored search path when path is null
        /// or empty, until one verifies. Entries starting with @/ are read through
        /// Chart.GetResource as a Stream or byte array, but only on the first run ever; other
        /// entries are opened as files. One message per entry is appended when a buffer is given.
        /// Returns true on the first verified entry, false when all fail.
        /// </summary>
        private static bool LoadLicenseFiles(string path, System.Text.StringBuilder messages)
        {
            lock (typeof(DrawArea))
            {
                // Read before the timestamp is updated below, because DateTime.MinValue is what
                // marks the first run.
                bool firstCheck = lastLicenseCheck == DateTime.MinValue;
                lastLicenseCheck = DateTime.Now;
                if ((path == null) || (path.Length == 0))
                {
                    // With no stored list either, a single relative "chartdir.lic" is used and
                    // stored as the list.
                    if ((licenseSearchPath == null) || (licenseSearchPath.Length == 0))
                    {
                        licenseSearchPath = path = "chartdir.lic";
                    }
                    else
                    {
                        path = licenseSearchPath;
                    }
                }
                else
                {
                    licenseSearchPath = path;
                }
                ArrayUtil.StringSplitter splitter = new ArrayUtil.StringSplitter(path);
                string entry;
                while ((entry = splitter.Next(';')) != null)
                {
                    try
                    {
                        Stream stream = null;
                        // Entries with the @/ prefix are resources; GetResourceKey returns null
                        // for plain file paths, which the message below uses to tell the two
                        // apart.
                        string resourceKey = GetResourceKey(entry);
                        if (!String.IsNullOrEmpty(resourceKey))
                        {
                            if (!firstCheck)
                            {
                                continue;
                            }
                            object resource = Chart.GetResource(resourceKey, true);
                            if ((stream = resource as Stream) == null)
                            {
                                byte[] bytes = resource as byte[];
                                if (bytes != null)
                                {
                                    stream = new System.IO.MemoryStream(bytes, false);
                                }
                            }
                        }
                        else if (System.IO.File.Exists(entry))
                        {
                            stream = new System.IO.FileStream(entry, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                        }
                        if (stream == null)
                        {
                            if (messages != null)
                            {
                                if (messages.Length > 0)
                                {
                                    messages.Append('\n');
                                }
                                if (resourceKey == null)
                                {
                                    messages.Append("Cannot load license file " + entry + " - file not found");
                                }
                                else
                                {
                                    messages.Append("Cannot find license resource " + entry);
                                }
                            }
                            continue;
                        }
                        // One Read call into a 2048-byte buffer; only the bytes that call returns
                        // are verified.
                        byte[] buffer = new byte[2048];
                        int count = stream.Read(buffer, 0, buffer.Length);
                        stream.Close();
                        int status = 0;
                        if (count > 0)
                        {
                            status = VerifyLicenseText(ArrayUtil.BytesToString(buffer, 0, count));
                        }
                        if (messages != null)
                        {
                            if (messages.Length > 0)
                            {
                                messages.Append('\n');
                            }
                            if (count <= 0)
                            {
                                messages.Append("License file " + entry + " is empty");
                            }
                            else
                            {
                                messages.Append("License file " + entry + ": " + GetLicenseMessage(status));
                            }
                        }
                        if (status == 0)
                        {
                            return (true);
                        }
                    }
                    catch (Exception ex)
                    {
                        if (messages != null)
                        {
                            if (messages.Length > 0)
                            {
                                messages.Append('\n');
                            }
                            messages.Append("Cannot load license file " + entry + " - " + ArrayUtil.ExceptionMessage(ex));
                        }
                    }
                }
                return (false);
            }
        }

        /// <summary>
        /// Verifies key text given directly instead of through a file. Text starting with
        /// "TestLic:" has the rest verified and the numeric status appended, and the call returns
        /// false. Otherwise the readable message is appended when a buffer is given, and true means
        /// the key activated.
        /// </summary>
        internal static bool ApplyLicenseKey(string key, System.Text.StringBuilder messages)
        {
            if ((key != null) && (key.StartsWith("TestLic:")))
            {
                messages.Append(VerifyLicenseText(key.Substring(8)));
                return (false);
            }
            lock (typeof(DrawArea))
            {
                int status = VerifyLicenseText(key);
                if (messages != null)
                {
                    messages.Append(GetLicenseMessage(status));
                }
                return (status == 0);
            }
        }

        /// <summary>
        /// Turns a status into text. A status with no bits above the low 16 counts as success. The
        /// two base error codes carry details in their low byte; other errors map to fixed texts,
        /// and unknown codes print the number.
        /// </summary>
        internal static string GetLicenseMessage(int status)
        {
            if ((status & -65536) == 0)
            {
                return ("License key successfully activated");
            }
            if ((status & -256) == ErrTooOldBase)
            {
                // The count is what the chain covered, so ErrTooOldBase + 5 reports keys usable up
                // to version 6.
                int keyVersion = status & 0xff;
                int currentVersion = Chart.getVersion() >> 24 & 0xff;
                return ("License key is too old - The current license key can only be used up to ChartDirector version " + (keyVersion + 1).ToString() + ", but this ChartDirector is of version "
                  + currentVersion.ToString() + ". Please upgrade.");
            }
            if ((status & -256) == ErrUpgradeMismatchBase)
            {
                // Type index is redistribute * 2 + all-platform, matching the order of
                // licenseNames. Mismatch code 9 (8 + 1) names type 2 as the base and type 1 as the
                // upgrade.
                int currentType = (status & 12) >> 2;
                int upgradeType = status & 3;
                string[] licenseNames = new string[] { "ChartDirector Developer License for Windows/Linux/FreeBSD", "ChartDirector Developer License for All Platforms", "ChartDirector Redistribute License for Windows/Linux/FreeBSD", "ChartDirector Redistribute License for All Platforms" };
                return ("Upgrade key mismatch - The current license key is for '" + licenseNames[currentType] + "', but the upgrade key is for '" + licenseNames[upgradeType] + "'.");
            }
            switch (status)
            {
                case ErrChecksum:
                    return ("License key checksum invalid");
                case ErrPlatform:
                    return ("License key is for Windows/Linux/FreeBSD only, but current platform is "
                      + Environment.OSVersion.ToString());
                case ErrVersion:
                    return ("License key version not recognized");
                case ErrSignature:
                    return ("License key signature invalid");
                case ErrUpgradeOnly:
                    return ("License key is for upgrade only, but old license key is not found");
                case ErrSiteLicense:
                    return ("License key is too old - You are using a special site license key. Please contact support@belbetro.net for upgrade information.");
                case ErrDuplicate:
                    return ("License key duplicated error - The same license key is used twice.");
                default:
                    return ("Unexpected error processing license key [error code = " + status.ToString() + "]");
            }
        }

        /// <summary>
        /// Re-runs the license check with a buffer, which is not subject to the 10-second spacing,
        /// and returns the stored log. When the check still fails, its fresh messages are added to
        /// the returned text with a timestamp but not stored.
        /// </summary>
        internal static string GetLicenseLog()
        {
            lock (typeof(DrawArea))
            {
                System.Text.StringBuilder messages = new System.Text.StringBuilder();
                bool ok = CheckLicense(messages);
                string log = licenseLog;
                ValueFormatter renderer = new ValueFormatter();
                if (!ok && messages.Length > 0)
                {
                    log = log + "Updated license check at " + renderer.Format("yyyy-mm-dd hh:nn:ss", Chart.CTime(DateTime.Now))
                      + "> " + messages.ToString() + "\n";
                }
                return (log);
            }
        }

        /// <summary>
        /// Appends one timestamped line; an empty message or one that would take the log past 2016
        /// characters is dropped.
        /// </summary>
        internal static void AppendLicenseLog(string message)
        {
            lock (typeof(DrawArea))
            {
                if ((message == null) || (message.Length == 0))
                {
                    return;
                }
                if (licenseLog.Length + message.Length > 2016)
                {
                    return;
                }
                ValueFormatter renderer = new ValueFormatter();
                licenseLog = licenseLog + renderer.Format("yyyy-mm-dd hh:nn:ss", Chart.CTime(DateTime.Now)) + "> " + message + "\n";
            }
        }

        /// <summary>
        /// Starts as a 1 by 1 area with no canvas, shape anti-aliasing on, text anti-alias 2 (defer
        /// to the process-wide mode) and four default font slots in a table with room for 16 names.
        /// </summary>
        public DrawArea()
        {
            recorder = new CommandRecorder(this);
            exceptionsEnabled = false;
            canvas = null;
            renderedCount = 0;
            interlace = false;
            // -16777216 is the no-colour value: the top byte is transparency and all ones means
            // fully transparent. Drawing calls test for it after resolving a colour and draw
            // nothing.
            transparentColor = -16777216;
            textAntiAlias = 2;
            shapeAntiAlias = true;
            ditherMethod = 0;
            paletteMode = 0;
            fontTable = new string[16];
            fontTableSize = 4;
            fontTable[0] = "Arial";
            fontTable[1] = "Arial Bold";
            fontTable[2] = "Arial Italic";
            fontTable[3] = "Arial Bold Italic";
            width = 1;
            height = 1;
        }

        /// <summary>
        /// Sizes a new area to str set in 8-point Arial with a transparent background, draws the
        /// text at the top-left, then calls BeginCapture on the recorder; DrawWatermark skips areas
        /// whose recorder reports that it is capturing.
        /// </summary>
        internal static DrawArea CreateTextImage(string str)
        {
            DrawArea area = new DrawArea();
            TTFText t = area.text(str, "Arial", 8.0);
            area.setSize(t.getWidth(), t.getHeight(), -16777216);
            t.draw(0, 0, 0);
            area.recorder.BeginCapture();
            return area;
        }

        public virtual void enableVectorOutput()
        {
        }

        /// <summary>
        /// Creates the Surface on first use; DynamicLayer overrides this to stack its canvas on the
        /// parent's.
        /// </summary>
        internal virtual Surface makeCanvas()
        {
            if (canvas == null)
            {
                canvas = new Surface(recorder, null);
            }
            return canvas;
        }

        /// <summary>
        /// Brings the canvas up to date. The current anti-alias, interlace, transparency, dither
        /// and encode settings are pushed on each call, then the recorder replays commands after
        /// renderedCount. If there was earlier output and the replay reports zero or less, the
        /// canvas is discarded and rebuilt with one full replay.
        /// </summary>
        internal Surface GetCanvas()
        {
            makeCanvas();
            canvas.SetAntialias(shapeAntiAlias, textAntiAlias);
            canvas.SetInterlaced(interlace);
            canvas.SetTransparentColor(transparentColor);
            canvas.SetDitherMode(ditherMethod);
            canvas.SetEncodeMode(paletteMode);
            // Taken before RenderBitmap overwrites renderedCount.
            bool hadContent = renderedCount > 0;
            renderedCount = recorder.RenderBitmap(canvas, renderedCount);
            if ((hadContent) && (renderedCount <= 0))
            {
                ReleaseCanvas();
                // ReleaseCanvas set renderedCount to 0, so the nested call sees no earlier output
                // and cannot come back through this branch.
                this.GetCanvas();
            }
            return (canvas);
        }

        internal void ReleaseCanvas()
        {
            canvas = null;
            renderedCount = 0;
        }

        /// <summary>
        /// Sizes the area to at least 1 by 1 and records the background colour; UpdateSize then
        /// resets the clip rectangle to the whole new area.
        /// </summary>
        public virtual void setSize(int newWidth, int newHeight, int bgColor)
        {
            if (newWidth <= 0)
            {
                newWidth = 1;
            }
            if (newHeight <= 0)
            {
                newHeight = 1;
            }
            recorder.SetSize2(newWidth, newHeight, bgColor);
            UpdateSize(newWidth, newHeight);
        }

        public virtual void setSize(int newWidth, int newHeight)
        {
            setSize(newWidth, newHeight, 0xffffff);
        }

        /// <summary>
        /// The one place width, height and the clip rectangle change together; used after size
        /// changes, drop-shadow growth and image loads.
        /// </summary>
        private void UpdateSize(int newWidth, int newHeight)
        {
            width = newWidth;
            height = newHeight;
            setClipRect(0, 0, newWidth - 1, newHeight - 1);
        }

        /// <summary>
        /// Records a rescale of the current content to the new size, at least 1 by 1, and resets
        /// the clip rectangle to match.
        /// </summary>
        public virtual void resize(int newWidth, int newHeight, int f, double blur)
        {
            newWidth = Math.Max(1, newWidth);
            newHeight = Math.Max(1, newHeight);
            recorder.Resize2(newWidth, newHeight);
            UpdateSize(newWidth, newHeight);
        }

        public virtual void resize(int newWidth, int newHeight, int f)
        {
            resize(newWidth, newHeight, f, 1.0);
        }

        public virtual void resize(int newWidth, int newHeight)
        {
            resize(newWidth, newHeight, 1, 1.0);
        }

        public virtual int getWidth()
        {
            return width;
        }

        public virtual int getHeight()
        {
            return height;
        }

        /// <summary>
        /// Clamps the rectangle to the area, inclusive on all sides; for a 100 by 50 area, (-5, 0,
        /// 200, 60) becomes (0, 0, 99, 49). The clamped values are also recorded so replay clips
        /// the same way.
        /// </summary>
        public virtual void setClipRect(int left, int top, int right, int bottom)
        {
            clipLeft = Math.Max(0, left);
            clipTop = Math.Max(0, top);
            clipRight = Math.Min(width - 1, right);
            clipBottom = Math.Min(height - 1, bottom);
            recorder.SetClipRect2(clipLeft, clipTop, clipRight, clipBottom);
        }

        internal int[] GetClipRect()
        {
            return (new int[] { clipLeft, clipTop, clipRight, clipBottom });
        }

        public virtual void setBgColor(int c)
        {
            recorder.SetBgColor2(c);
        }

        /// <summary>
        /// Records a translation as the affine matrix with a = e = 1, b = d = 0 and offsets c =
        /// xOffset, f = yOffset.
        /// </summary>
        public virtual void move(double xOffset, double yOffset, int bgColor, int ft, double blur)
        {
            recorder.AffineTransform2(1.0, 0.0, xOffset, 0.0, 1.0, yOffset, bgColor, ft, blur);
        }

        public virtual void move(double xOffset, double yOffset, int bgColor, int ft)
        {
            move(xOffset, yOffset, bgColor, ft, 1.0);
        }

        public virtual void move(double xOffset, double yOffset, int bgColor)
        {
            move(xOffset, yOffset, bgColor, 1, 1.0);
        }

        public virtual void move(double xOffset, double yOffset)
        {
            move(xOffset, yOffset, 0xffffff, 1, 1.0);
        }

        /// <summary>
        /// Records a rotation about (cx, cy); -1 for either means the centre of the area. The
        /// offsets c and f keep the centre fixed: for a 101 by 101 area at 90 degrees the centre is
        /// (50, 50), c = 50 - 0 - 50 = 0 and f = 50 - 0 + 50 = 100, and (50, 50) maps to 0*50 +
        /// 1*50 + 0 = 50 and -50 + 0 + 100 = 50.
        /// </summary>
        public virtual void rotate(double angle, int bgColor, double cx, double cy, int ft, double blur)
        {
            if (cx == -1.0)
                cx = (width - 1) / 2.0;
            if (cy == -1.0)
                cy = (height - 1) / 2.0;
            double cos = ArrayUtil.CosDeg(angle);
            double sin = ArrayUtil.SinDeg(angle);
            double a = cos;
            double b = sin;
            double c = cx - cx * cos - cy * sin;
            double d = -sin;
            double e = cos;
            double f = cy - cy * cos + cx * sin;
            recorder.AffineTransform2(a, b, c, d, e, f, bgColor, ft, blur);
        }

        public virtual void rotate(double angle, int bgColor, double cx, double cy, int ft)
        {
            rotate(angle, bgColor, cx, cy, ft, 1.0);
        }

        public virtual void rotate(double angle, int bgColor, double cx, double cy)
        {
            rotate(angle, bgColor, cx, cy, 1, 1.0);
        }

        public virtual void rotate(double angle, int bgColor, double cx)
        {
            rotate(angle, bgColor, cx, -1.0, 1, 1.0);
        }

        public virtual void rotate(double angle, int bgColor)
        {
            rotate(angle, bgColor, -1.0, -1.0, 1, 1.0);
        }

        public virtual void rotate(double angle)
        {
            rotate(angle, 0xffffff, -1.0, -1.0, 1, 1.0);
        }

        /// <summary>
        /// Maps x to (width - 1) - x, so the first and last columns swap; the background argument
        /// is the no-colour value.
        /// </summary>
        public virtual void hFlip()
        {
            recorder.AffineTransform2(-1.0, 0.0, (double)(width - 1), 0.0, 1.0, 0.0, -16777216, 1, 1.0);
        }

        /// <summary>
        /// Maps y to (height - 1) - y, swapping the first and last rows.
        /// </summary>
        public virtual void vFlip()
        {
            recorder.AffineTransform2(1.0, 0.0, 0.0, 0.0, -1.0, (double)(height - 1), -16777216, 1, 1.0);
        }

        /// <summary>
        /// Merges this area's recording into d, scaled to newWidth by newHeight and positioned by
        /// the AlignOffsetX/AlignOffsetY grid. -1 keeps the current size and other non-positive
        /// sizes become 1. Align 5 with a 40 by 20 copy at (100, 100) puts its top-left at (80,
        /// 90).
        /// </summary>
        public virtual void clone(DrawArea d, int x, int y, int align, int newWidth, int newHeight, int ft, double blur)
        {
            if (newWidth == -1)
            {
                newWidth = width;
            }
            if (newHeight == -1)
            {
                newHeight = height;
            }
            if (newWidth <= 0)
            {
                newWidth = 1;
            }
            if (newHeight <= 0)
            {
                newHeight = 1;
            }
            x = x - AlignOffsetX(newWidth, align);
            y = y - AlignOffsetY(newHeight, align);
            d.recorder.MergeWithScaling2(recorder, x, y, newWidth, newHeight, 0);
        }

        public virtual void clone(DrawArea d, int x, int y, int align, int newWidth, int newHeight, int ft)
        {
            clone(d, x, y, align, newWidth, newHeight, ft, 1.0);
        }

        public virtual void clone(DrawArea d, int x, int y, int align, int newWidth, int newHeight)
        {
            clone(d, x, y, align, newWidth, newHeight, 1, 1.0);
        }

        public virtual void clone(DrawArea d, int x, int y, int align, int newWidth)
        {
            clone(d, x, y, align, newWidth, -1, 1, 1.0);
        }

        public virtual void clone(DrawArea d, int x, int y, int align)
        {
            clone(d, x, y, align, -1, -1, 1, 1.0);
        }

        /// <summary>
        /// Writes to the canvas directly, which first replays any pending commands.
        /// </summary>
        public virtual void pixel(int x, int y, int c)
        {
            GetCanvas().SetPixel(x, y, getARGBColor(c));
        }

        public virtual int getPixel(int x, int y)
        {
            return GetCanvas().GetPixel(x, y);
        }

        internal void CommitPixels()
        {
            recorder.BeginSuperPixelMode2();
        }

        internal void ResetCanvasState()
        {
            recorder.CommitSuperPixels2();
        }

        internal static int GetTextAntiAliasMode()
        {
            if (textAntiAliasMode == -1)
            {
                // Fetched before taking the lock, since GetLicenseOption takes the same lock; the
                // mode is checked again inside in case another thread resolved it meanwhile.
                string option = GetLicenseOption("@TextAA");
                lock (typeof(DrawArea))
                {
                    if (textAntiAliasMode != -1)
                    {
                        return (textAntiAliasMode);
                    }
                    textAntiAliasMode = Chart.ClearTypeColor();
                    if (option != null)
                    {
                        option = option.Trim();
                    }
                    double parameter = 0.0;
                    if (!ArrayUtil.IsEmpty(option))
                    {
                        // For example "cleartypemono,1.2" splits into mode "cleartypemono" and
                        // parameter 1.2.
                        int comma = option.IndexOf(",");
                        if (comma >= 0)
                        {
                            parameter = ArrayUtil.ParseDouble(option.Substring(comma + 1));
                            option = option.Substring(0, comma).Trim();
                        }
                    }
                    if (!ArrayUtil.IsEmpty(option))
                    {
                        switch (option.ToLower())
                        {
                            case "noantialias":
                                textAntiAliasMode = 0;
                                break;
                            case "antialias":
                                textAntiAliasMode = 1;
                                break;
                            case "autoantialias":
                            case "compatantialias":
                                textAntiAliasMode = 2;
                                break;
                            case "cleartype":
                                textAntiAliasMode = 3;
                                break;
                            case "cleartypemono":
                                textAntiAliasMode = Chart.ClearTypeMono(parameter);
                                break;
                            case "cleartypecolor":
                                textAntiAliasMode = Chart.ClearTypeColor(parameter);
                                break;
                        }
                    }
                }
            }
            return (textAntiAliasMode);
        }

        /// <summary>
        /// Mode 6 becomes 2 without the global lookup, while 2 is replaced by the process-wide
        /// mode; the result then goes through Chart.TextRenderMode.
        /// </summary>
        private int GetEffectiveTextAntiAlias()
        {
            int mode = textAntiAlias;
            if (mode == 6)
            {
                mode = 2;
            }
            else if (mode == 2)
            {
                mode = GetTextAntiAliasMode();
            }
            return (Chart.TextRenderMode(mode));
        }

        /// <summary>
        /// Draws a 1-pixel horizontal line clipped to the clip rectangle; a colour that resolves to
        /// no colour draws nothing. Endpoints may come in either order: hline(120, -5, 10, c) with
        /// clip columns 0-99 records a line from 0 to 99 on row 10.
        /// </summary>
        public virtual void hline(int x1, int x2, int y, int c)
        {
            c = getARGBColor(c);
            if ((y < clipTop) || (y > clipBottom) || (c == -16777216))
            {
                return;
            }
            if (x1 > x2)
            {
                int temp = x1;
                x1 = x2;
                x2 = temp;
            }
            x1 = Math.Max(x1, clipLeft);
            x2 = Math.Min(x2, clipRight);
            if (x1 > x2)
            {
                return;
            }
            recorder.Line2((double)x1, (double)y, (double)x2, (double)y, c, 1);
        }

        /// <summary>
        /// Vertical counterpart of hline with the same ordering, clipping and no-colour rules.
        /// </summary>
        public virtual void vline(int y1, int y2, int x, int c)
        {
            c = getARGBColor(c);
            if ((x < clipLeft) || (x > clipRight) || (c == -16777216))
            {
                return;
            }
            if (y1 > y2)
            {
                int temp = y1;
                y1 = y2;
                y2 = temp;
            }
            y1 = Math.Max(y1, clipTop);
            y2 = Math.Min(y2, clipBottom);
            if (y1 > y2)
            {
                return;
            }
            recorder.Line2((double)x, (double)y1, (double)x, (double)y2, c, 1);
        }

        /// <summary>
        /// Flushes the polyline the recorder has been collecting from DrawRawLine and
        /// DrawLineColored.
        /// </summary>
        internal void FinishDrawing()
        {
            recorder.FlushPolyline();
        }

        /// <summary>
        /// Adds a segment with no colour resolution or culling, so the caller must pass a resolved
        /// colour.
        /// </summary>
        internal void DrawRawLine(double x1, double y1, double x2, double y2, int color)
        {
            recorder.AddPolylinePoint(x1, y1, x2, y2, color);
        }

        /// <summary>
        /// Adds a segment to the recorder's polyline after resolving the colour; no colour or a
        /// width of 0 or less adds nothing.
        /// </summary>
        internal void DrawLineColored(double x1, double y1, double x2, double y2, int color, int lineWidth)
        {
            color = getARGBColor(color);
            if ((color == -16777216) || (lineWidth <= 0))
            {
                return;
            }
            recorder.AddPolylineSegment(x1, y1, x2, y2, color, lineWidth);
        }

        /// <summary>
        /// Records a line after resolving the colour. A segment lying wholly to one side of the
        /// area is dropped; this uses the area bounds, not the clip rectangle. For a 100-pixel wide
        /// area, x1 = 120 and x2 = 150 are both past 99, so nothing is drawn.
        /// </summary>
        public virtual void line(double x1, double y1, double x2, double y2, int c, int lineWidth)
        {
            c = getARGBColor(c);
            if ((c == -16777216) || (lineWidth <= 0))
            {
                return;
            }
            // A width larger than the bigger area dimension is reduced to it.
            lineWidth = Math.Min(lineWidth, Math.Max(width, height));
            if ((x1 < 0.0) && (x2 < 0.0))
            {
                return;
            }

            if ((x1 > width - 1) && (x2 > width - 1))
            {
                return;
            }

            if ((y1 < 0.0) && (y2 < 0.0))
            {
                return;
            }

            if ((y1 > height - 1) && (y2 > height - 1))
            {
                return;
            }

            recorder.Line2(x1, y1, x2, y2, c, lineWidth);
        }

        public virtual void line(double x1, double y1, double x2, double y2, int c)
        {
            line(x1, y1, x2, y2, c, 1);
        }

        /// <summary>
        /// Draws an elliptical arc outline from a1 to a2 degrees. x uses sin and y uses cos with y
        /// pointing down, so 0 is the top of the ellipse and 90 the right side, increasing
        /// clockwise: a1 = 90 starts at (cx + rx, cy). Angles are reduced into 0-360 first, and
        /// zero radii or ellipses wholly off the area draw nothing.
        /// </summary>
        public virtual void arc(int cx, int cy, int rx, int ry, double a1, double a2, int c)
        {
            c = getARGBColor(c);
            if ((rx <= 0) || (ry <= 0) || (cx + rx < 0) || (cy + ry < 0) || (cx - rx >= width) || (cy - ry >= height) || (c == -16777216))
            {
                return;
            }
            a1 = ArrayUtil.PositiveMod(a1, 360.0);
            a2 = ArrayUtil.PositiveMod(a2, 360.0);
            double rad1 = ArrayUtil.ToRadians(a1);
            double rad2 = ArrayUtil.ToRadians(a2);
            double dx1 = rx * System.Math.Sin(rad1);
            double dy1 = ry * System.Math.Cos(rad1);
            double dx2 = rx * System.Math.Sin(rad2);
            double dy2 = ry * System.Math.Cos(rad2);
            // Tiny offsets are snapped to 0 so angles such as 180 land exactly on the axis even
            // though sin(pi) is not exactly 0 in floating point.
            dx1 = Math.Abs(dx1) < 0.01 ? 0 : dx1;
            dy1 = Math.Abs(dy1) < 0.01 ? 0 : dy1;
            dx2 = Math.Abs(dx2) < 0.01 ? 0 : dx2;
            dy2 = Math.Abs(dy2) < 0.01 ? 0 : dy2;
            PathBuilder path = new PathBuilder(this);
            path.AddArc(cx, cy, rx, ry, a1, a2, cx + dx1, cy - dy1, cx + dx2, cy - dy2, c, false);
            // Filling with the no-colour value leaves only the outline.
            path.Fill(-16777216, false, false);
        }

        public virtual void rect(int x1, int y1, int x2, int y2, int edgeColor, int fillColor, int raisedEffect)
        {
            DrawBoxStyled(x1, y1, x2, y2, 0, 0, 0, 0, edgeColor, fillColor, raisedEffect);
        }

        public virtual void rect(int x1, int y1, int x2, int y2, int edgeColor, int fillColor)
        {
            rect(x1, y1, x2, y2, edgeColor, fillColor, 0);
        }

        /// <summary>
        /// Draws a box with corner radii r1 (top-left), r2 (top-right), r3 (bottom-right) and r4
        /// (bottom-left), the order AddRoundedRectPath traces them. Radii are clamped, lighting
        /// styles go to FillLightingRect, and otherwise the fill (optionally shaded), a thick flat
        /// edge, a glare band and bevel rings are drawn in that order. A negative raisedEffect
        /// inverts the effect; the magnitude holds the depth in the low 12 bits, flag bits, and a
        /// style from bit 16 up.
        /// </summary>
        internal void DrawBoxStyled(int x1, int y1, int x2, int y2, int r1, int r2, int r3, int r4, int edgeColor, int fillColor, int raisedEffect)
        {
            if (x1 > x2)
            {
                int temp = x1;
                x1 = x2;
                x2 = temp;
            }
            if (y1 > y2)
            {
                int temp = y1;
                y1 = y2;
                y2 = temp;
            }
            // Ordered endpoints let a single test reject boxes wholly outside the clip rectangle.
            if ((x1 > clipRight) || (x2 < clipLeft) || (y1 > clipBottom) || (y2 < clipTop))
            {
                return;
            }
            int boxWidth = x2 - x1;
            int boxHeight = y2 - y1;
            // Each radius is limited by the two sides it touches: the full side when the
            // neighbouring corner on that side is square, half the side otherwise. For a 40 by 20
            // box with r1 = 30, r2 = 10 and r4 = 0 the limit is min(20, 40 / 2) = 20.
            r1 = ArrayUtil.Clamp(0, r1, Math.Min((r4 <= 0) ? boxHeight : boxHeight / 2, (r2 <= 0) ? boxWidth : boxWidth / 2));
            r2 = ArrayUtil.Clamp(0, r2, Math.Min((r3 <= 0) ? boxHeight : boxHeight / 2, (r1 <= 0) ? boxWidth : boxWidth / 2));
            r3 = ArrayUtil.Clamp(0, r3, Math.Min((r2 <= 0) ? boxHeight : boxHeight / 2, (r4 <= 0) ? boxWidth : boxWidth / 2));
            r4 = ArrayUtil.Clamp(0, r4, Math.Min((r1 <= 0) ? boxHeight : boxHeight / 2, (r3 <= 0) ? boxWidth : boxWidth / 2));
            edgeColor = getARGBColor(edgeColor);
            fillColor = getARGBColor(fillColor);
            // Lighting styles use their own gradient fill and skip the shading, glare and bevel
            // steps below.
            if (Chart.IsLightingStyle(raisedEffect))
            {
                FillLightingRect(x1, y1, x2, y2, r1, r2, r3, r4, edgeColor, fillColor, raisedEffect);
                return;
            }
            // The sign selects inverted shading and swapped light and dark colours; the magnitude
            // carries style, flags and depth.
            bool inverted = raisedEffect < 0;
            raisedEffect = Math.Abs(raisedEffect);
            int style = raisedEffect >> 16;
            // Style bits 0-1 choose the shading kind and bits 2-3 the direction, which sets the
            // lighting angle here and the glare side further down.
            int shading = style & 3;
            int direction = (style >> 2) & 3;
            int depth = raisedEffect & ShapeIdMask;
            bool flat = Chart.IsFlatStyle(raisedEffect);
            // A flat style with depth 0 draws no edge at all.
            if (flat && (depth == 0))
            {
                edgeColor = -16777216;
            }
            // A flat style with depth above 1 and an edge colour draws the edge as a band of that
            // depth instead of a single outline.
            bool thickEdge = (depth > 1) & flat && (edgeColor != -16777216);
            if ((edgeColor != -16777216) || (fillColor != -16777216))
            {
                int shadedFill = fillColor;
                // Shaded fills replace the fill with a ShadowBlurPalette gradient running across
                // the box in the chosen direction; the default runs along the height from y2.
                if (shadedFill != -16777216 && shading != 0)
                {
                    switch (direction)
                    {
                        case 1:
                            shadedFill = ColorWithLighting(ShadowBlurPalette, fillColor, 270.0, (x2 - x1 + 1) / 256.0, x2, 0);
                            break;
                        case 2:
                            shadedFill = ColorWithLighting(ShadowBlurPalette, fillColor, 0.0, (y2 - y1 + 1) / 256.0, 0, y1);
                            break;
                        case 3:
                            shadedFill = ColorWithLighting(ShadowBlurPalette, fillColor, 90.0, (x2 - x1 + 1) / 256.0, x1, 0);
                            break;
                        default:
                            shadedFill = ColorWithLighting(ShadowBlurPalette, fillColor, 180.0, (y2 - y1 + 1) / 256.0, 0, y2);
                            break;
                    }
                }
                if (!thickEdge)
                {
                    FillRoundedRect(x1, y1, x2, y2, r1, r2, r3, r4, edgeColor, shadedFill);
                }
                else
                {
                    // The band's inner boundary sits depth - 1 pixels inside the box, or outside
                    // it for inverted effects; for depth 3 the inner rectangle is (x1 + 2, y1 + 2)
                    // to (x2 - 2, y2 - 2).
                    int inset = inverted ? -depth : depth;
                    inset = inset - ArrayUtil.Sign((double)inset);
                    int innerX1 = x1 + inset;
                    int innerY1 = y1 + inset;
                    int innerX2 = x2 - inset;
                    int innerY2 = y2 - inset;
                    // True when the inner rectangle has no area left, in which case the whole box
                    // becomes edge.
                    bool collapsed = (innerX1 >= innerX2) || !(innerY1 < innerY2);
                    // When the band grows outward the whole box is filled and the band drawn over
                    // it; a translucent edge also needs the full fill underneath so nothing shows
                    // through; otherwise only the inner rectangle is filled.
                    if (inset < 0)
                    {
                        FillRoundedRect(x1, y1, x2, y2, r1, r2, r3, r4, shadedFill, shadedFill);
                    }
                    else if (!IsOpaqueColor(edgeColor))
                    {
                        FillRoundedRect(x1, y1, x2, y2, r1, r2, r3, r4, -16777216, shadedFill);
                    }
                    else if (!collapsed)
                    {
                        FillRoundedRect(innerX1, innerY1, innerX2, innerY2, r1 - inset, r2 - inset, r3 - inset, r4 - inset, shadedFill, shadedFill);
                    }
                    if (edgeColor != -16777216)
                    {
                        if (collapsed)
                        {
                            FillRoundedRect(x1, y1, x2, y2, r1, r2, r3, r4, edgeColor, edgeColor);
                        }
                        else
                        {
                            // The band is built from the outer and inner outlines in one path,
                            // filled with the even-odd flag set.
                            PathBuilder path = new PathBuilder(this);
                            AddRoundedRectPath(path, x1, y1, x2, y2, r1, r2, r3, r4, edgeColor);
                            // Inner corners shrink by the inset; when the band grows outward,
                            // square corners stay square rather than gaining a radius.
                            AddRoundedRectPath(path, innerX1, innerY1, innerX2, innerY2, r1 - (((r1 == 0) && (inset < 0))
                             ? 0 : inset), r2 - (((r2 == 0) && (inset < 0))
                             ? 0 : inset), r3 - (((r3 == 0) && (inset < 0))
                             ? 0 : inset), r4 - (((r4 == 0) && (inset < 0))
                             ? 0 : inset), edgeColor);
                            path.Fill(edgeColor, true, false);
                        }
                    }
                }
            }
            if (raisedEffect != 0)
            {
                // Shading kinds 2 and 3 add a white glare band; kinds 0 and 1 do not.
                if ((shading != 0) && (shading != 1))
                {
                    int glareAlpha = 96;
                    int glareSide;
                    int radiusA;
                    int radiusB;
                    if (!IsDynamicColor(fillColor))
                    {
                        // Weighted luminance with weights 5, 9 and 2 out of 16. Light fills get a
                        // smaller transparency value and so a more opaque glare: white gives 255
                        // and alpha 32, a fill of luminance 190 gives 64, darker fills keep 96.
                        int luminance = ((fillColor >> ShiftRed & 0xff) * 5 + (fillColor >> 8 & 0xff) * 9 + (fillColor & 0xff) * 2) >> 4;
                        if (luminance >= 204)
                        {
                            glareAlpha = 32;
                        }
                        else if (luminance >= 187)
                        {
                            glareAlpha = 64;
                        }
                    }
                    // Direction picks the glare side and the two corner radii at that side's ends.
                    switch (direction)
                    {
                        case 1:
                            glareSide = 4;
                            radiusA = r4;
                            radiusB = r1;
                            break;
                        case 2:
                            glareSide = 2;
                            radiusA = r3;
                            radiusB = r4;
                            break;
                        case 3:
                            glareSide = 6;
                            radiusA = r2;
                            radiusB = r3;
                            break;
                        default:
                            glareSide = 8;
                            radiusA = r1;
                            radiusB = r2;
                            break;
                    }
                    // The glare depth is 35 percent of the box for shading kind 2 and 48 percent
                    // for kind 3.
                    DrawGlareEffect(x1, y1, x2, y2, radiusA, radiusB, !(edgeColor == -16777216), glareAlpha, (shading == 2) ? 35 : 48, glareSide);
                }
                // With FlagScaleEdge, depths up to 50 are a percentage of the smaller box side and
                // larger values mean depth - 50 pixels. A box whose smaller side spans 100 with
                // depth 10 gets (100 * 10 + 50) / 100 = 10 pixels; depth 60 also gives 10.
                if ((raisedEffect & FlagScaleEdge) != 0)
                {
                    if (depth <= 50)
                    {
                        depth = Math.Max(0, (Math.Min(x2 - x1, y2 - y1) * depth + 50) / 100);
                    }
                    else
                    {
                        depth = depth - 50;
                    }
                }
                // Non-flat effects draw depth nested outlines, each 1 pixel further in; each side
                // takes the light or dark shade (or none, for the left side) according to its flag
                // bit, and inverted effects swap light and dark.
                if (!flat)
                {
                    int lightShade = inverted ? 0 : 0xffffff;
                    int darkShade = inverted ? 0xffffff : 0;
                    int leftShade = ((raisedEffect & FlagHideLeft) == 0) ? lightShade : -16777216;
                    int bottomShade = ((raisedEffect & FlagHideBottom) == 0) ? lightShade : darkShade;
                    int rightShade = ((raisedEffect & FlagHideRight) != 0) ? lightShade : darkShade;
                    int topShade = ((raisedEffect & FlagHideTop) != 0) ? lightShade : darkShade;
                    int[] palette = ((raisedEffect & FlagUseSecondPalette) != 0) ? RaisedSoftPalette : RaisedPlainPalette;
                    // The loop stops once the rectangle collapses, so a deep bevel on a small box
                    // is cut short.
                    for (int i = 0; i < depth; ++i)
                    {
                        x1++;
                        y1++;
                        x2--;
                        y2--;
                        r1--;
                        r2--;
                        r3--;
                        r4--;
                        if ((x1 >= x2) || (y1 >= y2))
                        {
                            break;
                        }
                        int alpha = palette[0];
                        if ((depth > 1) && (palette.Length > 1))
                        {
                            // Interpolates the palette by ring index. With RaisedSoftPalette and
                            // depth 7, ring 1 sits at position 0.5 and gets round(184 * 0.5 + 216
                            // * 0.5) = 200.
                            double position = (double)i * (double)(palette.Length - 1) / (depth - 1);
                            int index = (int)position;
                            if (index >= palette.Length - 1)
                            {
                                alpha = palette[palette.Length - 1];
                            }
                            else
                            {
                                alpha = (int)Math.Round(palette[index] * (1 + index - position) + palette[index + 1] * (position - index));
                            }
                        }
                        // The level becomes the top byte, making each ring a translucent white or
                        // black.
                        alpha = alpha << 24;
                        DrawRoundedRect(x1, y1, x2, y2, r1, r2, r3, r4, bottomShade | alpha, leftShade | alpha, topShade | alpha, rightShade | alpha, -16777216);
                    }
                }
            }
        }

        /// <summary>
        /// Draws a frame: the area between a square outer rectangle and an inner rectangle inset by
        /// edgeWidth - 1, whose corners use r1-r4 less that inset, filled with fillColor. If the
        /// inner rectangle collapses the whole box is filled. edgeColor then outlines the outer
        /// rectangle with the r1-r4 corners. A width of 0 or less draws nothing.
        /// </summary>
        internal void DrawCornerBox(int x1, int y1, int x2, int y2, int r1, int r2, int r3, int r4, int edgeWidth, int fillColor, int edgeColor, int innerColor)
        {
            fillColor = getARGBColor(fillColor);
            edgeColor = getARGBColor(edgeColor);
            innerColor = getARGBColor(innerColor);
            if (edgeWidth <= 0)
            {
                return;
            }
            edgeWidth--;
            int innerX1 = x1 + edgeWidth;
            int innerY1 = y1 + edgeWidth;
            int innerX2 = x2 - edgeWidth;
            int innerY2 = y2 - edgeWidth;
            if (fillColor != -16777216)
            {
                // With an edge colour the outer boundary gets no outline in this pass, since the
                // outline pass below draws it; the inner boundary takes innerColor or, without
                // one, the fill colour.
                int outerEdge = (edgeColor == -16777216) ? fillColor : -16777216;
                int innerEdge = (innerColor == -16777216) ? fillColor : innerColor;
                if ((innerX1 >= innerX2) || (innerY1 >= innerY2))
                {
                    FillRoundedRect(x1, y1, x2, y2, 0, 0, 0, 0, outerEdge, fillColor);
                }
                else
                {
                    PathBuilder path = new PathBuilder(this);
                    AddRoundedRectPath(path, x1, y1, x2, y2, 0, 0, 0, 0, outerEdge);
                    AddRoundedRectPath(path, innerX1, innerY1, innerX2, innerY2, r1 - edgeWidth, r2 - edgeWidth, r3 - edgeWidth, r4 - edgeWidth, innerEdge);
                    path.Fill(fillColor, true, false);
                }
            }
            if (edgeColor != -16777216)
            {
                FillRoundedRect(x1, y1, x2, y2, r1, r2, r3, r4, edgeColor, -16777216);
            }
        }

        /// <summary>
        /// Appends a closed rounded rectangle: up the left side from the bottom, then through the
        /// top-left, top-right, bottom-right and bottom-left corners in turn. Negative radii become
        /// 0 and zero-radius corners get no arc.
        /// </summary>
        private void AddRoundedRectPath(PathBuilder path, int x1, int y1, int x2, int y2, int r1, int r2, int r3, int r4, int color)
        {
            r1 = Math.Max(0, r1);
            r2 = Math.Max(0, r2);
            r3 = Math.Max(0, r3);
            r4 = Math.Max(0, r4);
            path.AddLine(x1, y2 - r4, x1, y1 + r1, color, true);
            if (r1 > 0)
            {
                path.AddArc(x1 + r1, y1 + r1, r1, r1, x1, y1 + r1, x1 + r1, y1, color);
            }
            path.AddLine(x1 + r1, y1, x2 - r2, y1, color, true);
            if (r2 > 0)
            {
                path.AddArc(x2 - r2, y1 + r2, r2, r2, x2 - r2, y1, x2, y1 + r2, color);
            }
            path.AddLine(x2, y1 + r2, x2, y2 - r3, color, true);
            if (r3 > 0)
            {
                path.AddArc(x2 - r3, y2 - r3, r3, r3, x2, y2 - r3, x2 - r3, y2, color);
            }
            path.AddLine(x2 - r3, y2, x1 + r4, y2, color, true);
            if (r4 > 0)
            {
                path.AddArc(x1 + r4, y2 - r4, r4, r4, x1 + r4, y2, x1, y2 - r4, color);
            }
        }

        /// <summary>
        /// Fills a box with a lighting-style gradient. Directions other than 4 and 8 become 4 for
        /// boxes at least as wide as tall and 8 otherwise; 4 runs from y1 to y2 and 8 from x1 to
        /// x2. The lighting table is requested for half the box extent along that run plus one.
        /// </summary>
        private void FillLightingRect(int x1, int y1, int x2, int y2, int r1, int r2, int r3, int r4, int edgeColor, int fillColor, int raisedEffect)
        {
            if ((edgeColor == -16777216) && (fillColor == -16777216))
            {
                return;
            }
            if (fillColor != -16777216)
            {
                int direction = Chart.LightingDirection(raisedEffect);
                switch (direction)
                {
                    case 4:
                    case 8:
                        break;
                    default:
                        direction = (x2 - x1 >= y2 - y1) ? 4 : 8;
                        break;
                }
                if (direction == 4)
                {
                    int[] lighting = Chart.LightingGradient(raisedEffect, (y2 - y1) / 2 + 1, 0);
                    fillColor = linearLightingColor(lighting, fillColor, 0, y1, 0, y2);
                }
                else
                {
                    int[] lighting = Chart.LightingGradient(raisedEffect, (x2 - x1) / 2 + 1, 0);
                    fillColor = linearLightingColor(lighting, fillColor, x1, 0, x2, 0);
                }
            }
            FillRoundedRect(x1, y1, x2, y2, r1, r2, r3, r4, edgeColor, fillColor);
        }

        /// <summary>
        /// Draws a glare strip along one side of a box (8 top, 2 bottom, 4 left, 6 right): it
        /// starts margin pixels from the side, is thickness pixels deep, and its ends are set back
        /// by ComputeGlareInset to fit the corner radii. It is filled with a white gradient whose
        /// transparency grows from alpha to max(128, alpha + 64) moving away from the side.
        /// </summary>
        private void DrawGlareEffect(int x1, int y1, int x2, int y2, int radiusA, int radiusB, bool hasEdge, int alpha, int percent, int side)
        {
            int length = y2 - y1;
            int span = x2 - x1;
            if ((side == 4) || (side == 6))
            {
                int temp = length;
                length = span;
                span = temp;
            }
            int minSize = Math.Min(length, span);
            // Margin from the side: about a tenth of the smaller dimension when that is 40 or
            // less, otherwise a twentieth plus 2, kept between 1 (2 without an edge) and the
            // smaller end radius / 5 + 2. For a 100 by 60 box with square corners and no edge, 60
            // / 20 + 2 = 5 is capped to 2.
            int margin = ArrayUtil.Clamp(hasEdge ? 1 : 2, (minSize <= 40) ? (minSize + 5) / 10 : (minSize / 20 + 2),
              Math.Min(radiusA, radiusB) / 5 + 2);
            // For that box with percent 35 the strip is 60 * 35 / 100 - 2 = 19 pixels deep; it is
            // never under 2.
            int thickness = Math.Max(2, length * percent / 100 - margin);
            int outerA;
            int innerA;
            int outerB;
            int innerB;
            int insetA = ComputeGlareInset(margin, thickness, span, radiusA, out outerA, out innerA);
            int insetB = ComputeGlareInset(margin, thickness, span, radiusB, out outerB, out innerB);
            // Skips the glare when the side is too short for both end insets.
            if (span < insetA + insetB)
            {
                return;
            }
            // Two stops: position 0 at the given transparency and position 256 at least 128, both
            // white.
            int[] stops = new int[] { 0, (alpha << 24) | 0xffffff, 256, (Math.Max(128, alpha + 64) << 24) | 0xffffff };
            switch (side)
            {
                case 4:
                    {
                        int glare = gradientColor(stops, 270.0, thickness / 255.0, x1 + margin, 0);
                        FillRoundedRect(x1 + margin, y1 + insetB, x1 + margin + thickness, y2 - insetA, outerB, innerB, innerA, outerA, glare, glare);
                        return;
                    }
                case 2:
                    {
                        int glare = gradientColor(stops, 180.0, thickness / 255.0, 0, y2 - margin);
                        FillRoundedRect(x1 + insetB, y2 - margin - thickness, x2 - insetA, y2 - margin, innerB, innerA, outerA, outerB, glare, glare);
                        return;
                    }
                case 6:
                    {
                        int glare = gradientColor(stops, 90.0, thickness / 255.0, x2 - margin, 0);
                        FillRoundedRect(x2 - margin - thickness, y1 + insetA, x2 - margin, y2 - insetB, innerA, outerA, outerB, innerB, glare, glare);
                        return;
                    }
                default:
                    {
                        int glare = gradientColor(stops, 0.0, thickness / 255.0, 0, y1 + margin);
                        FillRoundedRect(x1 + insetA, y1 + margin, x2 - insetB, y1 + margin + thickness, outerA, outerB, innerA, innerB, glare, glare);
                        return;
                    }
            }
        }

        /// <summary>
        /// Returns how far the strip's end sits from the box corner, with the strip's outer and
        /// inner corner radii at that end. The outer radius follows the box radius less the margin,
        /// capped by the strip size; the inner one is about half of it. For margin 2, thickness 19,
        /// span 100 and radius 10: inset 3, outer 8, inner 4.
        /// </summary>
        private int ComputeGlareInset(int margin, int thickness, int span, int radius, out int outerRadius, out int innerRadius)
        {
            int inset = margin + ((radius > 3) ? 1 : 0);
            int maxRadius = Math.Max(0, Math.Min((span - inset * 2) / 2, thickness));
            int minRadius = Math.Min(3, radius);
            int outer = Math.Min(maxRadius, Math.Max(minRadius, radius - margin));
            int inner = Math.Min(Math.Max(0, thickness - outer), Math.Max(minRadius, outer / 2));
            int allowance = inset - margin + 1;
            // Moves radius from the outer to the inner corner until the inner one reaches 3; once
            // outer drops below 5, or the small allowance is spent, each step also pushes the end
            // one pixel further in.
            while (inner < 3 && outer > 3)
            {
                inner++;
                if ((--outer >= 5))
                {
                    if ((--allowance >= 0))
                    {
                        continue;
                    }
                }
                inset++;
            }
            outerRadius = outer;
            innerRadius = inner;
            return (inset);
        }

        /// <summary>
        /// Same colour on all four edges.
        /// </summary>
        private void FillRoundedRect(int x1, int y1, int x2, int y2, int r1, int r2, int r3, int r4, int edgeColor, int fillColor)
        {
            DrawRoundedRect(x1, y1, x2, y2, r1, r2, r3, r4, edgeColor, edgeColor, edgeColor, edgeColor, fillColor);
        }

        /// <summary>
        /// Negative radii are raised to 0 before recording; the four edge colours go to the
        /// recorder in the order given.
        /// </summary>
        internal void DrawRoundedRect(int x1, int y1, int x2, int y2, int r1, int r2, int r3, int r4, int edgeColor1, int edgeColor2, int edgeColor3, int edgeColor4, int fillColor)
        {
            r1 = Math.Max(r1, 0);
            r2 = Math.Max(r2, 0);
            r3 = Math.Max(r3, 0);
            r4 = Math.Max(r4, 0);
            recorder.RoundedRect2((double)x1, (double)y1, (double)x2, (double)y2, r1, r2, r3, r4, edgeColor1, edgeColor2, edgeColor3, edgeColor4, fillColor);
        }

        /// <summary>
        /// Resolves the colour, raises negative margins to 0 and records them with
        /// SetBgRoundedClip2; all-zero margins record nothing.
        /// </summary>
        internal void FillBorderedRect(int left, int top, int right, int bottom, int color)
        {
            color = getARGBColor(color);
            left = Math.Max(0, left);
            top = Math.Max(0, top);
            right = Math.Max(0, right);
            bottom = Math.Max(0, bottom);
            if ((left == 0) && (top == 0) && (right == 0) && (bottom == 0))
            {
                return;
            }
            recorder.SetBgRoundedClip2(left, top, right, bottom, color);
        }

        /// <summary>
        /// Records a background drop shadow and grows the area to make room. With radius 10,
        /// offsetX 4 and spread 3 the area gains 6 on the left, 14 on the right, 7 on top and 13 at
        /// the bottom, 20 in each direction.
        /// </summary>
        internal void StrokeRectArea(int offsetX, int offsetY, int spread, int radius, int color)
        {
            recorder.SetBgDropShadow2(offsetX, offsetY, spread, radius, color);
            int oldWidth = getWidth();
            int oldHeight = getHeight();
            int leftExtent = Math.Max(0, radius - offsetX);
            int topExtent = Math.Max(0, radius - spread);
            int rightExtent = Math.Max(0, radius + offsetX);
            int bottomExtent = Math.Max(0, radius + spread);
            UpdateSize(oldWidth + leftExtent + rightExtent, oldHeight + topExtent + bottomExtent);
        }

        /// <summary>
        /// Each element must be an int[] whose first two entries are x and y; null or empty input
        /// draws nothing.
        /// </summary>
        public virtual void polygon(object[] points, int edgeColor, int fillColor)
        {
            if (points == null)
            {
                return;
            }
            int count = points.Length;
            if (count == 0)
            {
                return;
            }
            int[] xs = new int[count];
            int[] ys = new int[count];
            for (int i = 0; i < count; ++i)
            {
                int[] point = (int[])points[i];
                xs[i] = point[0];
                ys[i] = point[1];
            }
            polygon(xs, ys, edgeColor, fillColor);
        }

        /// <summary>
        /// Widens both arrays to doubles; differing lengths are handled by the double overload,
        /// which uses the shorter.
        /// </summary>
        public virtual void polygon(int[] x, int[] y, int edgeColor, int fillColor)
        {
            if ((x == null) || (y == null))
            {
                return;
            }

            double[] xs = new double[x.Length];
            for (int i = 0; i < x.Length; ++i)
            {
                xs[i] = x[i];
            }

            double[] ys = new double[y.Length];
            for (int i = 0; i < y.Length; ++i)
            {
                ys[i] = y[i];
            }
            polygon(xs, ys, edgeColor, fillColor);
        }

        /// <summary>
        /// Draws a closed polygon over the first min(x.Length, y.Length) points. Fewer than 3
        /// points, or no edge and no fill colour, draw nothing.
        /// </summary>
        public virtual void polygon(double[] x, double[] y, int edgeColor, int fillColor)
        {
            if ((x == null) || (y == null))
            {
                return;
            }
            edgeColor = getARGBColor(edgeColor);
            fillColor = getARGBColor(fillColor);
            int count = Math.Min(x.Length, y.Length);
            if ((count < 3) || ((edgeColor == -16777216) && (fillColor == -16777216)))
            {
                return;
            }
            PathBuilder path = new PathBuilder(this);
            // The first edge runs from the last point to the first, so the outline closes without
            // the caller repeating a point.
            double lastX = x[count - 1];
            double lastY = y[count - 1];

            for (int i = 0; i < count; ++i)
            {
                path.AddLine(lastX, lastY, x[i], y[i], edgeColor, false);
                lastX = x[i];
                lastY = y[i];
            }
            path.Fill(fillColor, false, false);
        }

        /// <summary>
        /// Reads the list as x, y pairs; an odd trailing value is ignored.
        /// </summary>
        internal void DrawPolyline(System.Collections.Generic.List<double> points, int edgeColor, int fillColor)
        {
            if ((points == null) || (0 >= points.Count))
            {
                return;
            }

            double[] xs = new double[points.Count / 2];
            double[] ys = new double[xs.Length];

            for (int i = 0; i < xs.Length; ++i)
            {
                xs[i] = points[i * 2];
                ys[i] = points[i * 2 + 1];
            }

            polygon(xs, ys, edgeColor, fillColor);
        }

        /// <summary>
        /// Passes scaleY = -1 and angle 0, so the y negation in DrawPolyShape cancels out and
        /// coordinates are used as given: (10, 20) lands at (10, 20).
        /// </summary>
        public virtual void polyShape(int[] xy, int edgeColor, int fillColor)
        {
            DrawPolyShape(xy, 0.0, 0.0, 0.0, 1.0, -1.0, edgeColor, fillColor);
        }

        /// <summary>
        /// Draws several shapes from one coordinate array split by entries at or below -1073741823.
        /// A group of 6 or more values is a polygon of x, y pairs; a group of 3 or 4 is an ellipse
        /// given as centre x, centre y, radius and an optional second radius; shorter groups are
        /// skipped. Points are scaled, y is negated, rotated by angle and moved to (x, y). All
        /// groups go into one path and are filled once.
        /// </summary>
        internal void DrawPolyShape(int[] coords, double x, double y, double angle, double scaleX, double scaleY, int edgeColor, int fillColor)
        {
            edgeColor = getARGBColor(edgeColor);
            fillColor = getARGBColor(fillColor);
            if ((coords == null) || ((edgeColor == -16777216) && (fillColor == -16777216)))
            {
                return;
            }
            double cos = ArrayUtil.CosDeg(angle);
            double sin = ArrayUtil.SinDeg(angle);
            PathBuilder path = new PathBuilder(this);
            int start = 0;
            int end = 0;
            while (start < coords.Length)
            {
                end = start;
                // Finds the end of the group: the next separator or the end of the array.
                for (; end < coords.Length && coords[end] > -1073741823; ++end)
                {
                }

                int count = end - start;
                if (count >= 6)
                {
                    // The polygon starts from its last pair, one value earlier when the group has
                    // an odd count, so the outline closes and the odd value is ignored.
                    double px = coords[end - 2 - count % 2] * scaleX;
                    double py = coords[end - 1 - count % 2] * scaleY;
                    double lastX = ArrayUtil.Quantize(x + cos * px + sin * py, 0.1);
                    double lastY = ArrayUtil.Quantize(y + sin * px - cos * py, 0.1);
                    for (int i = start + 1; i < end; i = i + 2)
                    {
                        px = coords[i - 1] * scaleX;
                        py = coords[i] * scaleY;
                        double nextX = ArrayUtil.Quantize(x + cos * px + sin * py, 0.1);
                        double nextY = ArrayUtil.Quantize(y + sin * px - cos * py, 0.1);
                        path.AddLine(lastX, lastY, nextX, nextY, edgeColor, false);
                        lastX = nextX;
                        lastY = nextY;
                    }
                }
                else if (count >= 3)
                {
                    // Ellipse groups are scaled and moved but not rotated; a missing or
                    // non-positive radius copies the other one.
                    double centerX = x + coords[start] * scaleX;
                    double centerY = y - coords[start + 1] * scaleY;
                    double radiusX = coords[start + 2] * scaleX;
                    double radiusY = (count == 4) ? coords[start + 3] * scaleY : radiusX;
                    if (radiusX <= 0.0)
                    {
                        radiusX = radiusY;
                    }
                    if (radiusY <= 0.0)
                    {
                        radiusY = radiusX;
                    }
                    // Two half arcs between the top and bottom points make the full ellipse.
                    path.AddArc(centerX, centerY, radiusX, radiusY, centerX, centerY - radiusY, centerX, centerY + radiusY, edgeColor);
                    path.AddArc(centerX, centerY, radiusX, radiusY, centerX, centerY + radiusY, centerX, centerY - radiusY, edgeColor);
                }
                // Steps past the separator entry.
                start = end + 1;
            }
            path.Fill(fillColor, false, false);
        }

        /// <summary>
        /// Turns a polyline of x, y pairs into a smooth curve: each window of four consecutive
        /// points gives a cubic piece between its middle two. The first and last input points only
        /// shape the end tangents and are not output. Fewer than four points output nothing.
        /// </summary>
        internal void SmoothCurvePoints(System.Collections.Generic.List<double> output, System.Collections.Generic.List<double> points)
        {
            for (int i = 0; i < points.Count - 7; i = i + 2)
            {
                AddCurveSegment(output, points[i], points[i + 1], points[i + 2], points[i + 3], points[i + 4], points[i + 5], points[i + 6], points[i + 7]);
            }

            // The pieces emit only their start points, so the second-to-last input point is
            // appended to finish the curve unless it is already last.
            if ((points.Count > 7) && (output.Count > 1))
            {
                if ((points[points.Count - 4] != output[output.Count - 2]) || (points[points.Count - 3] != output[output.Count - 1]))
                {
                    output.Add(points[points.Count - 4]);
                    output.Add(points[points.Count - 3]);
                }
            }
        }

        /// <summary>
        /// Sets the tangent at each end of the p1-p2 chord to a blend of the chords on either side,
        /// each weighted by the other's length, then subdivides. A zero-length chord adds nothing
        /// and keeps the divisors positive.
        /// </summary>
        private void AddCurveSegment(System.Collections.Generic.List<double> output, double x0, double y0, double x1, double y1, double x2, double y2, double x3, double y3)
        {
            double dx = x2 - x1;
            double dy = y2 - y1;
            double segmentLength = Math.Sqrt(dx * dx + dy * dy);
            if (segmentLength == 0.0)
            {
                return;
            }
            double prevDx = x1 - x0;
            double prevDy = y1 - y0;
            double nextDx = x3 - x2;
            double nextDy = y3 - y2;
            double prevLength = Math.Sqrt(prevDx * prevDx + prevDy * prevDy);
            double nextLength = Math.Sqrt(nextDx * nextDx + nextDy * nextDy);
            double startTangentX = (prevDx * segmentLength + dx * prevLength) / (prevLength + segmentLength);
            double startTangentY = (prevDy * segmentLength + dy * prevLength) / (prevLength + segmentLength);
            double endTangentX = (nextDx * segmentLength + dx * nextLength) / (segmentLength + nextLength);
            double endTangentY = (nextDy * segmentLength + dy * nextLength) / (segmentLength + nextLength);
            SubdivideCurve(output, x1, y1, startTangentX, startTangentY, x2, y2, endTangentX, endTangentY, 10);
        }

        /// <summary>
        /// Recursively halves a cubic Hermite piece given end points and end tangents, to at most
        /// 10 levels. A piece whose tangents are close enough to the chord is treated as straight
        /// and emits only its start point; the next piece supplies the end.
        /// </summary>
        private void SubdivideCurve(System.Collections.Generic.List<double> output, double x1, double y1, double tx1, double ty1, double x2, double y2, double tx2, double ty2, int depth)
        {
            if (depth <= 0)
            {
                return;
            }
            double dx = x2 - x1;
            double errX1 = dx - tx1;
            double errX2 = dx - tx2;
            double dy = y2 - y1;
            double errY1 = dy - ty1;
            double errY2 = dy - ty2;
            // Straight enough when the larger squared x deviation plus the larger squared y
            // deviation of the tangents from the chord is at most 2.
            if ((depth <= 0) || (Math.Max(errX1 * errX1, errX2 * errX2) + Math.Max(errY1 * errY1, errY2 * errY2) <= 2.0))
            {
                output.Add(x1);
                output.Add(y1);
                return;
            }
            // Hermite midpoint and tangent at t = 0.5: (p1 + p2) / 2 + (m1 - m2) / 8 and 1.5 (p2 -
            // p1) - (m1 + m2) / 4. Tangents are halved for each half because each covers half the
            // parameter range.
            double midX = (tx1 - tx2 + 4.0 * (x2 + x1)) / 8.0;
            double midTx = (-tx1 - tx2 + 6.0 * (x2 - x1)) / 4.0;
            double midY = (ty1 - ty2 + 4.0 * (y2 + y1)) / 8.0;
            double midTy = (-ty1 - ty2 + 6.0 * (y2 - y1)) / 4.0;
            SubdivideCurve(output, x1, y1, tx1 / 2.0, ty1 / 2.0, midX, midY, midTx / 2.0, midTy / 2.0, depth - 1);
            SubdivideCurve(output, midX, midY, midTx / 2.0, midTy / 2.0, x2, y2, tx2 / 2.0, ty2 / 2.0, depth - 1);
        }

        /// <summary>
        /// Records the polygon with ExactPolygon2 after colour resolution, without the path
        /// builder.
        /// </summary>
        internal void DrawPolygonColored(double[] x, double[] y, int color)
        {
            color = getARGBColor(color);
            if (color == -16777216)
            {
                return;
            }
            recorder.ExactPolygon2(x, y, color);
        }

        /// <summary>
        /// Records a Gouraud-shaded triangle with per-vertex values c1-c3 and one resolved colour.
        /// </summary>
        internal void DrawCurveRaw(double x1, double y1, double x2, double y2, double x3, double y3, double c1, double c2, double c3, int color)
        {
            color = getARGBColor(color);
            if (color == -16777216)
            {
                return;
            }
            recorder.GouraudShadedTriangle2(x1, y1, x2, y2, x3, y3, c1, c2, c3, color);
        }

        public virtual void surface(double x1, double y1, double x2, double y2, int depthX, int depthY, int edgeColor, int fillColor)
        {
            DrawSurfaceFace(x1, y1, x2, y2, depthX, depthY, edgeColor, fillColor, false);
        }

        /// <summary>
        /// Fills the parallelogram swept by moving (x1, y1)-(x2, y2) by (depthX, -depthY). Dynamic
        /// colours get a derived slot from BrightenColorDynamic that varies with position, in 4096
        /// fixed-point units; plain colours pass through unchanged. With perspective the slope
        /// follows depthY / depthX, or its inverse for mostly horizontal segments.
        /// </summary>
        internal void DrawSurfaceFace(double x1, double y1, double x2, double y2, int depthX, int depthY, int edgeColor, int fillColor, bool perspective)
        {
            double[] xs = new double[4];
            double[] ys = new double[4];
            xs[0] = x1;
            ys[0] = y1;
            xs[1] = x1 + depthX;
            ys[1] = y1 - depthY;
            xs[2] = x2 + depthX;
            ys[2] = y2 - depthY;
            xs[3] = x2;
            ys[3] = y2;
            edgeColor = getARGBColor(edgeColor);
            fillColor = getARGBColor(fillColor);
            int shadedEdge;
            int shadedFill;
            // A mostly vertical segment is shaded along x, a mostly horizontal one along y.
            if (Math.Abs(y1 - y2) > Math.Abs(x1 - x2))
            {
                int slope = (perspective && (depthX != 0)) ? depthY * 4096 / depthX : 4096;
                shadedEdge = BrightenColorDynamic(edgeColor, 4096.0, 0.0, 0.0, (double)slope, 4096.0, (double)(-(int)(slope * x1)));
                shadedFill = (edgeColor == fillColor) ? shadedEdge : BrightenColorDynamic(fillColor, 4096.0, 0.0, 0.0, (double)slope, 4096.0, (double)(-(int)(slope * x1)));
            }
            else
            {
                int slope = (perspective && (depthY != 0)) ? depthX * 4096 / depthY : 4096;
                shadedEdge = BrightenColorDynamic(edgeColor, 4096.0, (double)slope, (double)(-(int)(slope * y1)), 0.0, 4096.0, 0.0);
                shadedFill = (edgeColor == fillColor) ? shadedEdge : BrightenColorDynamic(fillColor, 4096.0, (double)slope, (double)(-(int)(slope * y1)), 0.0, 4096.0, 0.0);
            }
            polygon(xs, ys, shadedEdge, shadedFill);
            // Derived slots are released newest first: the fill slot was allocated after the edge
            // slot, and freeColor releases only the last one.
            if ((shadedFill != fillColor) && (shadedFill != shadedEdge))
            {
                freeColor(shadedFill);
            }
            if (shadedEdge != edgeColor)
            {
                freeColor(shadedEdge);
            }
        }

        public virtual void sector(int cx, int cy, int rx, int ry, double a1, double a2, int edgeColor, int fillColor)
        {
            DrawSectorPart(cx, cy, rx, ry, 0, 0, a1, a2, edgeColor, fillColor);
        }

        /// <summary>
        /// Draws the side of an elliptical cylinder between a1 and a2: the top arc, a line to the
        /// bottom arc moved by (depthX, depthY), that arc, and a line back, filled as one path.
        /// Angles follow arc's clockwise-from-top convention.
        /// </summary>
        public virtual void cylinder(int cx, int cy, int rx, int ry, double a1, double a2, int depthX, int depthY, int edgeColor, int fillColor)
        {
            edgeColor = getARGBColor(edgeColor);
            fillColor = getARGBColor(fillColor);
            if ((cx + rx < 0) || (cy + ry < 0) || (cx - rx >= width) || (cy - ry >= height) || ((edgeColor == -16777216) && (fillColor == -16777216)))
            {
                return;
            }
            a1 = ArrayUtil.PositiveMod(a1, 360.0);
            a2 = ArrayUtil.PositiveMod(a2, 360.0);
            double rad1 = ArrayUtil.ToRadians(a1);
            double rad2 = ArrayUtil.ToRadians(a2);
            double dx1 = rx * System.Math.Sin(rad1);
            double dy1 = ry * System.Math.Cos(rad1);
            double dx2 = rx * System.Math.Sin(rad2);
            double dy2 = ry * System.Math.Cos(rad2);
            dx1 = Math.Abs(dx1) < 0.01 ? 0 : dx1;
            dy1 = Math.Abs(dy1) < 0.01 ? 0 : dy1;
            dx2 = Math.Abs(dx2) < 0.01 ? 0 : dx2;
            dy2 = Math.Abs(dy2) < 0.01 ? 0 : dy2;
            PathBuilder path = new PathBuilder(this);
            int bottomX = cx + depthX;
            int bottomY = cy + depthY;
            // Tiny offsets were snapped to 0 above, so arc ends and the connecting lines meet
            // exactly.
            path.AddArc(cx, cy, rx, ry, a1, a2, cx + dx1, cy - dy1, cx + dx2, cy - dy2, edgeColor, false);
            path.AddLine(cx + dx2, cy - dy2, bottomX + dx2, bottomY - dy2, edgeColor, true);
            path.AddArc(bottomX, bottomY, rx, ry, a1, a2, bottomX + dx1, bottomY - dy1, bottomX + dx2, bottomY - dy2, edgeColor, true);
            path.AddLine(bottomX + dx1, bottomY - dy1, cx + dx1, cy - dy1, edgeColor, true);
            path.Fill(fillColor, false, false);
        }

        /// <summary>
        /// A pie or ring sector with a 1-pixel edge in one colour.
        /// </summary>
        internal void DrawSectorPart(int cx, int cy, int rx, int ry, int innerRx, int innerRy, double startAngle, double endAngle, int edgeColor, int fillColor)
        {
            DrawArcStyled(cx, cy, rx, ry, innerRx, innerRy, startAngle, endAngle, edgeColor, edgeColor, edgeColor, edgeColor, 1, fillColor);
        }

        /// <summary>
        /// Draws a ring or pie sector with separate colours for its start, end, outer and inner
        /// edges. With edgeWidth 1 or less it is one path; wider edges use the outer edge colour
        /// for a band of that width along all four sides, with fillColor inside.
        /// </summary>
        internal void DrawArcStyled(int cx, int cy, int rx, int ry, int innerRx, int innerRy, double startAngle, double endAngle, int startEdgeColor, int endEdgeColor, int outerEdgeColor, int innerEdgeColor, int edgeWidth, int fillColor)
        {
            startAngle = ArrayUtil.PositiveMod(startAngle, 360.0);
            double normalizedEnd = ArrayUtil.PositiveMod(endAngle, 360.0);
            // Angles that differ but are equal modulo 360, such as 0 and 360, mean a full ring.
            if ((normalizedEnd == startAngle) && (endAngle != startAngle))
            {
                DrawThickEllipse(cx, cy, rx, ry, innerRx, innerRy, outerEdgeColor, innerEdgeColor, edgeWidth, fillColor,
                  false);
                return;
            }
            endAngle = normalizedEnd;
            // A width below 1 gives every edge the fill colour.
            startEdgeColor = (edgeWidth < 1) ? fillColor : getARGBColor(startEdgeColor);
            endEdgeColor = (edgeWidth < 1) ? fillColor : getARGBColor(endEdgeColor);
            outerEdgeColor = (edgeWidth < 1) ? fillColor : getARGBColor(outerEdgeColor);
            innerEdgeColor = (edgeWidth < 1) ? fillColor : getARGBColor(innerEdgeColor);
            fillColor = getARGBColor(fillColor);
            // Swaps radii given inner-first, so rx >= innerRx and ry >= innerRy hold below.
            if (rx < innerRx)
            {
                ArrayUtil.Swap(ref rx, ref innerRx);
            }
            if (ry < innerRy)
            {
                ArrayUtil.Swap(ref ry, ref innerRy);
            }
            if (((cx + rx < 0) || (cy + ry < 0) || (cx - rx >= width) || (cy - ry >= height)) && ((cx + innerRx < 0) || (cy + innerRy < 0) || (cx - innerRx >= width) || (cy - innerRy >= height))
             || ((startEdgeColor == -16777216) && (endEdgeColor == -16777216) && (outerEdgeColor == -16777216) && (innerEdgeColor == -16777216) && (fillColor == -16777216)))
            {
                return;
            }
            // Thin edges: one path with per-edge colours.
            if (edgeWidth <= 1)
            {
                PathBuilder plainPath = new PathBuilder(this);
                AddSectorPath(plainPath, cx, cy, rx, ry, innerRx, innerRy, startAngle, endAngle, startEdgeColor, endEdgeColor, outerEdgeColor, innerEdgeColor);
                plainPath.Fill(fillColor, false, false);
                return;
            }
            int edgeColor = outerEdgeColor;
            // A translucent edge would let the uncovered inside show, so the whole sector is first
            // filled with the fill colour.
            if (!IsOpaqueColor(edgeColor))
            {
                DrawSectorPart(cx, cy, rx, ry, innerRx, innerRy, startAngle, endAngle, fillColor, fillColor);
            }
            PathBuilder path = new PathBuilder(this);
            double startRad = ArrayUtil.ToRadians(startAngle);
            double endRad = ArrayUtil.ToRadians(endAngle);
            double startSin = Math.Sin(startRad);
            double startCos = Math.Cos(startRad);
            double endSin = Math.Sin(endRad);
            double endCos = Math.Cos(endRad);
            double span = ArrayUtil.PositiveMod(endAngle - startAngle, 360.0);
            double midAngle = ChartHelpers.MidAngle(startRad, endRad);
            // Distance from the centre at which the two straight edges, each moved inward by
            // edgeWidth, meet along midAngle.
            double midRadius = (startRad == endRad) ? rx : edgeWidth / Math.Sin(midAngle - startRad);
            // A ring no thicker than two edge widths, or a sector of 180 degrees or less whose
            // offset edges meet near the rim, is drawn entirely in the edge colour.
            if ((rx - innerRx <= edgeWidth * 2) || ((span <= 180.0) && (midRadius + edgeWidth >= rx)))
            {
                AddSectorPath(path, cx, cy, rx, ry, innerRx, innerRy, startAngle, endAngle, edgeColor, edgeColor, edgeColor, edgeColor);
                path.Fill(edgeColor, false, false);
                return;
            }
            // Inner ellipse of the band: rx less edgeWidth and ry less the same proportion,
            // rounded. For rx 100, ry 50 and edgeWidth 10: insideRx 90 and insideRy 50 - (500 +
            // 50) / 100 = 45.
            int insideRy = Math.Max(0, ry - (edgeWidth * ry + rx / 2) / rx);
            int insideRx = rx - edgeWidth;
            double ratio = (double)insideRy / (double)insideRx;
            // Ends of the inner arc, where the inner ellipse meets the straight edges moved inward
            // by edgeWidth: sqrt(R^2 - w^2) along the radius and w across it, with y scaled to the
            // ellipse.
            double distance = Math.Sqrt((double)(insideRx * insideRx - edgeWidth * edgeWidth));
            double startX = distance * startSin + edgeWidth * startCos;
            double startY = (distance * startCos - edgeWidth * startSin) * ratio;
            double endX = distance * endSin - edgeWidth * endCos;
            double endY = (distance * endCos + edgeWidth * endSin) * ratio;
            path.AddArc(cx, cy, insideRx, insideRy, ArrayUtil.AngleDeg(startX, startY), ArrayUtil.AngleDeg(endX, endY), cx + startX,
              cy - startY, cx + endX, cy - endY, edgeColor, false);
            // The inner outline closes at the meeting point of the offset edges when that point
            // lies clear of the hole, or for a pie up to 300 degrees with the point inside the
            // rim; otherwise it follows a hole ellipse grown by edgeWidth.
            if ((innerRx > 0) && (span < 180.0) && (midRadius >= innerRx + edgeWidth)
             || (innerRx == 0) && (span <= 300.0) && (midRadius < rx))
            {
                double tipX = midRadius * Math.Sin(midAngle);
                double tipY = midRadius * ratio * Math.Cos(midAngle);
                path.AddLine(cx + endX, cy - endY, cx + tipX, cy - tipY, edgeColor, true);
                path.AddLine(cx + tipX, cy - tipY, cx + startX, cy - startY, edgeColor, true);
            }
            else
            {
                // Hole grown by edgeWidth, with y grown by the hole's aspect ratio, or the band's
                // when there is no hole.
                int holeRy = innerRy + (int)ArrayUtil.Round(edgeWidth * ((innerRx == 0) ? ratio : ((double)innerRy / (double)innerRx)));
                int holeRx = innerRx + edgeWidth;
                double holeRatio = (double)holeRy / (double)holeRx;
                double holeDistance = Math.Sqrt((double)(holeRx * holeRx - edgeWidth * edgeWidth));
                double holeStartX = holeDistance * startSin + edgeWidth * startCos;
                double holeStartY = (holeDistance * startCos - edgeWidth * startSin) * holeRatio;
                double holeEndX = holeDistance * endSin - edgeWidth * endCos;
                double holeEndY = (holeDistance * endCos + edgeWidth * endSin) * holeRatio;
                path.AddLine(cx + endX, cy - endY, cx + holeEndX, cy - holeEndY, edgeColor, true);
                path.AddArc(cx, cy, holeRx, holeRy, ArrayUtil.AngleDeg(holeStartX, holeStartY), ArrayUtil.AngleDeg(holeEndX, holeEndY), cx + holeStartX,
                  cy - holeStartY, cx + holeEndX, cy - holeEndY, edgeColor, true);
                path.AddLine(cx + holeStartX, cy - holeStartY, cx + startX, cy - startY, edgeColor, true);
            }
            // An opaque edge first fills the inside outline with the fill colour and keeps the
            // path; the outer sector outline is then added and the path filled with the edge
            // colour.
            if (IsOpaqueColor(edgeColor))
                path.Fill(fillColor, false, true);
            AddSectorPath(path, cx, cy, rx, ry, innerRx, innerRy, startAngle, endAngle, edgeColor, edgeColor, edgeColor, edgeColor);
            path.Fill(edgeColor, false, false);
        }

        /// <summary>
        /// Appends a sector outline: outer arc from the start to the end angle, a straight line to
        /// the inner end, the inner arc when an inner radius is set, and a line back out. With no
        /// inner radius both lines meet at the centre, giving a pie slice.
        /// </summary>
        private void AddSectorPath(PathBuilder path, int cx, int cy, int rx, int ry, int innerRx, int innerRy, double startAngle, double endAngle, int startEdgeColor, int endEdgeColor, int outerEdgeColor, int innerEdgeColor)
        {
            double startRad = ArrayUtil.ToRadians(startAngle);
            double endRad = ArrayUtil.ToRadians(endAngle);
            double startSin = Math.Sin(startRad);
            double startCos = Math.Cos(startRad);
            double endSin = Math.Sin(endRad);
            double endCos = Math.Cos(endRad);
            double outerStartX = rx * startSin;
            double outerStartY = ry * startCos;
            double outerEndX = rx * endSin;
            double outerEndY = ry * endCos;
            double innerStartX = innerRx * startSin;
            double innerStartY = innerRy * startCos;
            double innerEndX = innerRx * endSin;
            double innerEndY = innerRy * endCos;
            outerStartX = Math.Abs(outerStartX) < 0.01 ? 0 : outerStartX;
            outerStartY = Math.Abs(outerStartY) < 0.01 ? 0 : outerStartY;
            outerEndX = Math.Abs(outerEndX) < 0.01 ? 0 : outerEndX;
            outerEndY = Math.Abs(outerEndY) < 0.01 ? 0 : outerEndY;
            innerStartX = Math.Abs(innerStartX) < 0.01 ? 0 : innerStartX;
            innerStartY = Math.Abs(innerStartY) < 0.01 ? 0 : innerStartY;
            innerEndX = Math.Abs(innerEndX) < 0.01 ? 0 : innerEndX;
            innerEndY = Math.Abs(innerEndY) < 0.01 ? 0 : innerEndY;
            path.AddArc(cx, cy, rx, ry, startAngle, endAngle, cx + outerStartX, cy - outerStartY, cx + outerEndX, cy - outerEndY,
              outerEdgeColor, false);
            path.AddLine(cx + outerEndX, cy - outerEndY, cx + innerEndX, cy - innerEndY, endEdgeColor, true);
            if ((innerRx != 0) || (innerRy != 0))
            {
                path.AddArc(cx, cy, innerRx, innerRy, startAngle, endAngle, cx + innerStartX, cy - innerStartY, cx + innerEndX, cy - innerEndY, innerEdgeColor,
                  true);
            }
            path.AddLine(cx + innerStartX, cy - innerStartY, cx + outerStartX, cy - outerStartY, startEdgeColor, true);
        }

        /// <summary>
        /// Draws the part of a circle cut off by the chord between a1 and a2, with an edge. The
        /// width is negated on entry, so a positive edgeWidth puts the edge inside radius r and a
        /// negative one grows outward from it. A full turn draws a whole circle.
        /// </summary>
        public virtual void circleSegment(int cx, int cy, int r, double a1, double a2, int fillColor, int edgeColor, int edgeWidth)
        {
            edgeWidth = -edgeWidth;
            edgeColor = getARGBColor(edgeColor);
            fillColor = getARGBColor(fillColor);
            if (((edgeColor == -16777216) || (edgeWidth == 0)) && (fillColor == -16777216) || (r < 0))
            {
                return;
            }
            // No edge colour means no edge width.
            if (edgeColor == -16777216)
            {
                edgeWidth = 0;
            }
            // Radius including an outward edge; used for culling and for the full-circle case.
            int outerRadius = r + Math.Max(0, edgeWidth);
            if ((outerRadius <= 0) || (cx + outerRadius < 0) || (cy + outerRadius < 0) || (cx - outerRadius >= width) || (cy - outerRadius >= height))
            {
                return;
            }
            double sweep = a2 - a1;
            a1 = ArrayUtil.PositiveMod(a1, 360.0);
            a2 = ArrayUtil.PositiveMod(a2, 360.0);
            // A full circle when the angles differ but coincide after reduction, or when the span
            // exceeds 359.99 degrees.
            if ((a1 == a2) && (0.0 != sweep) || (ArrayUtil.PositiveMod(a2 - a1, 360.0) > 359.99))
            {
                if (edgeWidth == 0)
                {
                    circle(cx, cy, outerRadius, outerRadius, fillColor, fillColor);
                    return;
                }
                // An outward edge is one pixel short of the grown radius, and the thick ellipse
                // then draws the edge on its inside.
                if (edgeWidth > 0)
                    --outerRadius;
                DrawThickEllipse(cx, cy, outerRadius, outerRadius, 0, 0, edgeColor, edgeColor, Math.Abs(edgeWidth), fillColor, false, true);
                return;
            }
            // The plain segment is drawn first for edges of 1 pixel or outward edges, and under a
            // translucent edge; edges wider than 1 get no outline here.
            if ((edgeWidth >= -1) || (!IsOpaqueColor(edgeColor)))
            {
                int outlineColor = (edgeWidth == 0) ? fillColor : ((Math.Abs(edgeWidth) > 1) ? -16777216 : edgeColor);
                DrawCircleSegmentPart(cx, cy, r, a1, a2, 0, 0.0, 0.0, fillColor, outlineColor);
            }
            if (Math.Abs(edgeWidth) > 1)
            {
                // Moves the width one pixel toward zero, then finds an inner segment offset by
                // that many pixels.
                edgeWidth = edgeWidth - ArrayUtil.Sign((double)edgeWidth);
                int innerRadius = r + edgeWidth;
                if (innerRadius <= 0)
                {
                    DrawCircleSegmentPart(cx, cy, r, a1, a2, 0, 0.0, 0.0, edgeColor, edgeColor);
                    return;
                }
                // Inner chord ends: r cos(span / 2) is the chord's distance from the centre, moved
                // by the width and divided by the inner radius. For r 100, span 180 and an input
                // width of 11 (internally -10): innerRadius 90, ratio 10 / 90 = 0.111, half angle
                // about 83.6, so the inner arc runs from a1 + 6.4 to a2 - 6.4 degrees.
                double span = (a2 - a1 + 360.0) % 360.0;
                double ratio = (r * ArrayUtil.CosDeg(span / 2.0) - edgeWidth) / innerRadius;
                // When the moved chord misses the inner circle, an inward edge fills the whole
                // segment; an outward one clamps the ratio just inside 1.
                if (Math.Abs(ratio) >= 1.0)
                {
                    if (edgeWidth < 0)
                    {
                        DrawCircleSegmentPart(cx, cy, r, a1, a2, 0, 0.0, 0.0, edgeColor, edgeColor);
                        return;
                    }
                    ratio = ArrayUtil.Sign(ratio) * 0.999999;
                }
                double halfAngle = ArrayUtil.ToDegrees(Math.Acos(ratio));
                double innerStart = a1 + span / 2.0 - halfAngle;
                double innerEnd = a2 - span / 2.0 + halfAngle;
                innerStart = ArrayUtil.PositiveMod(innerStart, 360.0);
                innerEnd = ArrayUtil.PositiveMod(innerEnd, 360.0);
                // An opaque inward edge fills the inner segment with the fill colour before the
                // band is drawn around it.
                if (edgeWidth < 0 && IsOpaqueColor(edgeColor))
                {
                    DrawCircleSegmentPart(cx, cy, innerRadius, innerStart, innerEnd, 0, 0.0, 0.0, fillColor, -16777216);
                }
                DrawCircleSegmentPart(cx, cy, r, a1, a2, innerRadius, innerStart, innerEnd, edgeColor, edgeColor);
            }
        }

        /// <summary>
        /// Adds the outer segment and, for a positive innerRadius, the inner one to one path and
        /// fills them together.
        /// </summary>
        private void DrawCircleSegmentPart(int cx, int cy, int r, double a1, double a2, int innerRadius, double innerStart, double innerEnd, int fillColor, int edgeColor)
        {
            PathBuilder path = new PathBuilder(this);
            AddCirclePie(path, cx, cy, r, a1, a2, edgeColor);
            AddCirclePie(path, cx, cy, innerRadius, innerStart, innerEnd, edgeColor);
            path.Fill(fillColor, false, false);
        }

        /// <summary>
        /// Appends one circle segment: the arc from a1 to a2 then the chord straight back, not a
        /// slice through the centre. A radius of 0 or less adds nothing.
        /// </summary>
        private void AddCirclePie(PathBuilder path, int cx, int cy, int r, double a1, double a2, int color)
        {
            if (r > 0)
            {
                double sin1 = ArrayUtil.SinDeg(a1);
                double cos1 = ArrayUtil.CosDeg(a1);
                double sin2 = ArrayUtil.SinDeg(a2);
                double cos2 = ArrayUtil.CosDeg(a2);
                double dx1 = r * sin1;
                double dy1 = r * cos1;
                double dx2 = r * sin2;
                double dy2 = r * cos2;
                dx1 = Math.Abs(dx1) < 0.01 ? 0 : dx1;
                dy1 = Math.Abs(dy1) < 0.01 ? 0 : dy1;
                dx2 = Math.Abs(dx2) < 0.01 ? 0 : dx2;
                dy2 = Math.Abs(dy2) < 0.01 ? 0 : dy2;
                // Nearly equal chord ends are made exactly level so a horizontal chord stays
                // horizontal.
                if (Math.Abs(dy1 - dy2) < 0.001)
                {
                    dy2 = dy1;
                }
                path.AddArc(cx, cy, r, r, a1, a2, cx + dx1, cy - dy1, cx + dx2, cy - dy2, color, false);
                path.AddLine(cx + dx2, cy - dy2, cx + dx1, cy - dy1, color, true);
            }
        }

        /// <summary>
        /// An ellipse with a 1-pixel edge and no hole.
        /// </summary>
        public virtual void circle(int cx, int cy, int rx, int ry, int edgeColor, int fillColor)
        {
            DrawRingPlain(cx, cy, rx, ry, 0, 0, edgeColor, fillColor);
        }

        /// <summary>
        /// A ring with a 1-pixel edge, or a plain ellipse when both inner radii are 0.
        /// </summary>
        internal void DrawRingPlain(int cx, int cy, int rx, int ry, int innerRx, int innerRy, int edgeColor, int fillColor)
        {
            DrawThickEllipse(cx, cy, rx, ry, innerRx, innerRy, edgeColor, edgeColor, 1, fillColor, false, false);
        }

        internal void DrawThickEllipse(int cx, int cy, int rx, int ry, int innerRx, int innerRy, int outerEdgeColor, int innerEdgeColor, int edgeWidth, int fillColor, bool evenOdd)
        {
            DrawThickEllipse(cx, cy, rx, ry, innerRx, innerRy, outerEdgeColor, innerEdgeColor, edgeWidth, fillColor, evenOdd, false);
        }

        /// <summary>
        /// Draws an ellipse or ring with an edge edgeWidth pixels wide on the outer rim and on the
        /// hole rim. A width of 1 or less fills one path; wider edges are drawn as edge-coloured
        /// rings around an inside filled with fillColor. insideEdge takes one pixel off the width.
        /// </summary>
        internal void DrawThickEllipse(int cx, int cy, int rx, int ry, int innerRx, int innerRy, int outerEdgeColor, int innerEdgeColor, int edgeWidth, int fillColor, bool evenOdd, bool insideEdge)
        {
            fillColor = getARGBColor(fillColor);
            outerEdgeColor = (edgeWidth < 1) ? fillColor : getARGBColor(outerEdgeColor);
            innerEdgeColor = (edgeWidth < 1) ? fillColor : getARGBColor(innerEdgeColor);
            if (rx < innerRx)
            {
                ArrayUtil.Swap(ref rx, ref innerRx);
            }
            if (ry < innerRy)
            {
                ArrayUtil.Swap(ref ry, ref innerRy);
            }
            if ((cx + rx < 0) || (cy + ry < 0) || (cx - rx >= width) || (cy - ry >= height))
            {
                return;
            }
            if (edgeWidth <= 1)
            {
                FillEllipseRing(cx, cy, rx, ry, innerRx, innerRy, outerEdgeColor, innerEdgeColor, fillColor, evenOdd);
                return;
            }
            // insideEdge trims the width by one before any sizing.
            if (insideEdge)
            {
                --edgeWidth;
            }
            int edgeColor = outerEdgeColor;
            // Translucent edges need the area filled first; a special-brush edge with insideEdge
            // gets a fill with no outline.
            if (!IsOpaqueColor(edgeColor))
            {
                if (insideEdge && IsSpecialBrush(edgeColor))
                {
                    FillEllipseRing(cx, cy, rx, ry, innerRx, innerRy, -16777216, fillColor, fillColor, false);
                }
                else
                {
                    DrawRingPlain(cx, cy, rx, ry, innerRx, innerRy, fillColor, fillColor);
                }
            }
            bool hasHole = (innerRx > 0) || (innerRy > 0);
            // When the edge covers the whole ring, or the whole ellipse with no hole, everything
            // is edge colour.
            if ((hasHole && (rx - innerRx <= edgeWidth * 2)) || (!hasHole && (rx <= edgeWidth)))
            {
                FillEllipseRing(cx, cy, rx, ry, innerRx, innerRy, edgeColor, edgeColor, edgeColor, false);
                return;
            }
            // Inner boundary of the outer band, shrunk in y by the same proportion as in x.
            int insideRy = Math.Max(0, ry - (edgeWidth * ry + rx / 2) / rx);
            int insideRx = rx - edgeWidth;
            int holeRy = 0;
            int holeRx = 0;
            if (hasHole)
            {
                // Hole boundary grown by edgeWidth, with y grown by the hole's aspect ratio, or by
                // the ellipse's when the hole has no x radius.
                holeRy = innerRy + (int)ArrayUtil.Round(edgeWidth * ((innerRx == 0) ? ((double)insideRy / (double)insideRx) : ((double)innerRy / (double)innerRx)));
                holeRx = innerRx + edgeWidth;
            }
            // Fills between the band's inner boundary and the grown hole with fillColor, with no
            // outline.
            if (IsOpaqueColor(edgeColor))
                FillEllipseRing(cx, cy, insideRx, insideRy, holeRx, holeRy, -16777216, -16777216, fillColor, false);
            FillEllipseRing(cx, cy, rx, ry, insideRx, insideRy, edgeColor, edgeColor, edgeColor, false);
            if ((holeRx > 0) || (holeRy > 0))
                FillEllipseRing(cx, cy, holeRx, holeRy, innerRx, innerRy, edgeColor, edgeColor, edgeColor, false);
        }

        /// <summary>
        /// Builds the ellipse from two half arcs through its top and bottom points, adds the hole
        /// the same way when it has a radius, and fills with the given even-odd flag. All three
        /// colours being no colour draws nothing.
        /// </summary>
        private void FillEllipseRing(int cx, int cy, int rx, int ry, int innerRx, int innerRy, int outerEdgeColor, int innerEdgeColor, int fillColor, bool evenOdd)
        {
            if ((outerEdgeColor == -16777216) && (innerEdgeColor == -16777216) && (fillColor == -16777216))
            {
                return;
            }
            PathBuilder path = new PathBuilder(this);
            path.AddArc(cx, cy, rx, ry, cx, cy - ry, cx, cy + ry, outerEdgeColor);
            path.AddArc(cx, cy, rx, ry, cx, cy + ry, cx, cy - ry, outerEdgeColor);
            if ((innerRx > 0) || (innerRy > 0))
            {
                path.AddArc(cx, cy, innerRx, innerRy, cx, cy - innerRy, cx, cy + innerRy, innerEdgeColor);
                path.AddArc(cx, cy, innerRx, innerRy, cx, cy + innerRy, cx, cy - innerRy, innerEdgeColor);
            }
            path.Fill(fillColor, evenOdd, false);
        }

        /// <summary>
        /// Flood fill works on the rasterised canvas, so pending commands are replayed first; both
        /// colours are resolved.
        /// </summary>
        public virtual void fill(int x, int y, int color, int borderColor)
        {
            GetCanvas().FloodFillBorder(x, y, getARGBColor(color), getARGBColor(borderColor));
        }

        public virtual void fill2(int x, int y, int color, int borderColor)
        {
            fill(x, y, color, borderColor);
        }

        public virtual void fill(int x, int y, int color)
        {
            GetCanvas().FloodFill(x, y, getARGBColor(color));
        }

        /// <summary>
        /// Creates a text object using the area's effective anti-alias mode; font, size, angle and
        /// width bounds pass through to TTFText.Create.
        /// </summary>
        internal TTFText CreateText(string str, string font, int fontIndex, double fontHeight, double
          fontWidth, double angle, bool vertical, int minWidth, int maxWidth, TextBoxModes alignment = TextBoxModes.Left)
        {
            return (TTFText.Create(this, str, font, fontIndex, fontHeight, fontWidth, angle, vertical, GetEffectiveTextAntiAlias(), minWidth,
              maxWidth, alignment));
        }

        /// <summary>
        /// Resolves the colour and skips text that resolves to no colour before building and
        /// drawing it.
        /// </summary>
        public virtual void text(string str, string font, int fontIndex, double fontHeight, double fontWidth, double angle, bool vertical, int x, int y, int color, int alignment)
        {
            color = getARGBColor(color);
            if (color == -16777216)
            {
                return;
            }
            text(str, font, fontIndex, fontHeight, fontWidth, angle, vertical).draw(x, y, color, alignment);
        }

        public virtual void text(string str, string font, int fontIndex, double fontHeight, double fontWidth, double angle, bool vertical, int x, int y, int color)
        {
            text(str, font, fontIndex, fontHeight, fontWidth, angle, vertical, x, y, color, 7);
        }

        public virtual void text2(string str, string font, int fontIndex, double fontHeight, double fontWidth, double angle, bool vertical, int x, int y, int color, int alignment)
        {
            text(str, font, fontIndex, fontHeight, fontWidth, angle, vertical, x, y, color, alignment);
        }

        public virtual void text2(string str, string font, int fontIndex, double fontHeight, double fontWidth, double angle, bool vertical, int x, int y, int color)
        {
            text(str, font, fontIndex, fontHeight, fontWidth, angle, vertical, x, y, color);
        }

        /// <summary>
        /// Uses the same size for height and width, font index 0, no rotation and alignment 7.
        /// </summary>
        public virtual void text(string str, string font, double fontSize, int x, int y, int color)
        {
            text(str, font, 0, fontSize, fontSize, 0.0, false, x, y, color, 7);
        }

        public virtual TTFText text(string str, string font, int fontIndex, double fontHeight, double fontWidth, double angle, bool vertical)
        {
            return (CreateText(str, font, fontIndex, fontHeight, fontWidth, angle, vertical, 0,
              Int32.MaxValue, TextBoxModes.Left));
        }

        public virtual TTFText text4(string str, string font, int fontIndex, double fontHeight, double fontWidth, double angle, bool vertical)
        {
            return (text(str, font, fontIndex, fontHeight, fontWidth, angle, vertical));
        }

        public virtual TTFText text(string str, string font, double fontSize)
        {
            return (text(str, font, 0, fontSize, fontSize, 0.0, false));
        }

        public virtual TTFText text3(string str, string font, double fontSize)
        {
            return (text(str, font, fontSize));
        }

        internal void DrawTextSpans(List<TextRun> runs, int start, int end, int x, int y, int
          color)
        {
            recorder.DrawText(runs, start, end, x, y, color);
        }

        /// <summary>
        /// Records d drawn onto this area at (x, y) adjusted by the alignment grid. A null d or a
        /// transparency of 255 or more draws nothing.
        /// </summary>
        public virtual void merge(DrawArea d, int x, int y, int align, int transparency)
        {
            if ((d == null) || (transparency >= 255))
            {
                return;
            }
            x = x - AlignOffsetX(d.getWidth(), align);
            y = y - AlignOffsetY(d.getHeight(), align);
            recorder.MergeWithScaling2(d.recorder, x, y, d.getWidth(), d.getHeight(), transparency);
        }

        internal void MergeCanvas(DrawArea other, double x, double y, double angle)
        {
            recorder.MergeWithRotation2(other.recorder, x, y, angle);
        }

        /// <summary>
        /// Repeats d across the area from the top-left in steps of d's size, with alignment 7 so
        /// each copy's top-left sits on the step. Copies at the right and bottom edges are merged
        /// even when they only partly fit.
        /// </summary>
        public virtual void tile(DrawArea d, int transparency)
        {
            if ((d == null) || (d.getWidth() < 1) || (d.getHeight() < 1))
            {
                return;
            }
            for (int y = 0; y < height; y = y + d.getHeight())
            {
                for (int x = 0; x < width; x = x + d.getWidth())
                {
                    merge(d, x, y, 7, transparency);
                }
            }
        }

        /// <summary>
        /// Records a block of ARGB pixels rowWidth wide; at least one full row is needed.
        /// </summary>
        internal void DrawPixelRow(int[] pixels, int rowWidth, int x, int y)
        {
            if ((pixels == null) || (rowWidth <= 0) || (pixels.Length / rowWidth <= 0))
            {
                return;
            }
            recorder.MergeBitMap2(pixels, rowWidth, x, y);
        }

        public virtual void setSearchPath(string path)
        {
            searchPath = path;
        }

        /// <summary>
        /// Opens filename through loadResource and loads it. Returns false when nothing was found,
        /// and on errors returns false or rethrows when exceptions are enabled.
        /// </summary>
        private bool LoadImageFile(string filename, int imageType)
        {
            try
            {
                System.IO.Stream stream = loadResource(filename);
                if (stream == null)
                {
                    return false;
                }

                LoadImageStream(stream, imageType);
                stream.Close();
                return true;
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// Reads the whole stream, checks it against the size limits and the requested type, and
        /// records it; the area takes the image's size. imageType -1 accepts whatever
        /// DetectImageType finds, otherwise the detected type must match.
        /// </summary>
        private void LoadImageStream(System.IO.Stream stream, int imageType)
        {
            // Checked before allocating, so an oversized stream fails without being read.
            if (stream.Length > MaxFileSize)
            {
                throw new System.IO.IOException(FileTooLargeMessage);
            }
            byte[] data = new byte[stream.Length];
            ArrayUtil.ReadFully(stream, data, 0, data.Length);
            int detectedType = DetectImageType(data);
            // -1 means detect the type; if detection also fails the load stops below.
            if (imageType == -1)
            {
                imageType = detectedType;
            }
            if (imageType == -1)
            {
                throw new System.IO.IOException(UnknownImageTypeMessage);
            }
            // A file whose signature differs from the requested type is rejected rather than
            // decoded as the wrong format.
            if (imageType != detectedType)
            {
                throw new System.IO.IOException(UnexpectedImageTypeMessage + " (" + ImageMimeType(imageType) + ")");
            }
            // Width sits in the high 32 bits and height in the low 32; 0 means the header could
            // not be read.
            long size = ReadImageSize(data);
            int imageWidth = (int)(size >> 32);
            int imageHeight = (int)size;
            if ((size < 0) || (imageWidth <= 0) || (imageHeight <= 0))
            {
                throw new System.IO.IOException(CorruptImageMessage);
            }
            // Width times height must be between 1 and MaxPixels.
            if (!ArrayUtil.InRange(1, imageWidth * imageHeight, MaxPixels))
            {
                throw new System.IO.IOException(ImageTooLargeMessage);
            }
            recorder.LoadStream2(data, imageType, imageWidth, imageHeight);
            UpdateSize(imageWidth, imageHeight);
        }

        /// <summary>
        /// Identifies the format from the PNG, GIF, BMP or JPEG signature bytes, returning 0, 1, 4
        /// or 2, the codes ImageMimeType maps; -1 for anything else or fewer than 3 bytes.
        /// </summary>
        internal static int DetectImageType(byte[] data)
        {
            if (ArrayUtil.LengthOf(data) < 3)
            {
                return (-1);
            }

            if ((data[0] == 0x89) && (data[1] == 0x50) && (data[2] == 0x4e))
            {
                return (0);
            }
            if ((data[0] == 0x47) && (data[1] == 0x49) && (data[2] == 0x46))
            {
                return (1);
            }
            if ((data[0] == 0x42) && (data[1] == 0x4d))
            {
                return (4);
            }

            if ((data[0] == 0xff) && (data[1] == 0xd8) && (data[2] == 0xff))
            {
                return (2);
            }
            return (-1);
        }

        internal static string ImageMimeType(int imageType)
        {
            switch (imageType)
            {
                case 0:
                    return ("image/png");
                case 1:
                    return ("image/gif");
                case 4:
                    return ("image/bmp");
                case 2:
                    return ("image/jpeg");
                default:
                    return ("image/unknown");
            }
        }

        /// <summary>
        /// Reads width and height from the header and returns width &lt;&lt; 32 | height, or 0 when
        /// the data is short or unrecognised.
        /// </summary>
        internal static long ReadImageSize(byte[] data)
        {
            if (ArrayUtil.LengthOf(data) < 3)
            {
                return (0);
            }

            if ((data[0] == 0x89) && (data[1] == 0x50) && (data[2] == 0x4e))
            {
                if (data.Length < 24)
                {
                    return (0);
                }

                // PNG: the IHDR chunk holds width and height as big-endian 32-bit values at
                // offsets 16 and 20.
                long imageWidth = (data[19] | (data[18] << 8) | (data[17] << 16) | (data[16] << 24));
                long imageHeight = (data[23] | (data[22] << 8) | (data[21] << 16) | (data[20] << 24));
                return ((imageWidth << 32) | imageHeight);
            }
            if ((data[0] == 0x47) && (data[1] == 0x49) && (data[2] == 0x46))
            {
                if (data.Length < 10)
                {
                    return (0);
                }
                // GIF: the logical screen size as little-endian 16-bit values at offsets 6 and 8.
                long imageWidth = (data[6] | (data[7] << 8));
                long imageHeight = (data[8] | (data[9] << 8));
                return ((imageWidth << 32) | imageHeight);
            }
            if ((data[0] == 0x42) && (data[1] == 0x4d))
            {

                if (data.Length < 26)
                {
                    return (0);
                }

                // BMP: width and height as little-endian 32-bit values at offsets 18 and 22 of the
                // header.
                long imageWidth = (data[18] | (data[19] << 8) | (data[20] << 16) | (data[21] << 24));
                long imageHeight = (data[22] | (data[23] << 8) | (data[24] << 16) | (data[25] << 24));
                return ((imageWidth << 32) | imageHeight);
            }

            if ((data[0] == 0xff) && (data[1] == 0xd8) && (data[2] == 0xff))
            {
                // JPEG: walks marker segments from just after the start marker until a
                // start-of-frame marker, whose payload holds height then width, big-endian.
                // Reaching the start-of-scan or end marker first returns 0.
                int pos = 3;
                while (true)
                {
                    int marker = 0;

                    // Skips to the next 0xFF, then past any run of 0xFF fill bytes, so marker ends
                    // up holding the code byte.
                    while ((pos < data.Length) && ((marker = data[pos]) != 0xff))
                    {
                        ++pos;
                    }

                    if (pos >= data.Length)
                    {
                        return (0);
                    }

                    while ((pos < data.Length) && ((marker = data[pos]) == 0xff))
                    {
                        ++pos;
                    }

                    // Start of scan or end of image reached before any frame header.
                    if ((pos >= data.Length) || (marker == 0xda) || (marker == 0xd9))
                    {
                        return (0);
                    }

                    // Start-of-frame codes 0xC0-0xCF except 0xC4, 0xC8 and 0xCC, which are other
                    // segment types in JPEG.
                    if ((marker >= 192) && (marker <= 195)
                     || (marker >= 197) && (marker <= 199)
                     || (marker >= 201) && (marker <= 203)
                     || (marker >= 205) && (marker <= 207))
                    {
                        if (pos + 7 >= data.Length)
                        {
                            return (0);
                        }
                        // pos is the marker code; pos + 1 and pos + 2 hold the segment length, pos
                        // + 3 the sample precision, then height and width.
                        long imageHeight = (data[pos + 5] | (data[pos + 4] << 8));
                        return ((long)(data[pos + 7] | (data[pos + 6] << 8)) << 32) | imageHeight;
                    }

                    if (pos + 2 >= data.Length)
                    {
                        return (0);
                    }
                    // The length counts its own two bytes, so pos + length + 1 is the byte after
                    // the segment: for a segment of length 16 whose marker is at 20 the next
                    // search starts at 37.
                    int segmentLength = (data[pos + 1] << 8) | data[pos + 2];
                    if (segmentLength < 2)
                    {
                        return (0);
                    }
                    pos = pos + segmentLength + 1;
                }
            }
            return (0);
        }

        /// <summary>
        /// Typed loaders: the file-name overloads return false on failure, the stream overloads
        /// throw.
        /// </summary>
        public virtual bool loadGIF(string filename)
        {
            return (LoadImageFile(filename, 1));
        }

        public virtual void loadGIF(System.IO.Stream f)
        {
            LoadImageStream(f, 1);
        }

        public virtual bool loadPNG(string filename)
        {
            return (LoadImageFile(filename, 0));
        }

        public virtual void loadPNG(System.IO.Stream f)
        {
            LoadImageStream(f, 0);
        }

        public virtual bool loadJPG(string filename)
        {
            return (LoadImageFile(filename, 2));
        }

        public virtual void loadJPG(System.IO.Stream f)
        {
            LoadImageStream(f, 2);
        }

        public virtual bool loadBMP(string filename)
        {
            return (LoadImageFile(filename, 4));
        }

        public virtual void loadBMP(System.IO.Stream f)
        {
            LoadImageStream(f, 4);
        }

        public virtual bool loadWMP(string filename)
        {
            return (false);
        }

        public virtual void loadWMP(System.IO.Stream f)
        {
        }

        /// <summary>
        /// Converts a GDI+ bitmap to BMP bytes and records them as a BMP image, sizing the area to
        /// match.
        /// </summary>
        public virtual bool load(System.Drawing.Bitmap img)
        {
            int imageWidth = img.Width;
            int imageHeight = img.Height;
            if (!ArrayUtil.InRange(0, imageWidth * imageHeight, MaxPixels))
            {
                if (exceptionsEnabled)
                {
                    throw new System.IO.IOException(ImageTooLargeMessage);
                }
                return false;
            }
            byte[] data = BitmapToBmpBytes(img);
            recorder.LoadStream2(data, 4, imageWidth, imageHeight);
            UpdateSize(imageWidth, imageHeight);
            return true;
        }

        /// <summary>
        /// Encodes with the BMP encoder at 32-bit colour depth when GDI+ has one, otherwise with
        /// the default BMP save. The stream is pre-sized for 4 bytes per pixel plus header space.
        /// </summary>
        internal static byte[] BitmapToBmpBytes(Bitmap bitmap)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream(bitmap.Width * 4 * bitmap.Height + 108 + 14);
            System.Drawing.Imaging.ImageCodecInfo codec = FindEncoder("image/bmp");
            if (codec == null)
            {
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
            }
            else
            {
                System.Drawing.Imaging.EncoderParameters parameters = new System.Drawing.Imaging.EncoderParameters(1);
                parameters.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.ColorDepth,
                  (byte)32);
                bitmap.Save(stream, codec, parameters);
            }
            return (stream.GetBuffer());
        }

        /// <summary>
        /// Empty names return false; the type is detected from the data.
        /// </summary>
        public virtual bool load(string filename)
        {
            if (ArrayUtil.IsEmpty(filename))
            {
                return false;
            }
            return (LoadImageFile(filename, -1));
        }

        public virtual void load(System.IO.Stream f, int imgType)
        {
            LoadImageStream(f, imgType);
        }

        /// <summary>
        /// Records the inverse of the given matrix. With determinant D = ae - bd the inverse is [e,
        /// -b, fb - ce; -d, a, cd - fa] / D, so a scale by 2 (a = e = 2) is recorded as 0.5. A
        /// singular matrix records nothing.
        /// </summary>
        public virtual void rAffineTransform(double a, double b, double c, double d, double e, double f, int bgColor, int ft, double blur)
        {
            double determinant = (a * e - b * d);
            if (determinant == 0.0)
            {
                return;
            }
            recorder.AffineTransform2(e / determinant, -b / determinant, (f * b - c * e) / determinant, -d / determinant, a / determinant, (c * d - f * a) / determinant,
              getARGBColor(bgColor), ft, blur);
        }

        public virtual void rAffineTransform(double a, double b, double c, double d, double e, double f, int bgColor, int ft)
        {
            rAffineTransform(a, b, c, d, e, f, bgColor, ft, 1.0);
        }

        public virtual void rAffineTransform(double a, double b, double c, double d, double e, double f, int bgColor)
        {
            rAffineTransform(a, b, c, d, e, f, bgColor, 1, 1.0);
        }

        public virtual void rAffineTransform(double a, double b, double c, double d, double e, double f)
        {
            rAffineTransform(a, b, c, d, e, f, 0xffffff, 1, 1.0);
        }

        /// <summary>
        /// Records the matrix as given, with the background colour resolved; a zero determinant
        /// records nothing.
        /// </summary>
        public virtual void affineTransform(double a, double b, double c, double d, double e, double f, int bgColor, int ft, double blur)
        {
            if (0.0 == (a * e - b * d))
                return;
            recorder.AffineTransform2(a, b, c, d, e, f, getARGBColor(bgColor), ft, blur);
        }

        public virtual void affineTransform(double a, double b, double c, double d, double e, double f, int bgColor, int ft)
        {
            affineTransform(a, b, c, d, e, f, bgColor, ft, 1.0);
        }

        public virtual void affineTransform(double a, double b, double c, double d, double e, double f, int bgColor)
        {
            affineTransform(a, b, c, d, e, f, bgColor, 1, 1.0);
        }

        public virtual void affineTransform(double a, double b, double c, double d, double e, double f)
        {
            affineTransform(a, b, c, d, e, f, 0xffffff, 1, 1.0);
        }

        /// <summary>
        /// The sphere, cylinder, triangle and wave transforms are applied to the canvas itself, so
        /// pending commands are replayed first, unlike the recorded affine transforms.
        /// </summary>
        public virtual void sphereTransform(int xDiameter, int yDiameter, int bgColor, int ft, double blur)
        {
            GetCanvas().SphereTransform(xDiameter, yDiameter, getARGBColor(bgColor), ft, blur);
        }

        public virtual void sphereTransform(int xDiameter, int yDiameter, int bgColor, int ft)
        {
            sphereTransform(xDiameter, yDiameter, bgColor, ft, 1.0);
        }

        public virtual void sphereTransform(int xDiameter, int yDiameter, int bgColor)
        {
            sphereTransform(xDiameter, yDiameter, bgColor, 1, 1.0);
        }

        public virtual void sphereTransform(int xDiameter, int yDiameter)
        {
            sphereTransform(xDiameter, yDiameter, 0xffffff, 1, 1.0);
        }

        public virtual void hCylinderTransform(int yDiameter, int bgColor, int ft, double blur)
        {
            GetCanvas().HCylinderTransform(yDiameter, getARGBColor(bgColor), ft, blur);
        }

        public virtual void hCylinderTransform(int yDiameter, int bgColor, int ft)
        {
            hCylinderTransform(yDiameter, bgColor, ft, 1.0);
        }

        public virtual void hCylinderTransform(int yDiameter, int bgColor)
        {
            hCylinderTransform(yDiameter, bgColor, 1, 1.0);
        }

        public virtual void hCylinderTransform(int yDiameter)
        {
            hCylinderTransform(yDiameter, 0xffffff, 1, 1.0);
        }

        public virtual void vCylinderTransform(int xDiameter, int bgColor, int ft, double blur)
        {
            GetCanvas().VCylinderTransform(xDiameter, getARGBColor(bgColor), ft, blur);
        }

        public virtual void vCylinderTransform(int xDiameter, int bgColor, int ft)
        {
            vCylinderTransform(xDiameter, bgColor, ft, 1.0);
        }

        public virtual void vCylinderTransform(int xDiameter, int bgColor)
        {
            vCylinderTransform(xDiameter, bgColor, 1, 1.0);
        }

        public virtual void vCylinderTransform(int xDiameter)
        {
            vCylinderTransform(xDiameter, 0xffffff, 1, 1.0);
        }

        /// <summary>
        /// -1 uses the full area height.
        /// </summary>
        public virtual void vTriangleTransform(int tHeight, int bgColor, int ft, double blur)
        {
            if (tHeight == -1)
            {
                tHeight = height;
            }
            GetCanvas().VTriangleTransform(tHeight, getARGBColor(bgColor), ft, blur);
        }

        public virtual void vTriangleTransform(int tHeight, int bgColor, int ft)
        {
            vTriangleTransform(tHeight, bgColor, ft, 1.0);
        }

        public virtual void vTriangleTransform(int tHeight, int bgColor)
        {
            vTriangleTransform(tHeight, bgColor, 1, 1.0);
        }

        public virtual void vTriangleTransform(int tHeight)
        {
            vTriangleTransform(tHeight, 0xffffff, 1, 1.0);
        }

        public virtual void vTriangleTransform()
        {
            vTriangleTransform(-1, 0xffffff, 1, 1.0);
        }

        /// <summary>
        /// -1 uses the full area width.
        /// </summary>
        public virtual void hTriangleTransform(int tWidth, int bgColor, int ft, double blur)
        {
            if (tWidth == -1)
            {
                tWidth = width;
            }
            GetCanvas().HTriangleTransform(tWidth, getARGBColor(bgColor), ft, blur);
        }

        public virtual void hTriangleTransform(int tWidth, int bgColor, int ft)
        {
            hTriangleTransform(tWidth, bgColor, ft, 1.0);
        }

        public virtual void hTriangleTransform(int tWidth, int bgColor)
        {
            hTriangleTransform(tWidth, bgColor, 1, 1.0);
        }

        public virtual void hTriangleTransform(int tWidth)
        {
            hTriangleTransform(tWidth, 0xffffff, 1, 1.0);
        }

        public virtual void hTriangleTransform()
        {
            hTriangleTransform(-1, 0xffffff, 1, 1.0);
        }

        /// <summary>
        /// Passes [1 + xy, -x; -y, 1] to rAffineTransform. Its determinant is 1 and its inverse,
        /// which is what gets recorded, is [1, xShear; yShear, 1 + xShear * yShear].
        /// </summary>
        public virtual void shearTransform(double xShear, double yShear, int bgColor, int ft, double blur)
        {
            rAffineTransform(1.0 + xShear * yShear, -xShear, 0.0, -yShear, 1.0, 0.0, bgColor, ft, blur);
        }

        public virtual void shearTransform(double xShear, double yShear, int bgColor, int ft)
        {
            shearTransform(xShear, yShear, bgColor, ft, 1.0);
        }

        public virtual void shearTransform(double xShear, double yShear, int bgColor)
        {
            shearTransform(xShear, yShear, bgColor, 1, 1.0);
        }

        public virtual void shearTransform(double xShear, double yShear)
        {
            shearTransform(xShear, yShear, 0xffffff, 1, 1.0);
        }

        public virtual void shearTransform(double xShear)
        {
            shearTransform(xShear, 0.0, 0xffffff, 1, 1.0);
        }

        /// <summary>
        /// Applied on the canvas with the background colour resolved.
        /// </summary>
        public virtual void waveTransform(int period, double amplitude, double direction, double startAngle, bool longitudinal, int bgColor, int ft, double blur)
        {
            GetCanvas().WaveTransform(period, amplitude, direction, startAngle, longitudinal, getARGBColor(bgColor), ft, blur);
        }

        public virtual void waveTransform(int period, double amplitude, double direction, double startAngle, bool longitudinal, int bgColor, int ft)
        {
            waveTransform(period, amplitude, direction, startAngle, longitudinal, bgColor, ft, 1.0);
        }

        public virtual void waveTransform(int period, double amplitude, double direction, double startAngle, bool longitudinal, int bgColor)
        {
            waveTransform(period, amplitude, direction, startAngle, longitudinal, bgColor, 1, 1.0);
        }

        public virtual void waveTransform(int period, double amplitude, double direction, double startAngle, bool longitudinal)
        {
            waveTransform(period, amplitude, direction, startAngle, longitudinal, 0xffffff, 1, 1.0);
        }

        public virtual void waveTransform(int period, double amplitude, double direction, double startAngle)
        {
            waveTransform(period, amplitude, direction, startAngle, false, 0xffffff, 1, 1.0);
        }

        public virtual void waveTransform(int period, double amplitude, double direction)
        {
            waveTransform(period, amplitude, direction, 0.0, false, 0xffffff, 1, 1.0);
        }

        public virtual void waveTransform(int period, double amplitude)
        {
            waveTransform(period, amplitude, 0.0, 0.0, false, 0xffffff, 1, 1.0);
        }

        /// <summary>
        /// Chooses the writer by file extension, case-insensitively: .jpg and .jpeg use quality 80,
        /// .svgz writes compressed SVG, and any other extension writes PNG.
        /// </summary>
        public virtual bool outImage(string filename)
        {
            if (EndsWithIgnoreCase(filename, ".gif"))
            {
                return outGIF(filename);
            }
            if (EndsWithIgnoreCase(filename, ".jpg") || EndsWithIgnoreCase(filename, ".jpeg"))
            {
                return outJPG(filename, 80);
            }
            if (EndsWithIgnoreCase(filename, ".png"))
            {
                return outPNG(filename);
            }
            if (EndsWithIgnoreCase(filename, ".wbmp") || EndsWithIgnoreCase(filename, ".wmp"))
            {
                return outWMP(filename);
            }
            if (EndsWithIgnoreCase(filename, ".bmp"))
            {
                return outBMP(filename);
            }
            if (EndsWithIgnoreCase(filename, ".svg"))
            {
                return outSVG(filename);
            }
            if (EndsWithIgnoreCase(filename, ".svgz"))
            {
                return outSVG(filename, "compress");
            }
            if (EndsWithIgnoreCase(filename, ".agf"))
            {
                return outAGF(filename);
            }
            if (EndsWithIgnoreCase(filename, ".pdf"))
            {
                return outPDF(filename);
            }
            return outPNG(filename);
        }

        /// <summary>
        /// File writers create or overwrite the file and write the matching stream format; on
        /// failure they return false unless exceptions are enabled.
        /// </summary>
        public virtual bool outGIF(string filename)
        {
            try
            {
                System.IO.Stream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create);
                outGIF(stream);
                stream.Close();
                return true;
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return false;
            }
        }

        public virtual bool outPNG(string filename)
        {
            try
            {
                System.IO.Stream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create);
                outPNG(stream);
                stream.Close();
                return true;
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return false;
            }
        }

        public virtual bool outJPG(string filename, int quality)
        {
            try
            {
                System.IO.Stream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create);
                outJPG(stream, quality);
                stream.Close();
                return true;
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return false;
            }
        }

        public virtual bool outJPG(string filename)
        {
            return (outJPG(filename, 80));
        }

        public virtual bool outWMP(string filename)
        {
            try
            {
                System.IO.Stream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create);
                outWMP(stream);
                stream.Close();
                return true;
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return false;
            }
        }

        public virtual bool outBMP(string filename)
        {
            try
            {
                System.IO.Stream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create);
                outBMP(stream);
                stream.Close();
                return true;
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// Applies the options first; outSVG(Stream) clears them after rendering.
        /// </summary>
        public virtual bool outSVG(string filename, string options)
        {
            setOutputOptions(options);
            return (outSVG(filename));
        }

        public virtual bool outSVG(string filename)
        {
            try
            {
                System.IO.Stream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create);
                outSVG(stream);
                stream.Close();
                return true;
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return false;
            }
        }

        public virtual bool outAGF(string filename)
        {
            try
            {
                System.IO.Stream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create);
                outAGF(stream);
                stream.Close();
                return true;
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return false;
            }
        }

        public virtual bool outPDF(string filename)
        {
            try
            {
                System.IO.Stream stream = new System.IO.FileStream(filename, System.IO.FileMode.Create);
                outPDF(stream);
                stream.Close();
                return true;
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return false;
            }
        }

        /// <summary>
        /// Byte-array writers render into a memory stream and return a copy of its contents, or
        /// null on failure unless exceptions are enabled.
        /// </summary>
        public virtual byte[] outGIF()
        {
            try
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream(32 * 1024);
                outGIF(stream);
                stream.Close();
                return (stream.ToArray());
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return null;
            }
        }

        public virtual byte[] outGIF2()
        {
            return (outGIF());
        }

        public virtual byte[] outPNG()
        {
            try
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream(32 * 1024);
                outPNG(stream);
                stream.Close();
                return (stream.ToArray());
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return null;
            }
        }

        public virtual byte[] outPNG2()
        {
            return (outPNG());
        }

        public virtual byte[] outJPG(int quality)
        {
            try
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream(32 * 1024);
                outJPG(stream, quality);
                stream.Close();
                return (stream.ToArray());
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return null;
            }
        }

        public virtual byte[] outJPG()
        {
            return (outJPG(80));
        }

        public virtual byte[] outJPG2(int quality)
        {
            return (outJPG(quality));
        }

        public virtual byte[] outJPG2()
        {
            return (outJPG());
        }

        public virtual byte[] outWMP()
        {
            try
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream(32 * 1024);
                outWMP(stream);
                stream.Close();
                return (stream.ToArray());
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return null;
            }
        }

        public virtual byte[] outWMP2()
        {
            return (outWMP());
        }

        /// <summary>
        /// Pre-sized for 4 bytes per pixel plus room for headers.
        /// </summary>
        public virtual byte[] outBMP()
        {
            try
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream(width * height * 4 + 32 * 1024);
                outBMP(stream);
                stream.Close();
                return (stream.ToArray());
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return null;
            }
        }

        public virtual byte[] outBMP2()
        {
            return (outBMP());
        }

        public virtual byte[] outSVG2(string options)
        {
            setOutputOptions(options);
            return (outSVG2());
        }

        public virtual byte[] outSVG2()
        {
            try
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream(64 * 1024);
                outSVG(stream);
                stream.Close();
                return (stream.ToArray());
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return null;
            }
        }

        public virtual byte[] outAGF()
        {
            try
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream(64 * 1024);
                outAGF(stream);
                stream.Close();
                return (stream.ToArray());
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return null;
            }
        }

        public virtual byte[] outAGF2()
        {
            return (outAGF());
        }

        public virtual byte[] outPDF()
        {
            try
            {
                System.IO.MemoryStream stream = new System.IO.MemoryStream(64 * 1024);
                outPDF(stream);
                stream.Close();
                return (stream.ToArray());
            }
            catch (Exception)
            {
                if (exceptionsEnabled)
                {
                    throw;
                }
                return null;
            }
        }

        public virtual byte[] outPDF2()
        {
            return (outPDF());
        }

        /// <summary>
        /// Returns the canvas as a GDI+ bitmap after the watermark check.
        /// </summary>
        public virtual System.Drawing.Bitmap outImage()
        {
            DrawWatermark();
            return GetCanvas().ToBitmap(true);
        }

        /// <summary>
        /// Affects the file and byte-array helpers and load(Bitmap).
        /// </summary>
        public virtual void setEnableExceptions(bool b)
        {
            exceptionsEnabled = b;
        }

        public virtual void setPaletteMode(int p)
        {
            paletteMode = p;
        }

        public virtual void setDitherMethod(int m)
        {
            ditherMethod = m;
        }

        public virtual void setTransparentColor(int c)
        {
            // -1 is stored as is; other values are resolved to ARGB first.
            transparentColor = (c == -1) ? -1 : getARGBColor(c);
        }

        public virtual void setAntiAliasText(int a)
        {
            textAntiAlias = a;
        }

        /// <summary>
        /// Both settings take effect on the next GetCanvas, which pushes them to the canvas.
        /// </summary>
        public virtual void setAntiAlias(bool shapeAntiAlias, int textAntiAlias)
        {
            this.shapeAntiAlias = shapeAntiAlias;
            this.textAntiAlias = textAntiAlias;
        }

        public virtual void setAntiAlias(bool shapeAntiAlias)
        {
            setAntiAlias(shapeAntiAlias, 2);
        }

        public virtual void setAntiAlias()
        {
            setAntiAlias(true, 2);
        }

        public virtual void setInterlace(bool i)
        {
            interlace = i;
        }

        /// <summary>
        /// Sets palette entries from offset on. The table grows as needed, with new slots set to
        /// -16777216, and each colour is resolved as it is stored, so it can refer to earlier
        /// entries. Setting 5 colours at offset 10 fills entries 10-14 and makes the used size at
        /// least 15.
        /// </summary>
        public virtual void setColorTable(int[] colors, int offset)
        {
            // Only the low 16 bits of the offset are used, and entries must stay below 32768.
            offset = offset & 0xffff;
            if ((colors == null) || (colors.Length == 0) || (offset >= 32768))
            {
                return;
            }
            int count = colors.Length;
            if (count + offset >= 32768)
            {
                count = 32768 - offset;
            }
            if (colorTable.Length < count + offset)
            {
                int[] newTable = new int[count + offset];
                ArrayUtil.Fill(newTable, -16777216);
                System.Array.Copy(colorTable, 0, newTable, 0, colorTableSize);
                colorTable = newTable;
            }
            for (int i = 0; i < count; ++i)
            {
                colorTable[i + offset] = getARGBColor(colors[i]);
            }
            colorTableSize = Math.Max(colorTableSize, count + offset);
        }

        /// <summary>
        /// Single-entry form of setColorTable with the same index limit and growth.
        /// </summary>
        internal void SetPaletteColor(int color, int index)
        {
            if ((index = index & 0xffff) >= 32768)
            {
                return;
            }
            if (colorTable.Length <= index)
            {
                int[] newTable = new int[1 + index];
                ArrayUtil.Fill(newTable, -16777216);
                System.Array.Copy(colorTable, 0, newTable, 0, colorTableSize);
                colorTable = newTable;
            }
            colorTable[index] = getARGBColor(color);
            colorTableSize = Math.Max(colorTableSize, 1 + index);
        }

        /// <summary>
        /// Turns a colour code into a plain ARGB value. Codes whose top 12 bits are 0xFF8 go to
        /// Chart.ResolveColor and are cached. Codes whose top 16 bits are not all ones, dynamic
        /// slots included, return unchanged. With all ones the low 16 bits are a palette index:
        /// 0xFFFF is no colour, values with bit 15 set return just those 16 bits, and others index
        /// colorTable.
        /// </summary>
        public virtual int getARGBColor(int c)
        {
            if ((c & -1048576) == -8388608)
            {
                // Keyed by the code as an unsigned 32-bit value, which cannot collide with
                // adjustBrightness keys since those set bit 60.
                long key = c & 4294967295L;
                int cached = ArrayUtil.GetOrDefault(colorCache, key, -1);
                if (cached != -1)
                {
                    return (cached);
                }

                c = Chart.ResolveColor(this, c);
                colorCache[key] = c;
                return (c);
            }

            // Ordinary ARGB values and dynamic slots pass through unchanged.
            if ((c & -65536) != -65536)
            {
                return (c);
            }
            c = c & 0xffff;

            if (c == 0xffff)
            {
                return -16777216;
            }

            if ((c & 32768) != 0)
            {
                return (c);
            }
            if (c < colorTableSize)
            {
                return colorTable[c];
            }

            // With an empty palette the index itself is returned.
            if (colorTableSize == 0)
            {
                return c;
            }

            // Past the end of a palette of more than 8 entries, indices wrap over entries 8 and
            // up, leaving the first 8 fixed: with 20 entries, index 25 gives (25 - 8) % 12 + 8 =
            // 13. Smaller palettes wrap over all entries.
            if (colorTableSize > 8)
            {
                return colorTable[(c - 8) % (colorTableSize - 8) + 8];
            }

            return colorTable[c % colorTableSize];
        }

        /// <summary>
        /// Resolves a colour at a pixel position on the canvas, which replays pending commands
        /// first.
        /// </summary>
        public virtual int getARGBColor(int c, int x, int y)
        {
            return GetCanvas().ResolveColor(c, x, y);
        }

        public virtual int getARGBColor2(int c, int x, int y)
        {
            return (getARGBColor(c, x, y));
        }

        public virtual int halfColor(int c)
        {
            return (adjustBrightness(c, 0.5));
        }

        /// <summary>
        /// Scales a colour's brightness; 1.0 leaves it unchanged, and brightness is held as level =
        /// brightness * 1024. Plain ARGB colours are blended directly. Dynamic colours and the four
        /// fixed palette codes get a derived dynamic slot recorded with SetBrightnessColor and
        /// cached per colour and level. A dynamic slot at or past dynamicColorCount gives no
        /// colour.
        /// </summary>
        public virtual int adjustBrightness(int c, double brightness)
        {
            int level = (int)ArrayUtil.Round(brightness * 1024.0);
            if (level == 1024)
            {
                return c;
            }
            if (GetFixedColorIndex(c) < 0)
            {
                c = getARGBColor(c);
                if (!IsDynamicColor(c))
                {
                    return (BlendColor(c, level));
                }
                if ((c & 0xffff) >= dynamicColorCount)
                {
                    return -16777216;
                }
            }
            // Bit 60 tags brightness keys, bits 32 and up hold the level and the low 32 the
            // colour; brightness 0.5 gives level 512.
            long key = 1152921504606846976L | ((long)level << 32) | (c & 4294967295L);
            int cached = ArrayUtil.GetOrDefault(colorCache, key, -1);
            if (cached != -1)
            {
                return cached;
            }

            int newColor = dynamicColor();
            recorder.SetBrightnessColor(newColor, c, brightness);
            colorCache[key] = newColor;
            return newColor;
        }

        /// <summary>
        /// Scales a colour by level / 1024 keeping its alpha. Up to 1024 each channel is multiplied
        /// toward black; above it channels move toward white. For level 2048 the factor is 128, so
        /// a channel of 0 becomes 255 - (255 * 128 &gt;&gt; 8) = 128 and 200 becomes 255 - 27 =
        /// 228. No colour stays no colour, and negative levels count as 0.
        /// </summary>
        internal static int BlendColor(int color, int level)
        {
            int alpha = color & -16777216;

            if (alpha == -16777216)
            {
                return -16777216;
            }

            if (level < 0)
            {
                level = 0;
            }

            if (level <= 1024)
            {
                int red = (color >> ShiftRed) & 255;
                int green = (color >> 8) & 255;
                int blue = color & 255;
                return ((red * level) >> 10 << ShiftRed) | ((green * level) >> 10 << 8) |
                  ((blue * level) >> 10) | alpha;
            }

            // Rounded 262144 / level, the inverse brightness on a 256 scale.
            level = (262144 + (level >> 1)) / level;
            // Red and blue are handled together in one int under the 0xFF00FF mask, and green on
            // its own.
            int redBlue = color & 16711935;
            int greenPart = color & 65280;
            return (16711935 - (((16711935 - redBlue) * level) >> 8 & 16711935))
             | ((65280 - (((65280 - greenPart) * level) >> 8)) & 65280) | alpha;
        }

        /// <summary>
        /// Opaque means the resolved colour's top byte is 0.
        /// </summary>
        internal bool IsOpaqueColor(int color)
        {
            return ((getARGBColor(color) & -16777216) == 0);
        }

        /// <summary>
        /// Top byte all ones but not the no-colour value; dynamic slots and palette codes fall in
        /// this range.
        /// </summary>
        internal bool IsSpecialBrush(int color)
        {
            return ((color != -16777216) && ((color & -16777216) == -16777216));
        }

        /// <summary>
        /// Dynamic slots are 0xFFFE0000 plus an index, as made by dynamicColor.
        /// </summary>
        internal bool IsDynamicColor(int color)
        {
            return ((color & -65536) == -131072);
        }

        /// <summary>
        /// Palette codes 4-7 (0xFFFF0004 to 0xFFFF0007) map to 0-3; anything else gives -1.
        /// </summary>
        private int GetFixedColorIndex(int color)
        {
            if ((color & -65536) != -65536)
            {
                return (-1);
            }

            color = (color & 0xffff) - 4;
            if ((color < 0) || (color >= 4))
            {
                return (-1);
            }

            return (color);
        }

        /// <summary>
        /// Index of a dynamic slot that is still allocated, else -1.
        /// </summary>
        private int GetDynamicIndex(int color)
        {
            if (IsDynamicColor(color))
            {
                int index = color & 0xffff;
                if (index < dynamicColorCount)
                {
                    return (index);
                }
            }

            return (-1);
        }

        /// <summary>
        /// Hands out a slot: the one marked by reuseBrush if any, else a new index, and clears the
        /// mark. DynamicLayer forwards here, so a parent and its layers share one numbering.
        /// </summary>
        internal virtual int dynamicColor()
        {
            int index = reusableColor;
            if (index < 0)
            {
                index = dynamicColorCount++;
            }
            reusableColor = -1;
            return (-131072 | index);
        }

        /// <summary>
        /// Releases a slot only when it is the most recent one; earlier slots stay allocated.
        /// </summary>
        internal virtual void freeColor(int c)
        {
            if (IsDynamicColor(c) && ((c & 0xffff) == dynamicColorCount - 1))
            {
                --dynamicColorCount;
            }
        }

        /// <summary>
        /// Marks c's slot to be handed out again by the next dynamicColor call; a non-dynamic or
        /// released slot clears the mark instead. The no-colour value leaves the mark as it is.
        /// </summary>
        internal virtual void reuseBrush(int c)
        {
            if (c == -16777216)
            {
                return;
            }

            int index = GetDynamicIndex(c);
            reusableColor = index;
        }

        /// <summary>
        /// Wraps a colour in a new dynamic dashed-line colour. Pattern 0 returns the colour
        /// unchanged, no colour stays no colour, and fixed palette codes 4-7 are passed on
        /// unresolved.
        /// </summary>
        public virtual int dashLineColor(int color, int dashPattern)
        {
            if (dashPattern == 0)
            {
                return (color);
            }

            if (GetFixedColorIndex(color) < 0)
            {
                color = getARGBColor(color);
            }

            if (color == -16777216)
            {
                return (color);
            }

            int newColor = dynamicColor();
            recorder.SetDashLineColor(newColor, color, dashPattern);
            return (newColor);
        }

        public virtual int dashLineColor(int color)
        {
            return (dashLineColor(color, 1285));
        }

        /// <summary>
        /// Creates a dynamic colour tiled from c, h rows high and c.Length / h columns wide. When h
        /// exceeds the count, the tile becomes one column of every entry: 12 colours with h = 3
        /// give a 4 by 3 tile, with h = 20 a 1 by 12 tile.
        /// </summary>
        public virtual int patternColor(int[] c, int h, int startX, int startY)
        {
            if ((c == null) || (c.Length == 0) || (h <= 0))
            {
                return (-16777216);
            }

            int patternWidth = c.Length / h;
            if (patternWidth <= 0)
            {
                patternWidth = 1;
                h = c.Length;
            }
            int newColor = dynamicColor();
            recorder.SetPatternColor(newColor, c, patternWidth, h, startX, startY);
            return (newColor);
        }

        public virtual int patternColor(int[] c, int h, int startX)
        {
            return (patternColor(c, h, startX, 0));
        }

        public virtual int patternColor(int[] c, int h)
        {
            return (patternColor(c, h, 0, 0));
        }

        /// <summary>
        /// Pattern built by the recorder from an image file.
        /// </summary>
        public virtual int patternColor(string filename, int startX, int startY)
        {
            int newColor = dynamicColor();
            recorder.SetPatternColor2(newColor, filename, startX, startY);
            return newColor;
        }

        public virtual int patternColor(string filename)
        {
            return (patternColor(filename, 0, 0));
        }

        public virtual int patternColor2(string filename, int startX, int startY)
        {
            return (patternColor(filename, startX, startY));
        }

        public virtual int patternColor2(string filename)
        {
            return (patternColor(filename));
        }

        /// <summary>
        /// Linear gradient from (startX, startY) over 255 * scale pixels, ending at start + 255 *
        /// scale * (sin(-angle), cos(-angle)): angle 0 runs straight down and 90 toward smaller x.
        /// Stops are position, colour pairs; fewer than 4 entries give no colour, and a scale of 0
        /// or less means 1.
        /// </summary>
        private int GradientFromAngle(int[] stops, double angle, double scale, int startX, int startY, bool
          periodic)
        {
            if ((stops == null) || (stops.Length < 4))
            {
                return (-16777216);
            }

            if (scale <= 0.0)
            {
                scale = 1.0;
            }

            return LinearLayerColor((double)startX, (double)startY, startX + scale * 255.0 * ArrayUtil.SinDeg(-angle), startY + scale * 255.0 *
              ArrayUtil.CosDeg(-angle), stops, periodic);
        }

        public virtual int gradientColor(int[] c, double angle, double scale, int startX, int startY)
        {
            return (GradientFromAngle(c, angle, scale, startX, startY, true));
        }

        public virtual int gradientColor(int[] c, double angle, double scale)
        {
            return (gradientColor(c, angle, scale, 0, 0));
        }

        public virtual int gradientColor(int[] c, double angle)
        {
            return (gradientColor(c, angle, 1.0, 0, 0));
        }

        public virtual int gradientColor(int[] c)
        {
            return (gradientColor(c, 90.0, 1.0, 0, 0));
        }

        public virtual int gradientColor2(int[] c, double angle, double scale, int startX, int startY)
        {
            return (gradientColor(c, angle, scale, startX, startY));
        }

        public virtual int gradientColor2(int[] c, double angle, double scale)
        {
            return (gradientColor(c, angle, scale));
        }

        public virtual int gradientColor2(int[] c, double angle)
        {
            return (gradientColor(c, angle));
        }

        public virtual int gradientColor2(int[] c)
        {
            return (gradientColor(c));
        }

        /// <summary>
        /// Two-colour, non-periodic form of linearGradientColor.
        /// </summary>
        public virtual int gradientColor(int startX, int startY, int endX, int endY, int startColor, int endColor)
        {
            return (linearGradientColor(startX, startY, endX, endY, startColor, endColor, false));
        }

        /// <summary>
        /// Gradient whose placement the recorder derives from the angle, scale and offset instead
        /// of from fixed points.
        /// </summary>
        private int RotatedGradient(int[] stops, double angle, double scale, double offset)
        {
            if ((stops == null) || (stops.Length < 4))
            {
                return (-16777216);
            }

            if (scale <= 0.0)
            {
                scale = 1.0;
            }

            int newColor = dynamicColor();
            recorder.SetRotatedGradient(newColor, stops, angle, scale, offset);
            return (newColor);
        }

        /// <summary>
        /// Equal start and end colours return that colour without using a dynamic slot; otherwise
        /// stops at 0 and 256 hold the two colours.
        /// </summary>
        public virtual int linearGradientColor(int startX, int startY, int endX, int endY, int startColor, int endColor, bool periodic)
        {
            startColor = getARGBColor(startColor);
            endColor = getARGBColor(endColor);
            if (startColor == endColor)
            {
                return (startColor);
            }

            return (linearGradientColor(startX, startY, endX, endY, new int[] { 0, startColor, 256, endColor }, periodic));
        }

        public virtual int linearGradientColor(int startX, int startY, int endX, int endY, int startColor, int endColor)
        {
            return (linearGradientColor(startX, startY, endX, endY, startColor, endColor, false));
        }

        public virtual int linearGradientColor(int startX, int startY, int endX, int endY, int[] c, bool periodic)
        {
            return LinearLayerColor((double)startX, (double)startY, (double)endX, (double)endY, c, periodic);
        }

        public virtual int linearGradientColor(int startX, int startY, int endX, int endY, int[] c)
        {
            return (linearGradientColor(startX, startY, endX, endY, c, false));
        }

        public virtual int linearGradientColor2(int startX, int startY, int endX, int endY, int[] c, bool periodic)
        {
            return (linearGradientColor(startX, startY, endX, endY, c, periodic));
        }

        public virtual int linearGradientColor2(int startX, int startY, int endX, int endY, int[] c)
        {
            return (linearGradientColor(startX, startY, endX, endY, c));
        }

        /// <summary>
        /// Linear gradients end here; each allocates a dynamic slot, and fewer than 4 stop entries
        /// give no colour.
        /// </summary>
        internal int LinearLayerColor(double startX, double startY, double endX, double endY, int[] stops, bool periodic)
        {
            if ((stops == null) || (stops.Length < 4))
            {
                return (-16777216);
            }
            int newColor = dynamicColor();
            recorder.SetLinearGradient(newColor, startX, startY, endX, endY, stops, periodic);
            return (newColor);
        }

        /// <summary>
        /// Equal colours return the colour itself; otherwise stops at 0 and 256.
        /// </summary>
        public virtual int radialGradientColor(int cx, int cy, int rx, int ry, int startColor, int endColor, bool periodic)
        {
            startColor = getARGBColor(startColor);
            endColor = getARGBColor(endColor);
            if (startColor == endColor)
            {
                return (startColor);
            }

            return (radialGradientColor(cx, cy, rx, ry, new int[] { 0, startColor, 256, endColor }, periodic));
        }

        public virtual int radialGradientColor(int cx, int cy, int rx, int ry, int startColor, int endColor)
        {
            return (radialGradientColor(cx, cy, rx, ry, startColor, endColor, false));
        }

        /// <summary>
        /// A 2-entry array is a single colour. If the first position is not 0, a stop at 0 with the
        /// first colour is added: [64, A, 256, B] becomes [0, A, 64, A, 256, B]. Fewer than 4
        /// entries or rx &lt;= 0 give no colour, and ry &lt;= 0 makes the gradient circular.
        /// </summary>
        public virtual int radialGradientColor(int cx, int cy, int rx, int ry, int[] c, bool periodic)
        {
            if (c != null)
            {
                if (c.Length == 2)
                {
                    return (c[1]);
                }
                if (c.Length > 2 && (c[0] != 0))
                {
                    int[] expanded = new int[c.Length + 2];
                    expanded[0] = 0;
                    expanded[1] = c[1];
                    System.Array.Copy(c, 0, expanded, 2, c.Length);
                    c = expanded;
                }
            }

            if ((c == null) || (c.Length < 4) || (rx <= 0))
            {
                return (-16777216);
            }

            ry = (ry <= 0) ? rx : ry;
            int newColor = dynamicColor();
            recorder.SetRadialGradient(newColor, cx, cy, rx, ry, c, periodic);
            return (newColor);
        }

        public virtual int radialGradientColor(int cx, int cy, int rx, int ry, int[] c)
        {
            return (radialGradientColor(cx, cy, rx, ry, c, false));
        }

        public virtual int radialGradientColor2(int cx, int cy, int rx, int ry, int[] c, bool periodic)
        {
            return (radialGradientColor(cx, cy, rx, ry, c, periodic));
        }

        public virtual int radialGradientColor2(int cx, int cy, int rx, int ry, int[] c)
        {
            return (radialGradientColor(cx, cy, rx, ry, c));
        }

        /// <summary>
        /// Gradient around (cx, cy) from angle a1 to a2 between radii r1 and r2. Two or three
        /// entries, or equal angles, give c[1]. An odd-length array is read as position, colour,
        /// position, ... with each colour held until the next position and becomes hard-edged
        /// stops: [0, A, 180, B, 360] becomes [0, A, 180, A, 180, B, 360, B].
        /// </summary>
        public virtual int angleGradientColor(double cx, double cy, double a1, double a2, double r1, double r2, int[] c)
        {
            int count = ArrayUtil.LengthOf(c);
            if (count < 1)
            {
                return (-16777216);
            }

            if ((count < 4) || (a1 == a2))
            {
                return (c[1]);
            }

            if (count % 2 == 1)
            {
                int[] expanded = new int[count * 2 - 2];
                int pos = 0;
                for (int i = 0; i < count - 2; i = i + 2)
                {
                    expanded[pos++] = c[i];
                    expanded[pos++] = c[i + 1];
                    expanded[pos++] = c[i + 2];
                    expanded[pos++] = c[i + 1];
                }
                c = expanded;
            }

            int newColor = dynamicColor();
            recorder.SetAngleGradient(newColor, cx, cy, a1, a2, r1, r2, c);
            return (newColor);
        }

        /// <summary>
        /// Dynamic colour computed by the recorder from a pattern source at the given scale and
        /// origin.
        /// </summary>
        internal int PatternFromSource(PatternSource source, double scale, int x, int
          y)
        {
            int newColor = dynamicColor();
            recorder.SetZoneColor(newColor, source, scale, x, y);
            return (newColor);
        }

        /// <summary>
        /// Dynamic colour chosen from the pattern source by threshold stops.
        /// </summary>
        internal int PatternFromStops(PatternSource source, double[] stops)
        {
            int newColor = dynamicColor();
            recorder.SetThresholdColor(newColor, source, stops);
            return (newColor);
        }

        /// <summary>
        /// Applies a lighting table of position, brightness pairs to a colour as a gradient. Plain
        /// colours become stops through ApplyLightingToStops; dynamic colours get a lighting colour
        /// made by the recorder. startX of -2147483647 marks the offset form used by the overload
        /// below, with startY carrying offset * 1024; otherwise the gradient starts at (startX,
        /// startY). The angle is negated before use.
        /// </summary>
        internal int ColorWithLighting(int[] lighting, int color, double angle, double scale, int startX, int
          startY)
        {
            color = getARGBColor(color);
            if ((color == -16777216) || (lighting == null) || (lighting.Length < 4))
            {
                return (color);
            }

            if (IsDynamicColor(color))
            {
                if (scale <= 0.0)
                {
                    scale = 1.0;
                }

                if (startX == -2147483647)
                {
                    double offset = startY / 1024.0;
                    int rotatedColor = dynamicColor();
                    recorder.SetLightingGradient(rotatedColor, lighting, color, angle, scale, offset);
                    return (rotatedColor);
                }
                int newColor = dynamicColor();
                recorder.SetLightingColor(newColor, lighting, color, angle, scale, (double)startX, (double)startY, false);
                return (newColor);
            }

            int[] stops = ApplyLightingToStops(lighting, color);

            if (startX == -2147483647)
            {
                return (RotatedGradient(stops, -angle, scale, startY / 1024.0));
            }

            return (GradientFromAngle(stops, -angle, scale, startX, startY, false));
        }

        /// <summary>
        /// Packs the offset as offset * 1024 into startY under the sentinel startX, so 0.25 travels
        /// as 256.
        /// </summary>
        internal int ColorWithLighting(int[] lighting, int color, double angle, double scale, double offset)
        {
            return (ColorWithLighting(lighting, color, angle, scale, -2147483647, (int)(offset * 1024.0)));
        }

        /// <summary>
        /// Lighting applied along the line from (startX, startY) to (endX, endY); plain colours
        /// become an ordinary linear gradient.
        /// </summary>
        public int linearLightingColor(int[] diffuseLighting, int c, int startX, int startY, int endX, int endY)
        {
            c = getARGBColor(c);
            if ((c == -16777216) || (diffuseLighting == null) || (diffuseLighting.Length < 4))
            {
                return (c);
            }

            if (IsDynamicColor(c))
            {
                int newColor = dynamicColor();
                recorder.SetLinearLightingColor(newColor, diffuseLighting, c, (double)startX, (double)startY, (double)endX, (double)endY, false);
                return (newColor);
            }

            return (linearGradientColor(startX, startY, endX, endY, ApplyLightingToStops(diffuseLighting, c)));
        }

        /// <summary>
        /// Radial lighting spreading from (cx, cy) with radii rx and ry; plain colours become an
        /// ordinary radial gradient.
        /// </summary>
        internal int DrawPatchFill(int[] lighting, int color, int cx, int cy, int rx, int ry)
        {
            color = getARGBColor(color);
            if ((color == -16777216) || (lighting == null) || (lighting.Length < 4))
            {
                return (color);
            }

            if (IsDynamicColor(color))
            {
                int newColor = dynamicColor();
                recorder.SetRadialLightingColor(newColor, lighting, color, cx, cy, rx, ry);
                return (newColor);
            }

            return (radialGradientColor(cx, cy, rx, ry, ApplyLightingToStops(lighting, color)));
        }

        /// <summary>
        /// Copies the table and replaces each odd entry, a brightness level, with the colour
        /// blended to it: [0, 1024, 256, 512] with colour C gives [0, C, 256, C at half
        /// brightness].
        /// </summary>
        private int[] ApplyLightingToStops(int[] lighting, int color)
        {
            int[] stops = ArrayUtil.CopyOf(lighting);
            for (int i = 1; i < stops.Length; i = i + 2)
            {
                stops[i] = BlendColor(color, lighting[i]);
            }

            return stops;
        }

        /// <summary>
        /// A texture of 0 or less returns the colour unchanged.
        /// </summary>
        internal int ScaleColor(int color, int texture)
        {
            if (texture <= 0)
            {
                return (color);
            }

            int newColor = dynamicColor();
            recorder.SetBrushedTextureColor(newColor, color, texture);
            return (newColor);
        }

        /// <summary>
        /// Dynamic colour limited to the rectangle (x1, y1)-(x2, y2), built by the recorder from c.
        /// </summary>
        public int rectColor(double x1, double y1, double x2, double y2, int c)
        {
            int newColor = dynamicColor();
            recorder.SetRectColor(newColor, x1, y1, x2, y2, c);
            return newColor;
        }

        /// <summary>
        /// One dynamic slot standing for a list of colours, recorded with SetMultiLayerColor.
        /// </summary>
        internal int AddPaletteColors(int[] colors)
        {
            int newColor = dynamicColor();
            recorder.SetMultiLayerColor(newColor, colors);
            return (newColor);
        }

        /// <summary>
        /// Reduces the rasterised canvas to colorCount colours; blackAndWhite is passed through.
        /// </summary>
        public virtual int reduceColors(int colorCount, bool blackAndWhite)
        {
            return GetCanvas().QuantizeColors(colorCount, blackAndWhite);
        }

        public virtual int reduceColors(int colorCount)
        {
            return (reduceColors(colorCount, false));
        }

        /// <summary>
        /// Registers a shape-based gradient under a new slot; SetShapeParams later records its
        /// extent.
        /// </summary>
        internal int AddShapeColor(ShapeColor shape)
        {
            int newColor = dynamicColor();
            recorder.SetGradientColor(newColor, shape);
            return (newColor);
        }

        internal void SetShapeParams(int color, double x1, double y1, double x2, double y2)
        {
            recorder.ApplyGradientColor(color, x1, y1, x2, y2);
        }

        /// <summary>
        /// Null or empty names leave the matching slot unchanged.
        /// </summary>
        public virtual void setDefaultFonts(string normal, string bold, string italic, string boldItalic)
        {
            if ((normal != null) && (normal.Length != 0))
            {
                fontTable[0] = normal;
            }

            if ((bold != null) && (bold.Length != 0))
            {
                fontTable[1] = bold;
            }

            if ((italic != null) && (italic.Length != 0))
            {
                fontTable[2] = italic;
            }

            if ((boldItalic != null) && (boldItalic.Length != 0))
            {
                fontTable[3] = boldItalic;
            }
        }

        public virtual void setDefaultFonts(string normal, string bold, string italic)
        {
            setDefaultFonts(normal, bold, italic, null);
        }

        public virtual void setDefaultFonts(string normal, string bold)
        {
            setDefaultFonts(normal, bold, null, null);
        }

        public virtual void setDefaultFonts(string normal)
        {
            setDefaultFonts(normal, null, null, null);
        }

        /// <summary>
        /// Indices of 256 and above are ignored; the table grows to index + 10 slots when needed.
        /// </summary>
        public virtual void setFontTable(int index, string font)
        {
            if (index < 256)
            {
                if (fontTable.Length <= index)
                {
                    string[] newTable = new string[index + 10];
                    ArrayUtil.Fill(newTable, (string)null);
                    System.Array.Copy(fontTable, 0, newTable, 0, fontTableSize);
                    fontTable = newTable;
                }

                fontTable[index] = font;
                fontTableSize = Math.Max(fontTableSize, index + 1);
            }
        }

        /// <summary>
        /// Creates a child layer of the given size drawing through this area.
        /// </summary>
        internal DrawArea CreateDynamicLayer(int layerWidth, int layerHeight)
        {
            return new DynamicLayer(this, layerWidth, layerHeight);
        }

        /// <summary>
        /// Opens a recorder layer, closing any open one first, and records the dynamic colour count
        /// and cache size so removeDynamicLayer can discard everything allocated later. The clip
        /// rectangle is reset to the whole area.
        /// </summary>
        public virtual void initDynamicLayer()
        {
            if (layerId >= 0)
            {
                removeDynamicLayer();
            }
            layerId = recorder.BeginLayer();
            layerColorCount = dynamicColorCount;
            layerCacheCount = colorCache != null ? colorCache.Count : 0;
            setClipRect(0, 0, width - 1, height - 1);
        }

        /// <summary>
        /// Closes the open layer: renderedCount is lowered to EndLayer's result so GetCanvas
        /// replays from there, slots allocated since initDynamicLayer are released, and cache
        /// entries that point at released slots are dropped so they are not returned later. Does
        /// nothing without an open layer.
        /// </summary>
        public virtual void removeDynamicLayer()
        {
            if (layerId < 0)
            {
                return;
            }

            renderedCount = Math.Min(renderedCount, recorder.EndLayer(canvas));
            dynamicColorCount = Math.Min(dynamicColorCount, layerColorCount);
            if (colorCache != null && colorCache.Count > layerCacheCount)
            {
                // Keys are gathered first because a Dictionary cannot be modified while it is
                // being enumerated.
                System.Collections.Generic.List<long> staleKeys = new System.Collections.Generic.List<long>();
                foreach (System.Collections.Generic.KeyValuePair<long, int> entry in colorCache)
                {
                    int color = entry.Value;
                    if (IsDynamicColor(color) && ((color & 0xffff) >= dynamicColorCount))
                    {
                        staleKeys.Add(entry.Key);
                    }
                }

                foreach (long key in staleKeys)
                {
                    colorCache.Remove(key);
                }
            }

            layerId = -1;
        }

        /// <summary>
        /// Linear search by name, where null matches null; returns the earliest matching entry.
        /// </summary>
        internal DrawArea FindNamedArea(string name)
        {
            for (int i = 0; (namedAreas != null) && (i < namedAreas.Count); ++i)
            {
                NamedArea entry = namedAreas[i];
                if ((entry.Name == name) || (name != null && entry.Name != null && name.Equals(entry.Name)))
                {
                    return entry.Area;
                }
            }

            return null;
        }

        /// <summary>
        /// Keeps at most ten entries, dropping the oldest; repeated names are not replaced, so
        /// FindNamedArea returns the earliest one still kept.
        /// </summary>
        internal void RegisterNamedArea(string name, DrawArea area)
        {
            if (namedAreas == null)
            {
                namedAreas = new List<NamedArea>();
            }
            if (namedAreas.Count >= 10)
            {
                namedAreas.RemoveAt(0);
            }

            namedAreas.Add(new NamedArea(name, area));
        }

        /// <summary>
        /// Returns null for negative or unregistered keys.
        /// </summary>
        internal virtual DrawLayer getRegisteredShape(int key)
        {
            if ((registeredShapes == null) || (key < 0) || (key >= registeredShapes.Count))
            {
                return null;
            }

            return registeredShapes[key];
        }

        /// <summary>
        /// Returns the shape's index, which is the key for getRegisteredShape.
        /// </summary>
        internal int RegisterLayerShape(DrawLayer shape)
        {
            if (registeredShapes == null)
            {
                registeredShapes = new List<DrawLayer>();
            }

            registeredShapes.Add(shape);
            return registeredShapes.Count - 1;
        }

        /// <summary>
        /// "@/logo.png" gives "logo.png"; names without the @/ prefix give null.
        /// </summary>
        internal static string GetResourceKey(string path)
        {
            if ((path == null) || (!path.StartsWith("@/"))) return null;
            return path.Substring(2);
        }

        public virtual void setResource(string id, DrawArea d)
        {
            StoreResource(id, d);
        }

        public virtual void setResource(string id, byte[] b)
        {
            StoreResource(id, b);
        }

        /// <summary>
        /// A null value removes the id; null or empty ids are ignored.
        /// </summary>
        private void StoreResource(string id, object value)
        {
            if (resources == null)
            {
                resources = new Dictionary<string, object>();
            }
            if (!string.IsNullOrEmpty(id))
            {
                if (value == null)
                {
                    resources.Remove(id);
                    return;
                }
                resources[id] = value;
            }
        }

        /// <summary>
        /// Local resources take precedence over Chart.GetResource; DynamicLayer forwards to its
        /// parent.
        /// </summary>
        internal virtual object getResource(string id, bool nativeResource)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }

            object value = resources == null ? null : ArrayUtil.GetOrDefault(resources, id, (object)null);

            if (value != null)
            {
                return value;
            }
            return Chart.GetResource(id, nativeResource);
        }

        internal virtual void mergeParent(double x, double y, double angle)
        {
        }

        /// <summary>
        /// When the license check fails, and the recorder is not capturing, stamps a yellow band
        /// over the bottom 9 rows with black text centred on the bottom edge, choosing longer text
        /// for wider areas; areas under 60 pixels wide get the band only. Returns true when nothing
        /// was stamped.
        /// </summary>
        private bool DrawWatermark()
        {
            if (recorder.IsCapturing() || IsLicensed()) return true;
            rect(0, height - 9, width - 1, height - 1, 0xffff00, 0xffff00);
            if (width >= 234) text("ChartDirector (unregistered) from www.belbetro.com", null, 0,
              6.5, 6.5, 0, false, width / 2, height - 1, 0, 2);
            else if (width >= 120) text("ChartDirector (unregistered)", null, 0, 6.5, 6.5, 0, false, width / 2, height - 1, 0, 2);
            else if (width >= 60) text("ChartDirector", null, 0, 6.5, 6.5, 0, false, width / 2, height - 1, 0, 2);
            return false;
        }

        /// <summary>
        /// Indices outside the used table fall back to slot 0.
        /// </summary>
        private string GetFontName(int index)
        {
            if ((index < 0) || (index >= fontTableSize)) return fontTable[0];
            return fontTable[index];
        }

        /// <summary>
        /// Maps a font alias to a name. Names containing '.' are returned as is; an empty name or
        /// "normal" gives slot 0, and "bold", "italic" and "boldItalic" give slots 1-3. A
        /// non-negative index from ChartHelpers.ParseSuffixNumber(font, "font") selects that slot;
        /// anything else is returned unchanged.
        /// </summary>
        internal string ResolveFontAlias(string font)
        {
            if ((font == null) || (font.Length == 0)) return GetFontName(0);
            if (font.IndexOf('.') != -1) return font;
            if (font.Equals("normal")) return GetFontName(0);
            if (font.Equals("bold")) font = GetFontName(1);
            if (font.Equals("italic")) font = GetFontName(2);
            if (font.Equals("boldItalic")) font = GetFontName(3);
            int index = ChartHelpers.ParseSuffixNumber(font, "font");
            if (index >= 0)
            {
                return GetFontName(index);
            }

            return font;
        }

        /// <summary>
        /// Widths below 1 draw nothing.
        /// </summary>
        internal void DrawLayeredLine(bool closed, LineObj line1, LineObj line2, int x1, int y1, int
          x2, int y2, int color1, int color2, int lineWidth, int flags)
        {
            if (lineWidth < 1) return;
            recorder.DrawBandedLine(closed, line1, line2, x1, y1, x2, y2, color1, color2, lineWidth, flags);
        }

        /// <summary>
        /// Only dynamic colours are transformed, into a new slot; plain colours are returned as is
        /// and released slots become no colour. BrightenColor below does the same through
        /// SetPreciseTransformColor.
        /// </summary>
        internal int BrightenColorDynamic(int color, double a, double b, double c, double d,
          double e, double f)
        {
            if (!IsDynamicColor(color))
            {
                return (color);
            }

            if ((color & 0xffff) >= dynamicColorCount)
            {
                return (-16777216);
            }

            int newColor = dynamicColor();
            recorder.SetTransformedColor(newColor, color, a, b, c, d, e, f);
            return (newColor);
        }

        internal int BrightenColor(int color, double a, double b, double c, double d,
          double e, double f)
        {
            if (!IsDynamicColor(color)) return color;
            if ((color & 0xffff) >= dynamicColorCount) return -16777216;
            int newColor = dynamicColor();
            recorder.SetPreciseTransformColor(newColor, color, a, b, c, d, e, f);
            return newColor;
        }

        /// <summary>
        /// First GDI+ encoder whose MIME type matches exactly, or null.
        /// </summary>
        internal static System.Drawing.Imaging.ImageCodecInfo FindEncoder(string mimeType)
        {
            System.Drawing.Imaging.ImageCodecInfo[] encoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
            for (int i = 0; i < encoders.Length; ++i)
            {
                if (encoders[i].MimeType == mimeType)
                {
                    return encoders[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Stream writers check the watermark, then save the up-to-date canvas in their format.
        /// </summary>
        public virtual void outGIF(System.IO.Stream f)
        {
            DrawWatermark();
            GetCanvas().SaveGif(f);
        }

        public virtual void outPNG(System.IO.Stream f)
        {
            DrawWatermark();
            GetCanvas().SavePng(f);
        }

        public virtual void outJPG(System.IO.Stream f, int quality)
        {
            DrawWatermark();
            GetCanvas().SaveJpeg(f, quality);
        }

        public virtual void outJPG(System.IO.Stream f)
        {
            outJPG(f, 80);
        }

        public virtual void outWMP(System.IO.Stream f)
        {
            DrawWatermark();
            GetCanvas().SaveWbmp(f);
        }

        public virtual void outBMP(System.IO.Stream f)
        {
            DrawWatermark();
            GetCanvas().SaveBmp(f);
        }

        internal int[] GetPixelBuffer()
        {
            return (GetCanvas().GetPixels());
        }

        /// <summary>
        /// Null clears the options; the vector writers call it that way after each render.
        /// </summary>
        public virtual void setOutputOptions(string options)
        {
            recorder.ApplySettings(options);
        }

        public virtual void outSVG(System.IO.Stream f, string options)
        {
            setOutputOptions(options);
            outSVG(f);
        }

        /// <summary>
        /// Renders the output recorder as SVG, gzip-compressed when the compress option is set,
        /// then clears the options, so each call needs them set again. Closing the GZip wrapper
        /// finishes the compressed data and, as it was made without leaveOpen, also closes the
        /// caller's stream.
        /// </summary>
        public virtual void outSVG(System.IO.Stream f)
        {
            bool compress = recorder.GetSetting("compress") != null;
            if (compress)
            {
                f = new System.IO.Compression.GZipStream(f, System.IO.Compression.CompressionMode.Compress);
            }

            GetOutputRecorder().Render(f);
            setOutputOptions(null);
            if (compress && f.CanWrite)
                f.Close();
        }

        /// <summary>
        /// Dumps the recorded commands, after the watermark check.
        /// </summary>
        public virtual void outAGF(System.IO.Stream f)
        {
            DrawWatermark();
            recorder.Dump(f);
            setOutputOptions(null);
        }

        /// <summary>
        /// Exports through the output recorder, which is a rasterised copy when the bitmap option
        /// is set.
        /// </summary>
        public virtual void outPDF(System.IO.Stream f)
        {
            GetOutputRecorder().Export(f);
            setOutputOptions(null);
        }

        /// <summary>
        /// Sets a dpi option with a + prefix before reading the canvas pixels and size, and passes
        /// the same option with a - prefix afterwards.
        /// </summary>
        [System.ComponentModel.Browsable(false)]
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        [System.ComponentModel.DesignerSerializationVisibilityAttribute(System.ComponentModel.DesignerSerializationVisibility.Hidden)]
        public virtual System.Array outWPFBMP(double dpi, out int w, out int h)
        {
            DrawWatermark();
            setOutputOptions("+dpi=" + dpi.ToString());
            Surface surface = GetCanvas();
            System.Array pixels = surface.GetPixelBytes();
            w = surface.GetWidth();
            h = surface.GetHeight();
            setOutputOptions("-dpi=" + dpi.ToString());
            return pixels;
        }

        /// <summary>
        /// 96 dpi, with the size outputs discarded.
        /// </summary>
        public virtual System.Array outWPFBMP()
        {
            int w;
            int h;
            return outWPFBMP(96, out w, out h);
        }

        /// <summary>
        /// Builds a recorder whose only content is the rasterised canvas as one bitmap on a
        /// transparent background, and hands it the original recorder through SwapFallback.
        /// </summary>
        private CommandRecorder CreateBitmapRecorder()
        {
            Surface surface = GetCanvas();
            CommandRecorder bitmapRecorder = new CommandRecorder(this);
            bitmapRecorder.SetSize2(surface.GetWidth(), surface.GetHeight(), -16777216);
            bitmapRecorder.MergeBitMap2(surface.GetPixels(), surface.GetWidth(), 0, 0);
            bitmapRecorder.SwapFallback(recorder);
            return bitmapRecorder;
        }

        /// <summary>
        /// The bitmap option makes vector outputs carry a rasterised image instead of the recorded
        /// commands.
        /// </summary>
        private CommandRecorder GetOutputRecorder()
        {
            DrawWatermark();
            if (recorder.GetSetting("bitmap") == null) return recorder;
            return CreateBitmapRecorder();
        }

        /// <summary>
        /// Case-insensitive comparison of the end of text with suffix; shorter text never matches.
        /// </summary>
        private static bool EndsWithIgnoreCase(string text, string suffix)
        {
            if (text.Length < suffix.Length) return false;
            return (0 == string.Compare(text, text.Length - suffix.Length, suffix, 0, suffix.Length, true));
        }

        /// <summary>
        /// Finds a file or resource by name. Names are trimmed; a relative name that is not an @/
        /// resource is tried in each searchPath directory before being opened on its own. Null or
        /// blank names give null.
        /// </summary>
        internal virtual System.IO.Stream loadResource(string filename)
        {
            if (filename == null)
            {
                return null;
            }

            filename = filename.Trim();
            if (filename.Length == 0)
            {
                return null;
            }

            // Directories are split on the platform path separator, and a directory separator is
            // added when missing.
            if (string.IsNullOrEmpty(GetResourceKey(filename)) && !IsPathSeparator(filename[0]) && (searchPath != null) && (searchPath.Length != 0))
            {
                ArrayUtil.StringSplitter splitter = new ArrayUtil.StringSplitter(searchPath);
                string directory;
                while ((directory = splitter.Next(System.IO.Path.PathSeparator)) != null)
                {
                    if (!IsPathSeparator(directory[directory.Length - 1]))
                    {
                        directory = directory + System.IO.Path.DirectorySeparatorChar.ToString();
                    }

                    System.IO.Stream stream = OpenResource(directory + filename);
                    if (stream != null) return stream;
                }
            }

            return OpenResource(filename);
        }

        private static string ResolveFilePath(string path)
        {
            return null;
        }

        /// <summary>
        /// Opens one path. @/ names go through getResource: a Stream is returned as is, a byte
        /// array is wrapped read-only, and a DrawArea is rendered to PNG. Other names are tried as
        /// files, a relative name first against the application's base directory, then as given.
        /// Lookup errors are swallowed and null means not found.
        /// </summary>
        private System.IO.Stream OpenResource(string path)
        {
            string key = GetResourceKey(path);
            if (!string.IsNullOrEmpty(key))
            {
                object resource = getResource(key, true);
                System.IO.Stream stream = resource as System.IO.Stream;
                if (stream != null)
                {
                    return stream;
                }

                byte[] bytes = resource as byte[];
                if (bytes == null)
                {
                    DrawArea area = resource as DrawArea;
                    if (area != null)
                    {
                        bytes = area.outPNG();
                    }
                }
                if (bytes == null)
                {
                    return null;
                }

                return new System.IO.MemoryStream(bytes, false);
            }

            string resolved = null;
            try
            {
                resolved = ResolveFilePath(path);
            }
            catch (System.Exception)
            {
            }

            if (resolved != null)
            {
                if (path != resolved)
                {
                    try
                    {
                        if (System.IO.File.Exists(resolved))
                        {
                            return new System.IO.FileStream(resolved, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                        }
                    }
                    catch (System.Exception)
                    {
                    }
                }
            }
            else if (!IsPathSeparator(path[0]))
            {
                try
                {
                    string fullPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, path);
                    if (System.IO.File.Exists(fullPath))
                    {
                        return new System.IO.FileStream(fullPath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                    }
                }
                catch (System.Exception)
                {
                }
            }
            try
            {
                if (System.IO.File.Exists(path))
                {
                    return new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                }
            }
            catch (System.Exception)
            {
            }

            return null;
        }

        private static bool IsPathSeparator(char ch)
        {
            return ((ch == System.IO.Path.DirectorySeparatorChar) || (ch ==
              System.IO.Path.AltDirectorySeparatorChar));
        }

        /// <summary>
        /// Resolves every entry.
        /// </summary>
        internal int[] ResolveAllColors(int[] colors)
        {
            int[] result = new int[colors.Length];
            for (int i = 0; i < colors.Length; ++i)
            {
                result[i] = getARGBColor(colors[i]);
            }

            return result;
        }

        /// <summary>
        /// Resolves only the odd (colour) entries, leaving the even position entries of a stop
        /// array as numbers.
        /// </summary>
        internal int[] ResolveOddColors(int[] stops)
        {
            int[] result = new int[stops.Length];
            for (int i = 0; i < stops.Length; ++i)
            {
                result[i] = ((i & 1) == 0) ? stops[i] : getARGBColor(stops[i]);
            }

            return result;
        }

        /// <summary>
        /// The decoders return ARGB pixels with the width as an out value.
        /// </summary>
        private int[] DecodePng(System.IO.Stream stream, out int imageWidth)
        {
            PngDecoder decoder = new PngDecoder(stream);
            decoder.Decode();
            imageWidth = decoder.GetWidth();
            return decoder.GetPixels();
        }

        private int[] DecodeGif(System.IO.Stream stream, out int imageWidth)
        {
            GifDecoder decoder = new GifDecoder(stream);
            decoder.Decode(1);
            imageWidth = decoder.GetWidth();
            return decoder.GetPixels();
        }

        private int[] DecodeWbmp(System.IO.Stream stream, out int imageWidth)
        {
            WbmpReader decoder = new WbmpReader();
            int[] pixels = decoder.ReadPixels(stream);
            imageWidth = decoder.GetWidth();
            return pixels;
        }

        private int[] DecodeBmp(byte[] data, out int imageWidth)
        {
            BmpDecoder decoder = new BmpDecoder();
            if (!decoder.Decode(data, true))
            {
                imageWidth = 0;
                return null;
            }

            imageWidth = decoder.GetWidth();
            return decoder.GetPixels();
        }

        /// <summary>
        /// Returns ARGB pixels and width for a path. A DrawArea registered under an @/ name is used
        /// directly; otherwise the extension picks GIF, PNG or WBMP decoding, and any other file
        /// goes through GDI+ and BMP decoding. Any exception gives null.
        /// </summary>
        internal int[] LoadPixelsFromPath(string path, out int imageWidth)
        {
            imageWidth = 0;
            DrawArea area = getResource(GetResourceKey(path), false) as DrawArea;
            if (area != null)
            {
                imageWidth = area.getWidth();
                return area.GetPixelBuffer();
            }

            try
            {
                if (EndsWithIgnoreCase(path, ".gif"))
                {
                    return DecodeGif(loadResource(path), out imageWidth);
                }

                if (EndsWithIgnoreCase(path, ".png"))
                {
                    return DecodePng(loadResource(path), out imageWidth);
                }

                if (EndsWithIgnoreCase(path, ".wbmp") || EndsWithIgnoreCase(path, ".wmp"))
                {
                    return DecodeWbmp(loadResource(path), out imageWidth);
                }

                return DecodeBitmap(new System.Drawing.Bitmap(loadResource(path)), out imageWidth);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Decodes bytes by type code: 0 PNG, 1 GIF, 4 BMP, 3 WBMP, anything else through GDI+.
        /// Errors give null with width 0.
        /// </summary>
        internal int[] LoadPixelsFromBytes(byte[] data, int imageType, out int imageWidth)
        {
            try
            {
                switch (imageType)
                {
                    case 0:
                        return DecodePng(new System.IO.MemoryStream(data), out imageWidth);
                    case 1:
                        return DecodeGif(new System.IO.MemoryStream(data), out imageWidth);
                    case 4:
                        return DecodeBmp(data, out imageWidth);
                    case 3:
                        return DecodeWbmp(new System.IO.MemoryStream(data), out imageWidth);
                    default:
                        return DecodeBitmap(new System.Drawing.Bitmap(new System.IO.MemoryStream(data)), out imageWidth);
                }
            }
            catch (Exception)
            {
                imageWidth = 0;
                return null;
            }
        }

        /// <summary>
        /// Empty bitmaps give null; others are re-encoded as BMP and decoded.
        /// </summary>
        private int[] DecodeBitmap(System.Drawing.Bitmap bitmap, out int imageWidth)
        {
            if ((bitmap.Width * bitmap.Height) <= 0)
            {
                imageWidth = 0;
                return null;
            }

            return DecodeBmp(BitmapToBmpBytes(bitmap), out imageWidth);
        }

        /// <summary>
        /// Name and area pair kept by RegisterNamedArea.
        /// </summary>
        private class NamedArea
        {
            internal string Name;

            internal DrawArea Area;

            internal NamedArea(string name, DrawArea area)
            {
                Name = name;
                Area = area;
            }
        }

        /// <summary>
        /// Thin wrapper over the recorder's shared path. The constructor resets that path, so one
        /// builder per recorder can be in use at a time, and starting another discards segments not
        /// yet filled.
        /// </summary>
        private class PathBuilder
        {
            private CommandRecorder recorder;

            internal PathBuilder(DrawArea area)
            {
                recorder = area.recorder;
                recorder.paths.Reset();
            }

            internal void AddLine(double x1, double y1, double x2, double y2, int color, bool connected)
            {
                recorder.paths.AddLine(x1, y1, x2, y2, color, connected);
            }

            internal void AddArc(double cx, double cy, double rx, double ry, double startX, double startY, double endX, double endY, int color)
            {
                recorder.paths.AddArc(cx, cy, rx, ry, startX, startY, endX, endY, color);
            }

            internal void AddArc(double cx, double cy, double rx, double ry, double startAngle, double endAngle, double startX, double startY, double endX, double endY, int color, bool connected)
            {
                recorder.paths.AddCurve(cx, cy, rx, ry, startAngle, endAngle, startX, startY, endX, endY, color, connected);
            }

            /// <summary>
            /// Flushes the path to the recorder in the given colour; DrawArcStyled passes keepPath
            /// true before adding the outer outline and filling again.
            /// </summary>
            internal void Fill(int color, bool evenOdd, bool keepPath)
            {
                recorder.paths.Flush(recorder, color, evenOdd, keepPath);
            }
        }

        /// <summary>
        /// Collects definitions from an area's output recorder, then clears the area's output
        /// options as the other output paths do.
        /// </summary>
        internal class ImageWriter : CommandRecorder.DefineSymbolCollector
        {
            internal void Collect(DrawArea area)
            {
                Collect(area.GetOutputRecorder());
                area.setOutputOptions(null);
            }

            public ImageWriter()
            {
            }
        }

        /// <summary>
        /// A child area whose recorder is linked to the parent's. Colours, brushes, registered
        /// shapes and resources go to the parent, so colour codes and dynamic slots are shared, and
        /// its canvas is stacked on the parent's.
        /// </summary>
        private class DynamicLayer : DrawArea
        {
            private DrawArea parent;

            /// <summary>
            /// The base constructor has already created the recorder; it is linked to the parent
            /// before setSize records anything, with a transparent background.
            /// </summary>
            internal DynamicLayer(DrawArea parent, int layerWidth, int layerHeight)
            {
                this.parent = parent;
                recorder.SetParent(parent.recorder);
                setSize(layerWidth, layerHeight, -16777216);
            }

            /// <summary>
            /// The parent's canvas is created first and passed to the layer's Surface.
            /// </summary>
            internal override Surface makeCanvas()
            {
                if (canvas == null)
                {
                    canvas = new Surface(recorder, parent.makeCanvas());
                }
                return canvas;
            }

            /// <summary>
            /// Palette codes resolve through the parent's table and cache.
            /// </summary>
            public override int getARGBColor(int c)
            {
                return parent.getARGBColor(c);
            }

            public override int getARGBColor(int c, int x, int y)
            {
                return parent.getARGBColor(c, x, y);
            }

            public override int adjustBrightness(int c, double brightness)
            {
                return parent.adjustBrightness(c, brightness);
            }

            internal override DrawLayer getRegisteredShape(int key)
            {
                return parent.getRegisteredShape(key);
            }

            internal override object getResource(string id, bool nativeResource)
            {
                return parent.getResource(id, nativeResource);
            }

            internal override int dynamicColor()
            {
                return parent.dynamicColor();
            }

            internal override void freeColor(int c)
            {
                parent.freeColor(c);
            }

            /// <summary>
            /// Records this layer onto the parent rotated by angle, with the placement origin
            /// worked out per quadrant from the layer's width and height. For a 100-wide layer at
            /// 90 degrees the origin is (x, y + 100).
            /// </summary>
            internal override void mergeParent(double x, double y, double angle)
            {
                angle = ArrayUtil.PositiveMod(angle, 360.0);
                double cos = ArrayUtil.CosDeg(angle);
                double sin = ArrayUtil.SinDeg(angle);
                double originX;
                double originY;
                if (angle <= 90.0)
                {
                    originX = x;
                    originY = y + width * sin;
                }
                else if (angle <= 180.0)
                {
                    originX = x - width * cos;
                    originY = y + width * sin - height * cos;
                }
                else if (angle <= 270.0)
                {
                    originX = x - width * cos - height * sin;
                    originY = y - height * cos;
                }
                else
                {
                    originX = x - height * sin;
                    originY = y;
                }
                parent.recorder.MergeWithRotation2(recorder, originX, originY, angle);
            }

            /// <summary>
            /// File lookups use the parent's search path and resources.
            /// </summary>
            internal override System.IO.Stream loadResource(string filename)
            {
                return parent.loadResource(filename);
            }
        }
    }

}
