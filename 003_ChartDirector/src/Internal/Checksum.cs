namespace ChartDirector.Internal
{
    /// <summary>
    /// A running checksum of bytes (Adler32Checksum).
    /// </summary>
    internal interface Checksum
    {
        long Value();

        void Reset();

        void Update(int bval);

        void UpdateBuffer(byte[] buffer);

        void UpdateRange(byte[] buffer, int offset, int len);
    }
}
