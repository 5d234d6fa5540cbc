/*
 * Groups binary rows by Id into one builder per Id at construction, so each record's fragments are
 * assembled only when first requested through the indexer.
 */
using System.Collections.Generic;

namespace SydaRio.FdtContainer.DbAdapter.Database.DataCache {
    internal class BinaryDataCache {
        private readonly Dictionary<System.Guid, BinaryDataBuilder> _datas;

        public BinaryDataCache(IEnumerable<BinaryData> data) {
            _datas = new Dictionary<System.Guid, BinaryDataBuilder>();
            LoadDatas(data);
        }

        public byte[] this[System.Guid id] {
            get {
                BinaryDataBuilder b;
                // An Id with no rows gives null; later reads of the same Id return the array built
                // on the first read.
                return _datas.TryGetValue(id, out b) ? b.Value : null;
            }
        }

        private void LoadDatas(IEnumerable<BinaryData> data) {
            foreach (var d in data) {
                var id = d.Id;
                BinaryDataBuilder b;

                if (!_datas.TryGetValue(id, out b)) {
                    b = new BinaryDataBuilder();
                    _datas.Add(id, b);
                }

                b.Register(d);
            }
        }
    }
}
