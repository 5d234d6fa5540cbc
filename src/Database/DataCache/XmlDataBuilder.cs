/*
 * Does for text what BinaryDataBuilder does for bytes: fragments are keyed by Index and
 * concatenated in ascending order on the first read of Value, after which Register can no longer
 * be used.
 */
using System.Collections.Generic;

namespace SydaRio.FdtContainer.DbAdapter.Database.DataCache {
    internal class XmlDataBuilder {
        private SortedList<int, string> _clips;
        private bool _updated;
        private string _value;

        public XmlDataBuilder() {
            _clips = new SortedList<int, string>();
            _updated = false;
        }

        public string Value {
            get {
                if (!_updated) {
                    UpdateValue();
                    _updated = true;
                }

                return _value;
            }
        }

        public void Register(XmlData clip) {
            _clips.Add(clip.Index, clip.Data);
        }

        private void UpdateValue() {
            // string.Concat treats null fragments as empty.
            _value = _clips.Count == 1 ? _clips.Values[0] : string.Concat(_clips.Values);
            _clips = null;
        }
    }
}
