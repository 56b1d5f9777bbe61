namespace BridaTor.Types.Memory
{
    /// <summary>
    /// Hash kind of a block, stored in one byte of the <see cref="BlockRef"/> layout
    /// </summary>
    public enum BlockHashAlgorithm : byte
    {
        None = 0,
        SHA256 = 1,
    }
}
