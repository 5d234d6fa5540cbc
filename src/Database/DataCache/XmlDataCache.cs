/*
 * Groups XML text rows by Id, one builder per Id, and returns the joined text through the indexer,
 * or null for an Id that had no rows.
 */
using System.Collections.Generic;

namespace SydaRio.FdtContainer.DbAdapter.Database.DataCache {
    internal class XmlDataCache {
        private readonly Dictionary<System.Guid, XmlDataBuilder> _datas;

        public XmlDataCache(IEnumerable<XmlData> data) {
            _datas = new Dictionary<System.Guid, XmlDataBuilder>();
            LoadDatas(data);
        }

        public string this[System.Guid id] {
            get {
                XmlDataBuilder b;
                return _datas.TryGetValue(id, out b) ? b.Value : null;
            }
        }

        private void LoadDatas(IEnumerable<XmlData> data) {
            // Rows of one Id may arrive in any order; the builder sorts them by Index.
            foreach (var d in data) {
                var id = d.Id;
                XmlDataBuilder b;

                if (!_datas.TryGetValue(id, out b)) {
                    b = new XmlDataBuilder();
                    _datas.Add(id, b);
                }

                b.Register(d);
            }
        }
    }
}
