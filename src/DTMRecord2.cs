namespace SydaRio.FdtContainer.DbAdapter
{
    using SydaRio.FdtContainer.DbAdapter.Exceptions;

    using OEMFDTContainer.Runtime.Callbacks;

    /// <summary>
    /// Class of the entries in the DTM collection
    /// </summary>
    internal class DTMRecord2 : DBRecord2, IDTMRecord2
    {
        #region fields

        /// <summary>
        /// Instance data table
        /// </summary>
        private readonly IDTMInstanceData _dtmInstanceData;

        private readonly object _engineeringDataLock;

        private readonly object _customAttributesLock;

        /// <summary>
        /// The Custom Attributes XML data
        /// </summary>
        private string _customAttributes;

        /// <summary>
        /// The Engineering data XML document
        /// </summary>
        private byte[] _engineeringData;

        /// <summary>
        /// Flag that is set to true when XML documents are new or changed
        /// </summary>
        private bool _isDirty;

        #endregion fields
        #region ctors

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="dtmId">DTM ID</param>
        public DTMRecord2(string dtmId)
        {
            DTMID = dtmId;
            _dtmInstanceData = new DTMInstanceData();
            _engineeringDataLock = new object();
            _customAttributesLock = new object();
            _customAttributes = string.Empty;
            _isDirty = true;
        }

        #endregion ctors

        #region IDtmRecord2

        /// <summary>
        /// Gets the DTM ID
        /// </summary>
        public string DTMID { get; private set; }

        /// <summary>
        /// Gets the instance data table for the DTM
        /// </summary>
        public IDTMInstanceData InstanceData
        {
            get
            {
                return _dtmInstanceData;
            }
        }

        /// <summary>
        /// Saves the Engineering data XML into the container
        /// </summary>
        /// <param name="engineeringData">The XML data</param>
        public void SaveEngineeringData(byte[] engineeringData)
        {
            if (!IsLocked)
            {
                throw new DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotWriteEngineeringData);
            }

            lock (_engineeringDataLock)
            {
                _engineeringData = engineeringData;
                _isDirty = true;
            }

            RaiseDataChangedEvent();
        }

        /// <summary>
        /// Loads the Engineering data XML from the container
        /// </summary>
        /// <returns>The Engineering data XML</returns>
        public byte[] LoadEngineeringData()
        {
            return _engineeringData;
        }

        /// <summary>
        /// Saves the Custom Attributes XML data into the container
        /// </summary>
        /// <param name="customAttributesData">The XML data</param>
        public void SaveCustomAttributes(string customAttributesData)
        {
            if (!IsLocked)
            {
                throw new DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotWriteCustomAttributes);
            }

            lock (_customAttributesLock)
            {
                _customAttributes = customAttributesData;
                _isDirty = true;
            }

            RaiseDataChangedEvent();
        }

        /// <summary>
        /// Loads the Custom Attributes XML data from the container
        /// </summary>
        /// <returns>The Custom Attributes XML data</returns>
        public string LoadCustomAttributes()
        {
            return _customAttributes;
        }

        #endregion IDtmRecord2

        #region internal methods

        internal bool IsDirty()
        {
            return _isDirty;
        }

        /// <summary>
        /// Sets the Engineering data used on load without locking checks and resets <see cref="_isDirty"/> to <c>false</c>.
        /// </summary>
        /// <param name="data">The XML data</param>
        internal void SetEngineeringDataOnLoad(byte[] data)
        {
            lock (_engineeringDataLock)
            {
                _engineeringData = data;
                _isDirty = false;
            }
        }

        internal byte[] GetEngineeringDataForSave()
        {
            return _engineeringData;
        }

        /// <summary>
        /// Sets the Custom Attributes data used on load without locking checks and resets <see cref="_isDirty"/> to <c>false</c>.
        /// </summary>
        /// <param name="customAttributesData">The XML data</param>
        internal void SetCustomAttributesOnLoad(string customAttributesData)
        {
            lock (_customAttributesLock)
            {
                _customAttributes = customAttributesData;
                _isDirty = false;
            }
        }

        internal string GetCustomAttributesForSave()
        {
            return _customAttributes;
        }

        #endregion internal methods
    }
}
