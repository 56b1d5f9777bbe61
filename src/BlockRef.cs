/*
 * Describes one stored block by its original size, compressed size, compression kind, hash kind
 * and hash bytes, and converts that description to and from a fixed 64-byte record. ToByteArray
 * writes each field at the offset held in a FieldInfo static, and the span constructor reads it
 * back from the same offset. Equality and the cached hash code cover all five fields, with the
 * hash compared by content.
 */
using System;
using System.Linq;
using System.Text;

namespace BridaTor.Types.Memory
{
    public sealed class BlockRef : IEquatable<BlockRef>

    {
        /// <summary>
        /// Stays empty unless a hash is supplied; each non-empty value is a fresh copy made by
        /// ToArray, so later changes to the caller's span do not reach it.
        /// </summary>
        public readonly ReadOnlyMemory<byte> BlockHash = ReadOnlyMemory<byte>.Empty;
        public readonly int OriginalSize;
        public readonly BlockCompressionAlgorithm CompressionAlgorithm;
        public readonly int CompressedSize;
        public readonly BlockHashAlgorithm HashAlgorithm;

        /// <summary>
        /// Filled by the first GetHashCode call and reused after that; every hashed field is
        /// readonly, so the cached value never goes stale.
        /// </summary>
        private int? _hashCode;
        /// <summary>
        /// Built by the private constructor, so every field keeps its default and BlockHash is
        /// empty; the span constructor given an empty span yields an equal value.
        /// </summary>
        public static readonly BlockRef Empty = new BlockRef();

        private BlockRef() { }

        //extents in bytes
        private readonly struct FieldInfo
        {
            public readonly int Offset;
            public readonly int Length;

            public FieldInfo(int offset, int length)
            {
                this.Offset = offset;
                this.Length = length;
            }
        }

        /// <summary>
        /// Layout: bytes 4-7 hold the original size, 8-11 the compressed size, 12 the compression,
        /// 13 the hash kind and 32-63 the hash. Other bytes are never read.
        /// </summary>
        // Contract for this.ToByteArray
        // the following are Int32 fields in machine byte order
        private static readonly FieldInfo Field_OriginalSize = new(4, 4);
        private static readonly FieldInfo Field_CompressedSize = new(8, 4);

        // these are byte fields
        private static readonly FieldInfo Field_CompressionAlgorithm = new(12, 1);
        private static readonly FieldInfo Field_HashAlgorithm = new(13, 1);

        // SHA2 == 32
        private static readonly FieldInfo Field_BlockHash = new( 32,32);

        /// <summary>
        /// Reads a record laid out as ToByteArray writes it; at least 64 bytes are required so the
        /// 32-byte hash slice at offset 32 stays in range.
        /// </summary>
        public BlockRef(ReadOnlySpan<byte> span)
        {
            // An empty span is accepted and leaves every field at its default instead of throwing.
            if (span.IsEmpty) return;

            if (span.Length < 64)
            {
                throw new ArgumentException("Length must be >= 64", nameof(span));
            }

            // ToInt32 consumes only the first four bytes of each slice, in the machine's byte
            // order, so bytes 4-7 and 8-11 are read.
            OriginalSize = BitConverter.ToInt32(span.Slice(Field_OriginalSize.Offset));
            CompressedSize = BitConverter.ToInt32(span.Slice(Field_CompressedSize.Offset));

            CompressionAlgorithm = (BlockCompressionAlgorithm)span[Field_CompressionAlgorithm.Offset];
            HashAlgorithm = (BlockHashAlgorithm)span[Field_HashAlgorithm.Offset];

            // With hash kind None the hash area is not read and BlockHash stays empty.
            if (HashAlgorithm != BlockHashAlgorithm.None)
            {
                BlockHash = span.Slice(Field_BlockHash.Offset,Field_BlockHash.Length).ToArray();
            }

        }

