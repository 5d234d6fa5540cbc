/*
 * One index entry pairing a bitmap id with its GUID file name. It serializes itself through
 * `ISerializable` under the short keys "a" and "b", so the stored form depends on those keys
 * rather than on the property names.
 */
using System;
using System.Runtime.Serialization;
using OEMFDTContainer.Runtime.Callbacks;

namespace SydaRio.FdtContainer.DbAdapter
{
    [Serializable]
    public class DtmBitmapItem : ISerializable
    {
        #region Constants
        private const string BitmapIdId   = "a";
        private const string FileNameId   = "b";
        #endregion
        #region Constructors
        public DtmBitmapItem()
        {

        }

        /// <summary>
        /// Reads the same keys that `GetObjectData` writes; changing either key constant would stop
        /// existing index files from loading.
        /// </summary>
        protected DtmBitmapItem(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            BitmapId = (FdtImageId)info.GetValue(BitmapIdId, typeof(FdtImageId));
            FileName = (string)info.GetValue(FileNameId, typeof(string));
        }
        #endregion

        #region ISerializable Members
        public FdtImageId BitmapId { get; set; }

        public String FileName { get; set; }

        /// <summary>
        /// Virtual, so a derived entry can add its own values after these two.
        /// </summary>
        public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
                throw new ArgumentNullException("info");

            info.AddValue(BitmapIdId, BitmapId);
            info.AddValue(FileNameId, FileName);
        }

        #endregion
    }
}
