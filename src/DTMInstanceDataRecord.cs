namespace SydaRio.FdtContainer.DbAdapter
{
    using OEMFDTContainer.Runtime.Callbacks;

    /// <summary>
    /// Class representing an entry in the DTM instance data table
    /// </summary>
    internal class DTMInstanceDataRecord : IDTMInstanceDataRecord
    {
        #region fields

        private readonly object _dataLock;

        private readonly object _descriptorLock;

        /// <summary>
        /// The binary data that has already been read from the file 
        /// or is to be written to the file (<see cref="_isDirty"/> is true)
        /// </summary>
        private byte[] _data;

        /// <summary>
        /// XML descriptor data
        /// </summary>
        private string _descriptor;

        /// <summary>
        /// true if the data is held in memory; false if it is to be read from the file
        /// </summary>
        private bool _isDirty;

        /// <summary>
        /// Invoked for loading data from file
        /// </summary>
        private DtmInstanceDataReader _dataReader;

        #endregion fields
        #region ctors

        /// <summary>
        /// Default constructor
        /// </summary>
        /// <param name="key">Key of the record (e.g. "DTM.xml")</param>
        public DTMInstanceDataRecord(string key)
        {
            Key = key;
            _dataLock = new object();
            _descriptorLock = new object();
            _isDirty = true;
        }

        #endregion ctors
        #region IDTMInstanceDataRecord

        /// <summary>
        /// Gets or sets the XML descriptor data
        /// </summary>
        public string Descriptor
        {
            get
            {
                return _descriptor;
            }

            set
            {
                lock (_descriptorLock)
                {
                    _descriptor = value;
                }
            }
        }

        /// <summary>
        /// Gets the key of the record (e.g. "DTM.xml")
        /// </summary>
        public string Key { get; private set; }

        /// <summary>
        /// Reads the content of this entry in the instance data collection
        /// </summary>
        /// <returns>The binary content</returns>
        public byte[] ReadData()
        {
            lock (_dataLock)
            {
                return _isDirty ? _data : _dataReader.Invoke();
            }
        }

        /// <summary>
        /// Writes new content to this entry in the instance data collection
        /// </summary>
        /// <param name="data">The new content</param>
        public void WriteData(byte[] data)
        {
            lock (_dataLock)
            {
                _data = data;
                _isDirty = true;
            }
        }

        #endregion IDTMInstanceDataRecord

        #region internal methods

        internal bool IsDirty()
        {
            return _isDirty;
        }

        internal void InternalSetDataReader(DtmInstanceDataReader reader)
        {
            lock (_dataLock)
            {
                _dataReader = reader;
                _isDirty = false;
            }
        }

        internal void InternalLoadDataForSaveAs()
        {
            lock (_dataLock)
            {
                if (!_isDirty)
                {
                    _data = _dataReader.Invoke();
                }
            }
        }

        internal byte[] InternalReadDataToSave()
        {
            lock (_dataLock)
            {
                var data = _data;
                _data = null;
                _isDirty = false;
                return data;
            }
        }

        internal void InternalSetDescriptor(string descriptor)
        {
            lock (_descriptorLock)
            {
                _descriptor = descriptor;
            }
        }

        #endregion internal methods
    }
}
