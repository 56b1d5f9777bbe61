/*
 * Takes the UTF-8 bytes of the first argument and chains them as two half-blocks, then compares
 * that chain against one whole Block. It prints the pieces from splitting the chain and checks
 * that they rejoin to the same content. Last, it round-trips a SHA-256 BlockRef through its byte
 * form.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BridaTor.Types.Memory.Example
{
    /// <summary>
    /// Chains, splits and rejoins the bytes of a text, then writes and reads back their BlockRef
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no argument, the usage text goes to standard error and the process exits with
            // code 1.
            if (args.Length == 0)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- \"some text\"");
                return 1;
            }

            var bytes = Encoding.UTF8.GetBytes(args[0]);
            // Integer division: for five bytes, half is 2, so the halves hold 2 and 3 bytes; a
            // one-byte text gives an empty first half.
            var half = bytes.Length / 2;
            var chain = new Blocks(new Block(bytes.AsSpan(0, half)), new Block(bytes.AsSpan(half)));
            var block = new Block(bytes);
            Console.WriteLine($"chain of {chain.Buffers.Count} blocks, {chain.Length} bytes");
            // The tests expect a chain to equal and hash like one whole block, whatever the split.
            Console.WriteLine($"equals block: {chain == new Blocks(block)}, same hash: {chain.GetHashCode() == block.GetHashCode()}");

            var (head, rest) = chain.GetHead(3);
            Console.WriteLine($"GetHead(3): [{Text(head)}] [{Text(rest)}]");
            var (head2, body, tail) = chain.GetHeadTail(3, 4);
            Console.WriteLine($"GetHeadTail(3, 4): [{Text(head2)}] [{Text(body)}] [{Text(tail)}]");
            Console.WriteLine($"rejoined: {new Blocks(head, rest) == chain}, {new Blocks(head2, body, tail) == chain}");

            var blockRef = new BlockRef(bytes.Length, BlockHashAlgorithm.SHA256, SHA256.HashData(bytes));
            var readBack = new BlockRef(blockRef.ToByteArray());
            Console.WriteLine($"BlockRef: {readBack}");
            Console.WriteLine($"read back equals: {readBack.Equals(blockRef)}");
            return 0;
        }

        /// <summary>
        /// Text merges the chain into one block before decoding, so a split through a multibyte
        /// character only shows up in the separate pieces.
        /// </summary>
        private static string Text(Blocks blocks)
        {
            return Encoding.UTF8.GetString(blocks.ToBlock().Memory.Span);
        }
    }
}