        public byte[] ToByteArray()
        {
            Span<byte> bytes = stackalloc byte[64];

            // write int32 fields
            BitConverter.TryWriteBytes(bytes.Slice(Field_OriginalSize.Offset), OriginalSize);
            BitConverter.TryWriteBytes(bytes.Slice(Field_CompressedSize.Offset), CompressedSize);

            // write byte fields
            bytes[Field_CompressionAlgorithm.Offset] = (byte)CompressionAlgorithm;
            bytes[Field_HashAlgorithm.Offset] = (byte)HashAlgorithm;

            // The hash is written only when a hash kind is set, which matches the condition the
            // span constructor uses when reading it.
            if (HashAlgorithm != BlockHashAlgorithm.None)
            {
                BlockHash.Span.CopyTo(bytes.Slice(Field_BlockHash.Offset));
            }

            return bytes.ToArray();
        }


        public BlockRef(int originalSize, BlockCompressionAlgorithm compressionAlgorithm, int compressedSize, BlockHashAlgorithm hashAlgorithm, ReadOnlySpan<byte> blockHash)
        {
            this.OriginalSize = originalSize;
            this.CompressionAlgorithm = compressionAlgorithm;
            this.CompressedSize = compressedSize;
            this.HashAlgorithm = hashAlgorithm;
            this.BlockHash = blockHash.ToArray();
        }

        public BlockRef(int originalSize, BlockHashAlgorithm hashAlgorithm, ReadOnlySpan<byte> blockHash)
        {
            this.OriginalSize = originalSize;
            this.CompressionAlgorithm = BlockCompressionAlgorithm.None;
            this.CompressedSize = this.OriginalSize; // same so we never misuse
            this.HashAlgorithm = hashAlgorithm;
            this.BlockHash = blockHash.ToArray();
        }

        /// <summary>
        /// Labels a size with a unit letter and three digits: below 1000 it is bytes (512 gives
        /// B512), below 1000000 whole KiB (4096 gives K004, 1000 gives K000), otherwise whole MiB
        /// (1048576 gives M001).
        /// </summary>
        private static string Prefix(long blockSize)
        {
            if (blockSize < 1000) return $"B{blockSize:D3}";
            if (blockSize < 1000_000) return $"K{blockSize / 1024:D3}";
            return $"M{blockSize / (1024 * 1024):D3}";
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Prefix(OriginalSize));
            sb.Append('/');
            sb.Append(CompressionAlgorithm);
            sb.Append(':');
            sb.Append(CompressedSize);
            sb.Append('/');
            sb.Append(HashAlgorithm);
            sb.Append(':');
            sb.Append(String.Join("-", BlockHash.ToArray().Select(b => b.ToString("X2"))));
            return sb.ToString();
        }

        public bool Equals(BlockRef other)
        {
            // No equality operator is declared for BlockRef, so == here compares references and a
            // null argument returns false.
            if (other == null)
            {
                return false;
            }

            if (other.OriginalSize != this.OriginalSize) return false;
            if (other.CompressedSize != this.CompressedSize) return false;
            if (other.CompressionAlgorithm != this.CompressionAlgorithm) return false;
            if (other.HashAlgorithm != this.HashAlgorithm) return false;
            if (!other.BlockHash.Span.SequenceEqual(this.BlockHash.Span)) return false;

            return true;
        }

        public override bool Equals(object obj)
        {
            return obj is BlockRef b && this.Equals(b);
        }

        /// <summary>
        /// Folds each field with multiply-by-397 and XOR, then the hash length and each hash byte,
        /// so values that Equals treats as equal always produce equal codes.
        /// </summary>
        private int CalcHashCode()
        {
            int hashCode = 0;

            unchecked
            {
                hashCode = (hashCode * 397) ^ OriginalSize;
                hashCode = (hashCode * 397) ^ CompressedSize;
                hashCode = (hashCode * 397) ^ (byte)CompressionAlgorithm;
                hashCode = (hashCode * 397) ^ (byte)HashAlgorithm;
                var length = BlockHash.Span.Length;
                hashCode = (hashCode * 397) ^ length;
                for (int i = 0; i < length; i++)
                {
                    hashCode = (hashCode * 397) ^ BlockHash.Span[i];
                }
            }

            return hashCode;
        }

        public override int GetHashCode()
        {
            if (!_hashCode.HasValue)
            {
                _hashCode = CalcHashCode();
            }
            
            return _hashCode.Value;
        }
    }
}
