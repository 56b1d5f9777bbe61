/*
 * Checks that Blocks acts as one byte sequence over its parts. The tests cover merging into one
 * block, equality and hash that ignore how the bytes are split, and splitting by GetHead and
 * GetHeadTail. They also pin which constructors drop null or empty blocks, and how split counts
 * below zero or past the end are clamped.
 */
using System.Linq;
using Xunit;

namespace BridaTor.Types.Memory.Tests
{
    public class BlocksTests
    {
        /// <summary>
        /// Consecutive values make each byte show its own position, so split points can be read
        /// from the content.
        /// </summary>
        private static Block Bytes(int from, int count)
        {
            return new Block(Enumerable.Range(from, count).Select(i => (byte)i).ToArray());
        }

        private static int[] Lengths(Blocks blocks)
        {
            return blocks.Buffers.Select(b => b.Length).ToArray();
        }

        [Fact]
        public void ChainsBlocksIntoOneSequence()
        {
            var single = Bytes(0, 3);
            var chain = new Blocks(single, Bytes(3, 2));

            Assert.Equal(5, chain.Length);
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, chain.ToArray());
            Assert.Equal(new byte[] { 0, 1, 2, 3, 4 }, chain.ToBlock().ToArray());
            // Merging a chain of a single block gives back that same instance.
            Assert.Same(single, new Blocks(single).ToBlock());
        }

        [Fact]
        public void ComparesAndHashesWhateverTheSplit()
        {
            var split = new Blocks(new Block(new byte[] { 1 }), new Block(new byte[] { 2 }));
            var whole = new Blocks(new Block(new byte[] { 1, 2 }));

            Assert.True(split == whole);
            Assert.False(split != whole);
            Assert.Equal(315613, split.GetHashCode());
            Assert.Equal(315613, whole.GetHashCode());
            Assert.True(split != new Blocks(new Block(new byte[] { 2, 1 })));
            // The operators accept null on either side, and two nulls compare equal.
            Assert.True(split != null);
            Assert.True(null != split);
            Assert.True((Blocks)null == null);
        }

        [Fact]
        public void SplitsAndRejoins()
        {
            var chain = new Blocks(Bytes(0, 4), Bytes(4, 6));
            // With blocks of 4 and 6 bytes, 7 takes the first block whole and 3 bytes of the
            // second, so head has lengths [4, 3] and body has [3].
            var (head, body) = chain.GetHead(7);

            Assert.Equal(new[] { 4, 3 }, Lengths(head));
            Assert.Equal(new[] { 3 }, Lengths(body));
            Assert.True(chain == new Blocks(head, body));

            var one = new Blocks(Bytes(0, 10));
            // Ten bytes split 3, then 4, with the remaining 3 left for the tail.
            var (h, b, t) = one.GetHeadTail(3, 4);

            Assert.Equal(new byte[] { 0, 1, 2 }, h.ToArray());
            Assert.Equal(new byte[] { 3, 4, 5, 6 }, b.ToArray());
            Assert.Equal(new byte[] { 7, 8, 9 }, t.ToArray());
            Assert.True(one == new Blocks(h, b, t));
        }

        [Fact]
        public void ConstructorsDropOrKeepEmptyBlocks()
        {
            // The multi-block constructors drop both null and empty blocks.
            Assert.Equal(new[] { 1 }, Lengths(new Blocks(null, Block.Empty, Bytes(0, 1))));
            Assert.Equal(new[] { 1 }, Lengths(new Blocks(Block.Empty, Bytes(0, 1))));
            Assert.Equal(new[] { 1 }, Lengths(new Blocks(new[] { null, Block.Empty, Bytes(0, 1) })));
            // The single-block form drops null, but it keeps Block.Empty as its only buffer.
            Assert.Empty(new Blocks((Block)null).Buffers);
            Assert.Same(Block.Empty, Assert.Single(new Blocks(Block.Empty).Buffers));
        }

        [Fact]
        public void SplitsAtTheEdges()
        {
            var chain = new Blocks(Bytes(0, 4), Bytes(4, 6));

            // A negative count gives an empty head and leaves both blocks in the body.
            var (head, body) = chain.GetHead(-1);
            Assert.Equal(0, head.Length);
            Assert.Equal(new[] { 4, 6 }, Lengths(body));

            (head, body) = chain.GetHead(10);
            // A count equal to the full length puts everything in the head.
            Assert.Equal(new[] { 4, 6 }, Lengths(head));
            Assert.Equal(0, body.Length);

            // After a head of 8, only 2 of the 5 requested bytes remain, so the body is cut to 2
            // and the tail is empty.
            var (h, b, t) = chain.GetHeadTail(8, 5);
            Assert.Equal(8, h.Length);
            Assert.Equal(2, b.Length);
            Assert.Equal(0, t.Length);
        }
    }
}
