/*
 * Holds one session's view of a project: identity, user, access mode, a DTM table, a topology
 * table, the engineering data bytes and the custom attributes XML. The public Save methods accept
 * data only while the record is locked (IsLocked, from DBRecord2), mark it dirty and raise the
 * data changed event. The Internal setters store values read from the database and clear the dirty
 * flag. Dispose does no cleanup of its own; it only raises Disposing, so the owning ProjectItem
 * can remove the record or detach its user.
 */
namespace SydaRio.FdtContainer.DbAdapter
{
    using System;
    using System.IO;
    using OEMFDTContainer.Runtime;
    using OEMFDTContainer.Runtime.Callbacks;

    /// <summary>
    /// Delegate which is used to trigger events in case of disposing this instance.
    /// </summary>
    /// <param name="record">Corresponding project record.</param>
    internal delegate void ProjectRecord2Disposing(ProjectRecord2 record);

    internal class ProjectRecord2 : DBRecord2, IProjectRecord2
    {
        private readonly object _projectDataLock;
        private readonly object _customAttributesLock;
        private byte[] _projectData;
        private string _customAttributes;
        /// <summary>
        /// Shared by engineering data and custom attributes: either Save method sets it, and either
        /// Internal setter clears it.
        /// </summary>
        private bool _isDirty;

        public ProjectRecord2(ProjectIdentity projectIdentity, UserInformation userInformation, DataAccessModeEnum dataAccessMode, string bulkDataPath)
        {
            // ProjectID must be set before BuildBulkDataRootPath runs, because that method appends
            // it to the path.
            this.ProjectName = projectIdentity.Name;
            this.ProjectID = projectIdentity.Id.ToString();
            this.AccessMode = dataAccessMode;
            // ProjectItem passes a null user for temporary save-as records.
            this.User = userInformation;

            this.BulkDataRootPath = BuildBulkDataRootPath(bulkDataPath);
            this.DTMTable = new DTMTable2();
            this.TopologyTable = new TopologyTable2();

            _projectDataLock = new object();
            _customAttributesLock = new object();

            // new ProjectRecord2 means new data, so set the flag "IsDirty" to true
            _isDirty = true;
        }

        public event ProjectRecord2Disposing Disposing;

        //
        // Collection of project meta data provided by the database adapter.
        //
        public UserInformation User { get; private set; }

        public DataAccessModeEnum AccessMode { get; private set; }

        public string ProjectName { get; private set; }

        public string ProjectID { get; private set; }

        public string BulkDataRootPath { get; private set; }

        #region IProjectRecord2

        public IDTMTable2 DTMTable { get; private set; }

        public ITopologyTable2 TopologyTable { get; private set; }

        public void SaveEngineeringData(byte[] projectData)
        {
            if (!this.IsLocked)
            {
                throw new Exceptions.DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotSaveProjectEngineeringData);
            }

            lock (_projectDataLock)
            {
                _projectData = projectData;

                // There are new data in the _projectData (just set), set the flag "IsDirty" to true
                _isDirty = true;
            }

            // Raised after the lock is released, so handlers do not run while it is held.
            RaiseDataChangedEvent();
        }

        /// <summary>
        /// Returns the stored array reference itself, read without the lock.
        /// </summary>
        public byte[] LoadEngineeringData()
        {
            return _projectData;
        }

        public void SaveCustomAttributes(string xmlCustomAttributes)
        {
            if (!this.IsLocked)
            {
                throw new Exceptions.DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotSaveProjectCustomAttributes);
            }

            lock (_customAttributesLock)
            {
                _customAttributes = xmlCustomAttributes;

                // There are new data in the _customAttributes (just set), set the flag "IsDirty" to true
                _isDirty = true;
            }

            RaiseDataChangedEvent();
        }

        public string LoadCustomAttributes()
        {
            return _customAttributes;
        }

        #endregion
        #region IDBRecord2

        /// <summary>
        /// Only raises Disposing; ProjectItem's handler unsubscribes itself, so a second call does
        /// not reach it.
        /// </summary>
        public void Dispose()
        {
            this.InvokeDisposing();
        }

        #endregion
        #region Internal

        /// <summary>
        /// Query whether the project data changed since last writing to database.
        /// </summary>
        /// <returns></returns>
        public bool IsDirty()
        {
            return _isDirty;
        }

        /// <summary>
        /// Clears the user so the record no longer counts as opened; throws if it is already
        /// detached.
        /// </summary>
        public void DetachUser()
        {
            if (this.User == null)
            {
                throw new InvalidOperationException("The record has no user at the moment.");
            }

            this.User = null;
        }

        /// <summary>
        /// Used when loading from the database, so it skips the lock check and the change event.
        /// </summary>
        public void InternalSetEngineeringData(byte[] data)
        {
            lock (_projectDataLock)
            {
                _projectData = data;

                // Current saved in the database (from the DB), set the flag "IsDirty" to false
                _isDirty = false;
            }
        }

        /// <summary>
        /// Sets custom attributes data.
        /// </summary>
        /// <param name="customAttributesData"></param>
        public void InternalSetCustomAttributes(string customAttributesData)
        {
            lock (_customAttributesLock)
            {
                _customAttributes = customAttributesData;

                // Current saved in the database (from the DB), set the flag "IsDirty" to false
                _isDirty = false;
            }
        }

        #endregion

        private void InvokeDisposing()
        {
            var handler = this.Disposing;
            if (handler != null)
            {
                handler(this);
            }
        }

        /// <summary>
        /// Example: a bulk path of C:\Bulk with ProjectID 42 gives C:\Bulk\42; an empty or relative
        /// path gives null.
        /// </summary>
        private string BuildBulkDataRootPath(string bulkDataPath)
        {
            if (string.IsNullOrEmpty(bulkDataPath))
            {
                return null;
            }
            if (!Path.IsPathRooted(bulkDataPath))
            {
                return null;
            }

            return Path.Combine(bulkDataPath, this.ProjectID);
        }
    }
}
