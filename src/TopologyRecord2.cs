/*
 * Holds the engineering data bytes and custom attributes string of one topology node, identified
 * by NodeID. The public Save methods require the record to be locked, set the shared dirty flag
 * and raise the data changed event after releasing their lock. The internal setters store values
 * read from the database and clear the flag without checks or events, so IsDirty reports whether
 * either value changed since the last load.
 */
namespace SydaRio.FdtContainer.DbAdapter
{
    using OEMFDTContainer.Runtime.Callbacks;

    internal class TopologyRecord2 : DBRecord2, ITopologyRecord2
    {
        private readonly object _engineeringDataLock;
        private readonly object _customAttributesDataLock;
        private byte[] _engineeringData;
        private string _customAttributesData;
        /// <summary>
        /// One flag for both values: either Save method sets it, and either internal setter clears
        /// it.
        /// </summary>
        private bool _isDirty;

        public TopologyRecord2(string nodeId)
        {
            this.NodeID = nodeId;

            _engineeringDataLock = new object();
            _customAttributesDataLock = new object();

            // new TopologyRecord2 means new data, so set the flag "IsDirty" to true
            _isDirty = true;
        }

        public string NodeID { get; private set; }

        #region ITopologyRecord2

        /// <summary>
        /// Throws DataRecordNotLockedException before touching any data when the record is not
        /// locked.
        /// </summary>
        public void SaveEngineeringData(byte[] engineeringData)
        {
            if (!this.IsLocked)
            {
                throw new Exceptions.DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotSaveTopologyEngineeringData);
            }

            lock (_engineeringDataLock)
            {
                _engineeringData = engineeringData;

                // There are new data in the _engineeringData (just set), set the flag "IsDirty" to true
                _isDirty = true;
            }

            RaiseDataChangedEvent();
        }

        /// <summary>
        /// Returns the stored array reference itself, read without the lock.
        /// </summary>
        public byte[] LoadEngineeringData()
        {
            return _engineeringData;
        }

        public void SaveCustomAttributes(string customAttributesData)
        {
            if (!this.IsLocked)
            {
                throw new Exceptions.DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotSaveTopologyCustomAttributes);
            }

            lock (_customAttributesDataLock)
            {
                _customAttributesData = customAttributesData;

                // There are new data in the _customAttributesData (just set), set the flag "IsDirty" to true
                _isDirty = true;
            }

            RaiseDataChangedEvent();
        }

        public string LoadCustomAttributes()
        {
            return _customAttributesData;
        }

        #endregion

        /// <summary>
        /// Query whether the topology data changed since last writing to database.
        /// </summary>
        /// <returns></returns>
        internal bool IsDirty()
        {
            return _isDirty;
        }

        /// <summary>
        /// Used when loading from the database, so it skips the lock check and the change event.
        /// </summary>
        internal void InternalSetEngineeringData(byte[] data)
        {
            lock (_engineeringDataLock)
            {
                _engineeringData = data;

                // Current saved in the database (from the DB), set the flag "IsDirty" to false
                _isDirty = false;
            }
        }

        internal void InternalSetCustomAttributes(string customAttributesData)
        {
            lock (_customAttributesDataLock)
            {
                _customAttributesData = customAttributesData;

                // Current saved in the database (from the DB), set the flag "IsDirty" to false
                _isDirty = false;
            }
        }
    }
}
