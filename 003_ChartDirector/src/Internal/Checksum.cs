namespace ChartDirector.Internal
{
    /// <summary>
    /// A running checksum of bytes, as Adler32Checksum is declared. Nothing calls it through this
    /// interface, so it names no member.
    /// </summary>
    internal interface Checksum
    {
    }
}
