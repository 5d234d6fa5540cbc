namespace SydaRio.FdtContainer.DbAdapter
{
    using System;
    using System.Collections.Generic;

    using SydaRio.FdtContainer.DbAdapter.Exceptions;

    using OEMFDTContainer.Runtime.Callbacks;

    /// <summary>
    /// Class representing the DTM instance data table
    /// </summary>
    internal class DTMInstanceData : DBRecord2, IDTMInstanceData
    {
        #region fields

        /// <summary>
        /// Collection of DTM instance data records
        /// </summary>
        private readonly SortedList<string, IDTMInstanceDataRecord> _dtmInstanceDataRecords;

        private readonly object _formatIdLock;

        /// <summary>
        /// The DTM information format ID
        /// </summary>
        private Guid _formatId;

        #endregion fields
        #region ctors

        /// <summary>
        /// Default constructor
        /// </summary>
        public DTMInstanceData()
        {
            _dtmInstanceDataRecords = new SortedList<string, IDTMInstanceDataRecord>();
            _formatIdLock = new object();
        }

        #endregion ctors

        #region IDTMInstanceData

        /// <summary>
        /// Returns the <see cref="IDTMInstanceDataRecord"/> with a given key (e.g. "DTM.xml")
        /// Throws <see cref="KeyNotFoundException"/> if an entry with the given key does not exist.
        /// </summary>
        public IDTMInstanceDataRecord this[string key]
        {
            get
            {
                try
                {
                    lock (((System.Collections.ICollection)_dtmInstanceDataRecords).SyncRoot)
                    {
                        return _dtmInstanceDataRecords[key];
                    }
                }
                catch (Exception ex)
                {
                    throw new Exceptions.KeyNotFoundException("key", ex);
                }
            }
        }

        /// <summary>
        /// Returns the <see cref="IDTMInstanceDataRecord"/> at a given index.
        /// Throws <see cref="IndexOutOfRangeException"/> if an entry with the given index does not exist.
        /// </summary>
        public IDTMInstanceDataRecord this[int index]
        {
            get
            {
                try
                {
                    lock (((System.Collections.ICollection)_dtmInstanceDataRecords).SyncRoot)
                    {
                        return _dtmInstanceDataRecords.Values[index];
                    }
                }
                catch (Exception ex)
                {
                    throw new Exceptions.IndexOutOfRangeException(DbAdapterResource.IndexOutOfRangeExceptionIndexOfDtmInstanceDataRecord, ex);
                }
            }
        }

        /// <summary>
        /// Get or set the format id.
        /// </summary>
        public Guid FormatId
        {
            get
            {
                return _formatId;
            }

            set
            {
                if (!IsLocked)
                {
                    throw new DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotSetDtmInstanceData);
                }

                lock (_formatIdLock)
                {
                    _formatId = value;
                }

                RaiseDataChangedEvent();
            }
        }

        /// <summary>
        /// Adds a new instance data record to the collection.
        /// </summary>
        /// <param name="key">The name.</param>
        /// <returns>Added record-object.</returns>
        public IDTMInstanceDataRecord AddRecord(string key)
        {
            lock (((System.Collections.ICollection)_dtmInstanceDataRecords).SyncRoot)
            {
                if (_dtmInstanceDataRecords.ContainsKey(key))
                {
                    throw new AddDTMInstanceDataRecordException(DbAdapterResource.AddDtmInstanceDataRecordExceptionDtmInstanceRecordExistsAlready);
                }

                if (!IsLocked)
                {
                    throw new DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotAddDtmInstanceData);
                }

                var newRecord = new DTMInstanceDataRecord(key);
                _dtmInstanceDataRecords.Add(key, newRecord);
                RaiseDataChangedEvent();
                return newRecord;
            }
        }

        /// <summary>
        /// Removes an instance data record from the collection.
        /// </summary>
        /// <param name="key">The name.</param>
        public void RemoveRecord(string key)
        {
            lock (((System.Collections.ICollection)_dtmInstanceDataRecords).SyncRoot)
            {
                if (!_dtmInstanceDataRecords.ContainsKey(key))
                {
                    throw new RemoveDTMInstanceDataRecordException(DbAdapterResource.RemoveDtmInstanceDataRecordExceptionDtmInstanceRecordDoesNotExist);
                }

                if (!IsLocked)
                {
                    throw new DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotRemoveDtmInstanceData);
                }

                _dtmInstanceDataRecords.Remove(key);
                RaiseDataChangedEvent();
            }
        }

        /// <summary>
        /// Gets the amount of records in collection.
        /// </summary>
        /// <returns>Amount of records in collection.</returns>
        public int Count()
        {
            return _dtmInstanceDataRecords.Count;
        }

        /// <summary>
        /// Check whether record exists.
        /// </summary>
        /// <param name="key">Key to check the existence of the record.</param>
        /// <returns>Value indicating whether a record with the given id exists.</returns>
        public bool DoesInstanceDataExist(string key)
        {
            lock (((System.Collections.ICollection)_dtmInstanceDataRecords).SyncRoot)
            {
                return _dtmInstanceDataRecords.ContainsKey(key);
            }
        }

        #endregion IDTMInstanceData

        #region internal methods

        /// <summary>
        /// Adds a new instance data record without locking checking to the collection.
        /// </summary>
        /// <param name="key">The id.</param>
        /// <returns>Added record-object.</returns>
        internal IDTMInstanceDataRecord InternalAddRecord(string key)
        {
            var newRecord = new DTMInstanceDataRecord(key);
            lock (((System.Collections.ICollection)_dtmInstanceDataRecords).SyncRoot)
            {
                _dtmInstanceDataRecords.Add(key, newRecord);
            }

            return newRecord;
        }

        /// <summary>
        /// Sets only the formatT ID without locking checking.
        /// </summary>
        /// <param name="formatId">The format ID.</param>
        internal void InternalSetFormatId(Guid formatId)
        {
            lock (_formatIdLock)
            {
                _formatId = formatId;
            }
        }

        #endregion internal methods
    }
}
