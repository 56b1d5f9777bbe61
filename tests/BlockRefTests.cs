/*
 * Checks that BlockRef writes a 64-byte layout and reads it back. Per these asserts, the first int
 * sits at offset 4, the second at 8, the compression byte at 12, the hash kind at 13 and the hash
 * from 32. The tests also pin the text form, equality over every field, and how input that is
 * empty, short, unhashed or over-long is handled.
 */
using System;
using System.Linq;
using Xunit;

namespace BridaTor.Types.Memory.Tests
{
    public class BlockRefTests
    {
        /// <summary>
        /// Holds the values 1 to 32, exactly filling the 32 bytes from offset 32 to the end of the
        /// layout.
        /// </summary>
        private static readonly byte[] Hash = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

        [Fact]
        public void WritesLayoutAndReadsBack()
        {
            // The first int, 1000, is expected at offset 4 and the second, 500, at offset 8.
            var blockRef = new BlockRef(1000, BlockCompressionAlgorithm.None, 500, BlockHashAlgorithm.SHA256, Hash);
            var bytes = blockRef.ToByteArray();

            Assert.Equal(64, bytes.Length);
            Assert.Equal(1000, BitConverter.ToInt32(bytes, 4));
            Assert.Equal(500, BitConverter.ToInt32(bytes, 8));
            Assert.Equal((byte)BlockCompressionAlgorithm.None, bytes[12]);
            Assert.Equal((byte)BlockHashAlgorithm.SHA256, bytes[13]);
            Assert.Equal(Hash, bytes.Skip(32).ToArray());
            Assert.Equal(blockRef, new BlockRef(bytes));
        }

        /// <summary>
        /// The prefix scales the size: 999 stays in bytes as B999, 4096 / 1024 = 4 gives K004, and
        /// 2097152 / 1048576 = 2 gives M002, each padded to three digits.
        /// </summary>
        [Theory]
        [InlineData(999, "B999")]
        [InlineData(4096, "K004")]
        [InlineData(2097152, "M002")]
        public void PrintsAsText(int size, string prefix)
        {
            var blockRef = new BlockRef(size, BlockHashAlgorithm.SHA256, new byte[] { 0x0A, 0xFF });

            // The three-argument form puts the size in both ints, so it appears in the prefix and
            // again after the compression name, and the hash prints as dash-separated hex.
            Assert.Equal($"{prefix}/None:{size}/SHA256:0A-FF", blockRef.ToString());
        }

        [Fact]
        public void ComparesAndHashesByAllFields()
        {
            var blockRef = new BlockRef(10, BlockCompressionAlgorithm.None, 8, BlockHashAlgorithm.SHA256, Hash);
            var same = new BlockRef(10, BlockCompressionAlgorithm.None, 8, BlockHashAlgorithm.SHA256, Hash.ToArray());
            var otherHash = Hash.ToArray();
            // Changing only the last byte shows that equality compares the whole hash, not a
            // prefix of it.
            otherHash[31] = 0;

            Assert.Equal(blockRef, same);
            Assert.Equal(blockRef.GetHashCode(), same.GetHashCode());
            Assert.NotEqual(blockRef, new BlockRef(11, BlockCompressionAlgorithm.None, 8, BlockHashAlgorithm.SHA256, Hash));
            Assert.NotEqual(blockRef, new BlockRef(10, BlockCompressionAlgorithm.None, 9, BlockHashAlgorithm.SHA256, Hash));
            // A cast value with no named enum member still counts as a different compression.
            Assert.NotEqual(blockRef, new BlockRef(10, (BlockCompressionAlgorithm)1, 8, BlockHashAlgorithm.SHA256, Hash));
            Assert.NotEqual(blockRef, new BlockRef(10, BlockCompressionAlgorithm.None, 8, BlockHashAlgorithm.None, Hash));
            Assert.NotEqual(blockRef, new BlockRef(10, BlockCompressionAlgorithm.None, 8, BlockHashAlgorithm.SHA256, otherHash));
            Assert.False(blockRef.Equals(null));
        }

        [Fact]
        public void ReadsEmptyShortAndUnhashedInput()
        {
            // An empty span reads back as BlockRef.Empty, while 63 bytes, one short of the layout,
            // throw.
            Assert.Equal(BlockRef.Empty, new BlockRef(ReadOnlySpan<byte>.Empty));
            Assert.Throws<ArgumentException>(() => new BlockRef(new byte[63]));

            var bytes = new byte[64];
            // A nonzero byte sits in the hash area, but the hash kind at offset 13 is 0, so the
            // read-back hash is empty.
            bytes[40] = 7;
            Assert.True(new BlockRef(bytes).BlockHash.IsEmpty);
        }

        [Fact]
        public void WritingTooLongAHashThrows()
        {
            // Thirty-three bytes do not fit the 32-byte hash slot, so writing throws
            // ArgumentException or a subclass of it.
            var blockRef = new BlockRef(1, BlockHashAlgorithm.SHA256, new byte[33]);

            Assert.ThrowsAny<ArgumentException>(() => blockRef.ToByteArray());
        }

        [Fact]
        public void ThreeArgumentFormAndHashLengths()
        {
            var hash20 = Hash.Take(20).ToArray();
            var threeArgs = new BlockRef(10, BlockHashAlgorithm.SHA256, hash20);

            Assert.Equal(new BlockRef(10, BlockCompressionAlgorithm.None, 10, BlockHashAlgorithm.SHA256, hash20), threeArgs);
            // A 20-byte hash does not survive the byte form: the read-back BlockRef is not equal
            // to the original.
            Assert.NotEqual(threeArgs, new BlockRef(threeArgs.ToByteArray()));
            // With no hash kind and an empty hash, nothing follows the last colon.
            Assert.EndsWith(":", new BlockRef(10, BlockHashAlgorithm.None, ReadOnlySpan<byte>.Empty).ToString());
        }
    }
}
