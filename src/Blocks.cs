/*
 * Holds an immutable list of Block buffers and treats it as one run of Length bytes, so callers
 * can join, compare, enumerate and split data without first copying it into one array. The
 * multi-buffer constructors drop null and empty buffers and sum the lengths, and joining Blocks
 * reuses the same Block instances. Equality and hash codes depend only on the bytes, not on how
 * they are split across buffers. ToBlock copies only when there is more than one buffer, and
 * GetHead and GetHeadTail slice only the buffer that straddles a cut.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;

namespace BridaTor.Types.Memory
{
    public sealed class Blocks : IEquatable<Blocks>, IEnumerable<byte>, IEnumerable
    {
        public static Blocks Empty => _empty;
        public ImmutableList<Block> Buffers => _buffers;
        public int Length => _totalLength;

        private readonly ImmutableList<Block> _buffers;
        /// <summary>
        /// Sum of the held buffers' lengths, fixed in the constructor and relied on by Equals,
        /// CalcHashCode and Combine.
        /// </summary>
        private readonly int _totalLength;
        private static Blocks _empty = new Blocks();
        /// <summary>
        /// Computed on the first GetHashCode call and kept; the buffer list never changes, so it
        /// never needs clearing.
        /// </summary>
        private int? _hashCode;

        // constructors
        private Blocks()
        {
            this._buffers = ImmutableList<Block>.Empty;
            this._totalLength = 0;
        }

        /// <summary>
        /// Unlike the other constructors, this one keeps a zero-length Block as the single buffer;
        /// only null gives the empty list.
        /// </summary>
        public Blocks(Block buffer)
        {
            if (buffer == null)
            {
                this._buffers = ImmutableList<Block>.Empty;
                this._totalLength = 0;
            }
            else
            {
                this._buffers = ImmutableList<Block>.Empty.Add(buffer);
                this._totalLength = buffer.Length;
            }
        }

        public Blocks(Block buffer1, Block buffer2)
        {
            var builder = ImmutableList<Block>.Empty.ToBuilder();
            var totalLength = 0;
            if (buffer1 != null && buffer1.Length > 0)
            {
                builder.Add(buffer1);
                totalLength += buffer1.Length;
            }
            if (buffer2 != null && buffer2.Length > 0)
            {
                builder.Add(buffer2);
                totalLength += buffer2.Length;
            }
            this._buffers = builder.ToImmutable();
            this._totalLength = totalLength;
        }

        public Blocks(Block buffer1, Block buffer2, Block buffer3)
        {
            var builder = ImmutableList<Block>.Empty.ToBuilder();
            var totalLength = 0;
            if (buffer1 != null && buffer1.Length > 0)
            {
                builder.Add(buffer1);
                totalLength += buffer1.Length;
            }
            if (buffer2 != null && buffer2.Length > 0)
            {
                builder.Add(buffer2);
                totalLength += buffer2.Length;
            }
            if (buffer3 != null && buffer3.Length > 0)
            {
                builder.Add(buffer3);
                totalLength += buffer3.Length;
            }
            this._buffers = builder.ToImmutable();
            this._totalLength = totalLength;
        }



        /// <summary>
        /// The sequence is enumerated once; null and zero-length entries are skipped, so each
        /// buffer kept here holds at least one byte.
        /// </summary>
        public Blocks(IEnumerable<Block> buffers)
        {
            var builder = ImmutableList<Block>.Empty.ToBuilder();
            var totalLength = 0;
            foreach (var b in buffers)
            {
                if (b != null && b.Length > 0)
                {
                    builder.Add(b);
                    totalLength += b.Length;
                }
            }
            this._buffers = builder.ToImmutable();
            this._totalLength = totalLength;
        }

        /// <summary>
        /// Only the buffer lists are joined; no bytes are copied, and the result shares the Block
        /// instances of both inputs.
        /// </summary>
        public Blocks(Blocks head, Blocks rest)
            : this(head.Buffers.Concat(rest.Buffers))
        { }

        public Blocks(Blocks head, Blocks body, Blocks tail)
            : this(head.Buffers.Concat(body.Buffers.Concat(tail.Buffers)))
        { }

        // equality and identity as a sequence of bytes

        public bool Equals(Blocks other)
        {
            if (ReferenceEquals(this, other)) return true;
            if (ReferenceEquals(other, null)) return false;
            // Runs of different total length cannot match, and two zero-length runs are equal
            // however many empty buffers they hold.
            if (other.Length != this._totalLength) return false;

            if (this._totalLength == 0) return true;

            // The hash depends only on the bytes, so differing hashes prove inequality before any
            // flattening.
            if (other.GetHashCode() != this.GetHashCode()) return false;

            // Each side is flattened into one span, with a copy when it has several buffers, so
            // runs split in different places still compare byte by byte.
            var s = this.ToBlock().Memory.Span;
            var o = other.ToBlock().Memory.Span;
            return o.SequenceEqual(s);
        }

        public override bool Equals(object obj)
        {
            return obj is Blocks b && this.Equals(b);
        }

        /// <summary>
        /// Starts from the total length and applies code = code * 397 ^ byte over every byte in
        /// order across all buffers, the same steps Block uses, so a Blocks and a Block with the
        /// same bytes get the same code. For bytes 1,2: 2, then 2*397^1 = 795, then 795*397^2 =
        /// 315613.
        /// </summary>
        private int CalcHashCode()
        {
            var code = this._totalLength;
            unchecked
            {
                foreach (var buff in this._buffers)
                {
                    var span = buff.Memory.Span;
                    for (int i = 0; i < span.Length; i++)
                    {
                        code *= 397;
                        code ^= span[i];
                    }
                }
            }

            return code;
        }

        public override int GetHashCode()
        {
            if (!_hashCode.HasValue)
            {
                _hashCode = CalcHashCode();
            }

            return _hashCode.Value;
        }

        public static bool operator ==(Blocks left, Blocks right)
        {
            // A null left operand is handled here, so Equals is never called on null; two nulls
            // compare equal.
            return left is null ? (right is null) : left.Equals(right);
        }

        public static bool operator !=(Blocks left, Blocks right)
        {
            return left is null ? !(right is null) : !left.Equals(right);
        }

        #region IEnumerable

        /// <summary>
        /// Tracks the index of the current buffer and the offset within it; Current returns the
        /// byte most recently read by MoveNext.
        /// </summary>
        private sealed class Enumerator : IEnumerator<byte>
        {
            private readonly IImmutableList<Block> _buffers;
            private int _blockIndex = -1;
            private Block _currentBlock = null;
            private int _blockOffset = -1;
            private byte _currentByte;

            public Enumerator(IImmutableList<Block> buffers)
            {
                this._buffers = buffers;
            }

            #region IEnumerator
            public byte Current => _currentByte;

            object IEnumerator.Current => _currentByte;

            public void Dispose()
            {
            }

            /// <summary>
            /// Advances within the current buffer; once past its end the buffer is dropped and the
            /// loop moves to the next one, which also skips zero-length buffers, until none remain.
            /// </summary>
            public bool MoveNext()
            {
                while (true)
                {
                    if (_currentBlock == null)
                    {
                        if (++this._blockIndex >= this._buffers.Count)
                        {
                            return false;
                        }
                        _currentBlock = _buffers[this._blockIndex];
                        _blockOffset = -1;
                    }

                    if (++this._blockOffset < _currentBlock.Length)
                    {
                        _currentByte = _currentBlock[this._blockOffset];
                        return true;
                    }
                    _currentBlock = null;
                }
            }

            /// <summary>
            /// Puts both cursors back before the first buffer, so the next MoveNext starts again at
            /// byte 0.
            /// </summary>
            public void Reset()
            {
                _currentBlock = null;
                this._blockIndex = -1;
                this._blockOffset = -1;
            }
            #endregion IEnumerator
        }

        public IEnumerator<byte> GetEnumerator()
        {
            return new Enumerator(_buffers);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion IEnumerable


        #region Combine/Conversion/Splitting

        /// <summary>
        /// Copies each buffer back to back into a new array sized totalLength, which the
        /// constructors keep equal to the sum of the buffer lengths.
        /// </summary>
        private static ReadOnlyMemory<byte> Combine(int totalLength, IReadOnlyList<Block> buffers)
        {
            var bytes = new byte[totalLength];
            var span = bytes.AsSpan();
            var offset = 0;
            foreach (var b in buffers)
            {
                b.Memory.Span.CopyTo(span.Slice(offset));
                offset += b.Length;
            }

            return bytes;
        }

        public Block ToBlock()
        {
            if (this._buffers.Count == 0) return Block.Empty;
            // A single buffer is returned as that same Block, sharing its memory.
            if (this._buffers.Count == 1) return this._buffers[0];

            return Block.Wrap(Combine(this._totalLength, this._buffers));
        }

        /// <summary>
        /// Splits off the first headLength bytes: a buffer that fits within the count left goes
        /// whole to head, the one straddling the cut becomes two slices of the same memory, and
        /// later buffers go whole to body. For buffers of 3 and 5 bytes and headLength 4, head gets
        /// the 3-byte buffer and a 1-byte slice, and body gets the remaining 4-byte slice. A
        /// headLength of 0 or less puts everything in body.
        /// </summary>
        public (Blocks head, Blocks body) GetHead(int headLength)
        {
            var head = new List<Block>();
            var n = headLength;
            var body = new List<Block>();
            var pBuff = -1;
            // The loop ends at the first empty buffer, so pBuff advances only when the current
            // buffer is used up; past the last buffer, Block.Empty stops the loop.
            var buffer = _buffers.Count > ++pBuff ? _buffers[pBuff] : Block.Empty;
            while (!buffer.IsEmpty)
            {
                if (n > 0)
                {
                    if (buffer.Length <= n)
                    {
                        head.Add(buffer);
                        n -= buffer.Length;
                        buffer = Block.Empty;
                    }
                    else
                    {
                        head.Add(Block.Wrap(buffer.Memory.Slice(0, n)));
                        buffer = Block.Wrap(buffer.Memory.Slice(n));
                        n = 0;
                    }
                }
                else
                {
                    body.Add(buffer);
                    buffer = Block.Empty;
                }

                if (buffer.IsEmpty)
                    buffer = _buffers.Count > ++pBuff ? _buffers[pBuff] : Block.Empty;
            }
            return (new Blocks(head), new Blocks(body));
        }

        /// <summary>
        /// Works like GetHead with a second cut: bytes go to head until headlength is used, then to
        /// body until bodyLength is used, then whole buffers to tail. For one 10-byte buffer with 2
        /// and 3, head gets bytes 0-1, body bytes 2-4 and tail bytes 5-9, all slices of one memory.
        /// </summary>
        public (Blocks head, Blocks body, Blocks tail) GetHeadTail(int headlength, int bodyLength, bool compact = false)
        {
            var head = new List<Block>();
            var n = headlength;
            var body = new List<Block>();
            var m = bodyLength;
            var tail = new List<Block>();
            var pBuff = -1;
            var buffer = _buffers.Count > ++pBuff ? _buffers[pBuff] : Block.Empty;
            while (!buffer.IsEmpty)
            {
                if (n > 0)
                {
                    if (buffer.Length <= n)
                    {
                        head.Add(buffer);
                        n -= buffer.Length;
                        buffer = Block.Empty;
                    }
                    else
                    {
                        head.Add(Block.Wrap(buffer.Memory.Slice(0, n)));
                        buffer = Block.Wrap(buffer.Memory.Slice(n));
                        n = 0;
                    }
                }
                else if (m > 0)
                {
                    if (buffer.Length <= m)
                    {
                        body.Add(buffer);
                        m -= buffer.Length;
                        buffer = Block.Empty;
                    }
                    else
                    {
                        body.Add(Block.Wrap(buffer.Memory.Slice(0, m)));
                        buffer = Block.Wrap(buffer.Memory.Slice(m));
                        m = 0;
                    }
                }
                else
                {
                    tail.Add(buffer);
                    buffer = Block.Empty;
                }

                if (buffer.IsEmpty)
                    buffer = _buffers.Count > ++pBuff ? _buffers[pBuff] : Block.Empty;
            }
            return (new Blocks(head), new Blocks(body), new Blocks(tail));
        }
        #endregion
    }
}
