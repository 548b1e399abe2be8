// Stand-in for the maker's Celestial library, which no registry serves: the growable byte buffer
// and its pool as the feed uses them.
using System;
using System.Collections.Concurrent;
using System.Text;

namespace Celestial
{
    public class ByteArray
    {
        private byte[] _data = new byte[1024];

        public int Length { get; internal set; }

        /// <summary>
        /// Appends the first count bytes of the segment.
        /// </summary>
        public void Append(ArraySegment<byte> seg, int count)
        {
            if (Length + count > _data.Length)
            {
                Array.Resize(ref _data, Math.Max(_data.Length * 2, Length + count));
            }
            Buffer.BlockCopy(seg.Array, seg.Offset, _data, Length, count);
            Length += count;
        }

        internal bool in_pool;

        /// <summary>
        /// The bytes read as UTF-8.
        /// </summary>
        public override string ToString()
        {
            return Encoding.UTF8.GetString(_data, 0, Length);
        }
    }

    public static class ByteArrayPool
    {
        private static readonly ConcurrentBag<ByteArray> _pool = new ConcurrentBag<ByteArray>();

        public static ByteArray GetSpace()
        {
            ByteArray b;
            if (!_pool.TryTake(out b)) return new ByteArray();
            b.in_pool = false;
            return b;
        }

        /// <summary>
        /// Takes a buffer back, emptied; null and a buffer already returned are ignored.
        /// </summary>
        public static void ReturnSpace(ByteArray b)
        {
            if (b == null || b.in_pool) return;
            b.in_pool = true;
            b.Length = 0;
            _pool.Add(b);
        }
    }
}
