/*
 * Computes an Adler-32 checksum. Two running sums modulo 65521 are packed into one 32-bit value,
 * with s1 in the low half and s2 in the high half. Reset seeds the value, Update adds one byte,
 * and UpdateBuffer or UpdateRange add arrays.
 */
namespace ChartDirector.Internal
{
    /// <summary>
    ///     Helper class for enabling easy generation of a PNG compatible checksum (Adler32)
    /// </summary>
    internal sealed class Adler32Checksum : Checksum
    {
        /// <summary>
        ///     Get the checksum value
        /// </summary>
        [System.Runtime.CompilerServices.SpecialName]
        public long Value()
        {
            return this.checksum;
        }

        /// <summary>
        ///     Constructor
        /// </summary>
        public Adler32Checksum()
        {
            this.Reset();
        }

        #region Checksum Members

        /// <summary>
        ///     Reset the Adler32 checksum
        /// </summary>
        public void Reset()
        {
            // A value of 1 means s1 = 1 and s2 = 0.
            this.checksum = 1u;
        }

        public void Update(int bval)
        {
            var s1 = this.checksum & 0xffffu;
            var s2 = this.checksum >> 16;

            // Only the low 8 bits of bval count. After Reset, Update(97) gives s1 = 98 and s2 =
            // 98, so the checksum is 0x00620062.
            s1 = (s1 + (uint)(bval & 0xff)) % ModBase;
            s2 = (s1 + s2) % ModBase;

            this.checksum = (s2 << 16) + s1;
        }

        public void UpdateBuffer(byte[] buffer)
        {
            this.UpdateRange(buffer, 0, buffer.Length);
        }

        public void UpdateRange(byte[] buffer, int offset, int len)
        {
            if (buffer == null)
            {
                throw new System.ArgumentNullException("buf");
            }

            if (offset < 0 || len < 0 || offset + len > buffer.Length)
            {
                throw new System.ArgumentOutOfRangeException();
            }

            uint s1 = this.checksum & 0xffff;
            uint s2 = this.checksum >> 16;

            while (len > 0)
            {
                // The sums are reduced only after each batch of at most 3800 bytes, which is small
                // enough that s2 stays within uint range.
                int n = 3800; //NMAX
                if (n > len)
                {
                    n = len;
                }
                len -= n;
                while (--n >= 0)
                {
                    s1 = s1 + (uint) (buffer[offset++] & 0xff);
                    s2 = s2 + s1;
                }
                s1 %= ModBase;
                s2 %= ModBase;
            }
            this.checksum = (s2 << 16) | s1;
        }
        #endregion

        #region Instance Fields
        private uint checksum;
        #endregion

        #region Static Fields
        private static readonly uint ModBase = 65521; //BASE
        #endregion
    }
}
