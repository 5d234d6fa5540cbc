/*
 * Collects numbered binary fragments of one record and, on the first read of Value, joins them in
 * ascending index order into one cached array; the fragment list is then dropped, so Register must
 * not be called after that read.
 */
using System.Collections.Generic;

namespace SydaRio.FdtContainer.DbAdapter.Database.DataCache {
    internal class BinaryDataBuilder {
        private SortedList<int, byte[]> _clips;
        private bool _updated;
        private byte[] _value;

        public BinaryDataBuilder() {
            _clips = new SortedList<int, byte[]>();
            _updated = false;
        }

        public byte[] Value {
            get {
                if (!_updated) {
                    UpdateValue();
                    _updated = true;
                }

                return _value;
            }
        }

        public void Register(BinaryData clip) {
            // A repeated Index makes SortedList.Add throw.
            _clips.Add(clip.Index, clip.Data.ToArray());
        }

        private static byte[] Merge(IList<byte[]> clips) {
            var count = clips.Count;
            var size = 0;

            for (var i = 0; i < count; i++) {
                var c = clips[i];
                size += c.Length;
            }

            if (size == 0) {
                return null;
            }

            var b = new byte[size];
            var idx = 0;

            // Example: fragments of lengths 3 and 5 give an 8-byte array, with the second copied
            // in from offset 3.
            for (var i = 0; i < count; i++) {
                var c = clips[i];
                c.CopyTo(b, idx);
                idx += c.Length;
            }

            return b;
        }

        private void UpdateValue() {
            // A single fragment is returned as it is, even when empty, while several empty ones
            // give null.
            _value = _clips.Count == 1 ? _clips.Values[0] : Merge(_clips.Values);
            _clips = null;
        }
    }
}
