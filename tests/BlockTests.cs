/*
 * Checks that new Block copies its source and Wrap shares it, along with indexing, length and
 * content-based equality.
 */
using System.Linq;
using Xunit;

namespace BridaTor.Types.Memory.Tests
{
    public class BlockTests
    {
        [Fact]
        public void HoldsBytes()
        {
            var source = new byte[] { 1, 2, 3 };
            var copied = new Block(source);
            var wrapped = Block.Wrap(source);
            // Changing the source after construction shows that the copy stays independent while
            // the wrapped block sees the change.
            source[0] = 9;

            Assert.Equal(new byte[] { 1, 2, 3 }, copied.ToArray());
            Assert.Equal(9, wrapped[0]);
            Assert.Equal(3, copied.Count);
            Assert.Equal(3, copied.Length);
            Assert.Equal(2, copied[1]);
            Assert.True(Block.Empty.IsEmpty);
            Assert.Empty(Block.Empty);
        }

        [Fact]
        public void ComparesAndHashesByContent()
        {
            var block = new Block(new byte[] { 1, 2 });

            // BlocksTests expects this same value for {1, 2} split as one block or two.
            Assert.Equal(315613, block.GetHashCode());
            Assert.True(block.Equals(Block.Wrap(new byte[] { 1, 2 })));
            Assert.False(block.Equals(new Block(new byte[] { 1, 3 })));
            // A trailing zero makes the blocks unequal, so length counts as well as bytes.
            Assert.False(block.Equals(new Block(new byte[] { 1, 2, 0 })));
            Assert.False(block.Equals((Block)null));
        }
    }
}
