namespace SydaRio.FdtContainer.DbAdapter
{
    using System;
    using System.Collections.Generic;

    using SydaRio.FdtContainer.DbAdapter.Exceptions;

    using OEMFDTContainer.Runtime.Callbacks;

    /// <summary>
    /// Class containing all DTMRecords in the DTM container.
    /// </summary>
    internal class DTMTable2 : IDTMTable2
    {
        #region fields

        /// <summary>
        /// List of DTMRecord's. All records within the DTM container.
        /// </summary>
        private readonly SortedList<string, IDTMRecord2> _dtmRecords;

        #endregion fields
        #region ctors

        /// <summary>
        /// Initializes a new instance of the <see cref="DTMTable2"/> class.
        /// </summary>
        public DTMTable2()
        {
            _dtmRecords = new SortedList<string, IDTMRecord2>();
        }

        #endregion ctors

        #region IDtmTable

        /// <summary>
        /// Returns the <see cref="IDTMRecord2"/> with the given key (DTMID). Throws <see cref="KeyNotFoundException"/>
        /// if an entry with the given key does not exist.
        /// </summary>
        public IDTMRecord2 this[string dtmId]
        {
            get
            {
                try
                {
                    lock (((System.Collections.ICollection)_dtmRecords).SyncRoot)
                    {
                        return _dtmRecords[dtmId];
                    }
                }
                catch (Exception ex)
                {
                    throw new Exceptions.KeyNotFoundException("DTM ID", ex);
                }
            }
        }

        /// <summary>
        /// Returns the <see cref="IDTMRecord2"/> object by its index number. Throws
        /// <see cref="IndexOutOfRangeException"/> if such an entry does not exist.
        /// </summary>
        public IDTMRecord2 this[int index]
        {
            get
            {
                try
                {
                    lock (((System.Collections.ICollection)_dtmRecords).SyncRoot)
                    {
                        return _dtmRecords.Values[index];
                    }
                }
                catch (Exception ex)
                {
                    throw new Exceptions.IndexOutOfRangeException(DbAdapterResource.IndexOutOfRangeExceptionIndexOfDtmRecordInDtmTable, ex);
                }
            }
        }

        /// <summary>
        /// Adds a DTM record.
        /// </summary>
        /// <param name="dtmId">The DTM ID.</param>
        /// <returns>a new <see cref="DTMRecord2"/>.</returns>
        public IDTMRecord2 Add(string dtmId)
        {
            lock (((System.Collections.ICollection)_dtmRecords).SyncRoot)
            {
                if (_dtmRecords.ContainsKey(dtmId))
                {
                    throw new AddDTMRecordException(DbAdapterResource.AddDtmRecordExceptionDtmRecordWithGivenIdAlreadyExists);
                }

                DTMRecord2 newRecord = new DTMRecord2(dtmId);
                _dtmRecords.Add(dtmId, newRecord);
                return newRecord;
            }
        }

        public void RemoveDTM(string dtmId)
        {
            lock (((System.Collections.ICollection)_dtmRecords).SyncRoot)
            {
                if (!_dtmRecords.ContainsKey(dtmId))
                {
                    throw new RemoveDTMRecordException(DbAdapterResource.RemoveDtmRecordExceptionCouldNotRemoveANotExistingRecord);
                }

                var lockTestRecord = _dtmRecords[dtmId];
                if (lockTestRecord != null && lockTestRecord.IsLocked)
                {
                    throw new RemoveLockedRecordException(DbAdapterResource.RemoveLockedRecordExceptionLockedEntryCouldNotBeRemoved);
                }

                _dtmRecords.Remove(dtmId);
            }
        }

        /// <summary>
        /// Gets the amount of records in collection.
        /// </summary>
        /// <returns>Amount of records in collection.</returns>
        public int Count()
        {
            return _dtmRecords.Count;
        }

        /// <summary>
        /// Check whether record exists.
        /// </summary>
        /// <param name="dtmId">DTM Id to check the existence of the record.</param>
        /// <returns>Value indicating whether a record with the given id exists.</returns>
        public bool DoesDtmIdExist(string dtmId)
        {
            lock (((System.Collections.ICollection)_dtmRecords).SyncRoot)
            {
                return _dtmRecords.ContainsKey(dtmId);
            }
        }

        #endregion IDtmTable
    }
}
