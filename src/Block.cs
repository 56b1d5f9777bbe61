using System;
using System.Collections;
using System.Collections.Generic;

namespace BridaTor.Types.Memory
{
    /// <summary>
    /// Represent an I/O Block with some basic block information
    /// </summary>
    public sealed class Block : IEnumerable<byte>, IReadOnlyList<byte>, IEquatable<Block>
    {
        public ReadOnlyMemory<byte> Memory => _memory;

        public static Block Empty => _empty;

        /// <summary>
        /// Wrap an existing <see cref="ReadOnlyMemory{T}"/> into a Block without copying
        /// </summary>
        /// <param name="source">The memory to wrap</param>
        public static Block Wrap(ReadOnlyMemory<byte> source)
        {
            // The memory is shared, not copied. The hash is cached on first use, so the bytes must
            // not change afterwards or hashing and equality go stale.
            return new Block(source);
        }

        /// <summary>
        /// Number of bytes in the Block
        /// </summary>
        public int Length => _memory.Length;

        public bool IsEmpty => _memory.IsEmpty;
        
        private readonly ReadOnlyMemory<byte> _memory;
        private static readonly Block _empty = new Block(ReadOnlyMemory<byte>.Empty);
        /// <summary>
        /// Lazy defaults to thread-safe one-time execution, so concurrent GetHashCode calls all see
        /// one value.
        /// </summary>
        private readonly Lazy<int> _lazyHashCode;

        //private constructor to make Block the factory of itself
        private Block(ReadOnlyMemory<byte> memory)
        {
            _memory = memory;
            _lazyHashCode = new Lazy<int>(this.CalcHashCode);
        }

        /// <summary>
        /// Copy the contents of a <see cref="ReadOnlySpan{T}"/> into a Block
        /// </summary>
        /// <param name="span">The span to copy</param>
        public Block(ReadOnlySpan<byte> span)
        {
            _memory = span.ToArray();
            _lazyHashCode = new Lazy<int>(this.CalcHashCode);
        }

        /// <summary>
        /// Copy the contents of a Block into a new one (CCtor).
        /// </summary>
        /// <param name="bytes">The Block to copy</param>
        public Block(Block bytes)
        {
            _memory = bytes._memory;
            _lazyHashCode = new Lazy<int>(this.CalcHashCode);
        }


        private sealed class Enumerator : IEnumerator<byte>
        {
            private readonly ReadOnlyMemory<byte> _memory;
            private int _index = -1;

            public Enumerator(ReadOnlyMemory<byte> memory)
            {
                _memory = memory;
            }

            #region IEnumerator
            /// <summary>
            /// Reading Current before MoveNext, or after MoveNext returns false, throws because the
            /// index is outside the span.
            /// </summary>
            public byte Current => _memory.Span[_index];

            object IEnumerator.Current => Current;

            public void Dispose()
            {
            }

            public bool MoveNext()
            {
                return ++this._index < this._memory.Length;
            }

            public void Reset()
            {
                this._index = -1;
            }
            #endregion IEnumerator
        }

        /// <summary>
        /// Get an enumerator (a cursor into the current byte array from left to right).
        /// </summary>
        /// <returns></returns>
        public IEnumerator<byte> GetEnumerator()
        {
            return new Enumerator(_memory);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Number of bytes in the Block (same as a byte[])
        /// </summary>
        public int Count => _memory.Length;

        /// <summary>
        /// Indexer, contents in FIFO order (same as a byte[])
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public byte this[int index] => _memory.Span[index];

        /// <summary>
        /// Seeded with the length, then each byte folds in as (v * 397) ^ b. Example: {1, 2} gives
        /// 2, then 795, then 315613. Blocks uses the same fold, so a chain and its ToBlock() hash
        /// alike.
        /// </summary>
        private int CalcHashCode()
        {
            var data = _memory.Span;
            var length = data.Length;
            int v = length;
            unchecked
            {
                for (var i = 0; i < length; ++i)
                {
                    v = v * 397 ^ data[i];
                }
            }

            return v;
        }
        public override int GetHashCode()
        {
            return _lazyHashCode.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is Block b && this.Equals(b);
        }

        public bool Equals(Block other)
        {
            if (ReferenceEquals(other, this)) return true;
            if (other is null) return false;

            // Differing hashes prove inequality. The first call walks every byte once, and later
            // calls reuse the cached value.
            if (other.GetHashCode() != this.GetHashCode()) return false;

            var span = this._memory.Span;
            var otherSpan = other._memory.Span;
            
            if (otherSpan.Length != span.Length) return false;
            
            return otherSpan.SequenceEqual(span);
        }
    }
}
