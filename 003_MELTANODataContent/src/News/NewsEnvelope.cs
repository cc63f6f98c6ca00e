/*
 * Collects the fragments of one multi-part news message in a memory buffer until the byte count
 * equals the total announced with the first fragment. It then exposes the joined bytes through
 * FragmentBytes, which stays null until that point.
 */
using System;
using System.IO;

namespace MELTANO.Data.Content.News
{
    class NewsEnvelope
    {
        internal byte[] FragmentBytes;
        private readonly uint _totalSize;
        private int _offset;
        private readonly MemoryStream _buffer = new MemoryStream();
        public NewsEnvelope(byte[] fragment, uint totalSize)
        {
            _offset = fragment.Length;
            _buffer.Write(fragment, 0, _offset);
            _totalSize = totalSize;
        }

        public void AppendFragment(byte[] fragment)
        {
            // The check is done in long, so the space left is a signed value. With a total of 5000
            // and 3000 bytes held, a 2500-byte fragment is rejected.
            if (fragment == null || fragment.Length > (long)_totalSize - _offset)
            {
                throw new InvalidDataException($"Received a news fragment that does not fit the announced total size of {_totalSize} bytes.");
            }
            _buffer.Write(fragment, 0, fragment.Length);
            _offset += fragment.Length;
            if (IsComplete())
            {
                FragmentBytes = _buffer.ToArray();
            }
        }

        public bool IsComplete()
        {
            return _offset == _totalSize;
        }
    }
}
