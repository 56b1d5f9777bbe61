namespace BridaTor.Types.Memory
{
    /// <summary>
    /// Compression of a block, stored in one byte of the <see cref="BlockRef"/> layout
    /// </summary>
    public enum BlockCompressionAlgorithm : byte
    {
        None = 0,
    }
}
