/*
 * Tracks one project's lifecycle through a private States value and the list of ProjectRecord2
 * instances handed out for it. Each open session gets one record, and save-as adds userless
 * temporary records. Create and Open add records through CreateNewRecord, which also advances the
 * state. Disposing a record comes back through its Disposing event to DisposeRecord, which either
 * removes the record or detaches its user, and may return the state to DbOnly. Save, SaveAs and
 * Delete branch on the state, and SaveAs on a DbOnly project needs LoadForSaveAs first to bring a
 * record into memory.
 */
namespace SydaRio.FdtContainer.DbAdapter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using OEMFDTContainer.Runtime;

    /// <summary>
    /// Each ProjectItem represents a database project, and has a collection of ProjectRecord2.
    /// <remarks>
    /// All operations of ProjectItem are thread safe.
    /// </remarks>
    /// </summary>
    internal class ProjectItem
    {
        /// <summary>
        /// Shared with every record this item creates; its name and Id become the record's
        /// ProjectName and ProjectID.
        /// </summary>
        private readonly ProjectIdentity _projectIdentity;
        /// <summary>
        /// Records currently held. A record with a null User is either a temporary save-as record
        /// or one whose user was detached, and Opened ignores both kinds.
        /// </summary>
        private readonly List<ProjectRecord2> _records;
        private readonly object _recordsLock;
        /// <summary>
        /// Passed unchanged to each ProjectRecord2, which derives its bulk data folder from it.
        /// </summary>
        private readonly string _bulkDataPath;
        /// <summary>
        /// WaitToCreate becomes MemoryOnly on the first record. MemoryOnly becomes DbOnly or
        /// DbAndMemory after Save or SaveAs. DbOnly becomes DbAndMemory when a record is added and
        /// falls back when the last one is disposed. Deleted is final.
        /// </summary>
        private States _state;

        /// <summary>
        /// Used for projects already listed in the database, so it starts in DbOnly with nothing
        /// loaded.
        /// </summary>
        public ProjectItem(ProjectIdentity projectIdentity, string bulkDataPath)
        {
            _projectIdentity = projectIdentity;
            _bulkDataPath = bulkDataPath;
            _state = States.DbOnly;

            _records = new List<ProjectRecord2>();
            _recordsLock = new object();
        }

        /// <summary>
        /// Used for a project being created; it gets a new identity and stays in WaitToCreate until
        /// Create adds its first record.
        /// </summary>
        public ProjectItem(string name, string bulkDataPath)
        {
            _projectIdentity = new ProjectIdentity(name);
            _bulkDataPath = bulkDataPath;
            _state = States.WaitToCreate;

            _records = new List<ProjectRecord2>();
            _recordsLock = new object();
        }

        public string Name
        {
            get
            {
                return _projectIdentity.Name;
            }
        }

        /// <summary>
        /// True only while some record still has a user, so temporary records and a closed
        /// MemoryOnly record with a detached user do not count.
        /// </summary>
        public bool Opened
        {
            get
            {
                lock (_recordsLock)
                {
                    return _records.Any(r => r.User != null);
                }
            }
        }

        /// <summary>
        /// Both states mean the project exists in the database; ProjectManager uses this to decide
        /// whether a delete must wait until the next save.
        /// </summary>
        public bool InDatabase
        {
            get
            {
                return _state == States.DbOnly || _state == States.DbAndMemory;
            }
        }

        /// <summary>
        /// Allowed once per new item, because CreateNewRecord then moves the state to MemoryOnly
        /// and a second call fails this check. The creator always gets read/write access.
        /// </summary>
        public ProjectRecord2 Create(UserInformation userInformation)
        {
            if (_state != States.WaitToCreate)
            {
                throw new InvalidOperationException("Cannot perform Create on an exist project.");
            }

            return CreateNewRecord(userInformation, DataAccessModeEnum.RW);
        }

        /// <summary>
        /// Open a project.
        /// </summary>
        /// <param name="dataManager"></param>
        /// <param name="userInformation"></param>
        /// <param name="dataAccessMode"></param>
        /// <param name="competitiveUser">User who has grabbed this project to blocking the operation</param>
        /// <returns></returns>
        /// <remarks>
        ///  First we need to check whether this project can be open.
        ///     * if this project is opened now, check current access modes:
        ///         * if all opened accesses are readonly, we can open it anyway;
        ///         * if the access is about to be rw, check whether users who are access it rw are the same user. 
        ///         * otherwise return null, and set the competitive user.
        ///     * if this project is not opened, set the opened user to this user.
        ///
        /// When exceptions are thrown, we need to restore the data to the original one by ourself,
        /// because the calling assemblies may not catch the exception and even if they did, they could not fix the exception.
        /// </remarks>
        public ProjectRecord2 Open(IDataManager dataManager, UserInformation userInformation, DataAccessModeEnum dataAccessMode, out UserInformation[] competitiveUser)
        {
            ProjectRecord2 record;
            lock (_recordsLock)
            {
                // A refusal leaves the record list and state untouched and reports the competing
                // users through the out parameter. Holding the lock keeps another open from
                // passing the check before this record is added.
                if (!OpenAccessValid(userInformation, dataAccessMode, out competitiveUser))
                {
                    return null;
                }

                // This adds the record and moves DbOnly to DbAndMemory before any data is loaded.
                record = CreateNewRecord(userInformation, dataAccessMode);
            }

            try
            {
                dataManager.LoadProject(record, false);
            }
            catch (OEMFDTContainer.Runtime.Callbacks.Exceptions.DbAdapter2Exception)
            {
                // Undoes the add. The record is removed first; disposing it then raises Disposing,
                // whose handler finds it gone and, if no records remain, returns the state to
                // DbOnly. Other exception types propagate with the record still registered.
                lock (_recordsLock)
                {
                    _records.Remove(record);
                }

                record.Dispose();
                return null;
            }

            return record;
        }

        /// <summary>
        /// Makes sure each project has a record holding its full data in memory, so SaveAs has
        /// something to write to the new file.
        /// </summary>
        public void LoadForSaveAs(IDataManager dataManager)
        {
            switch (_state)
            {
                case States.WaitToCreate:
                case States.DbOnly:
                    // waiting for create or never being loaded, load a temp record
                    CreateTemporaryRecordForSaveAs(dataManager);
                    break;
                case States.DbAndMemory:
                    // The save record is the single non-readonly record, either read/write or
                    // temporary. With only readonly sessions open it is null, and a temporary
                    // record is loaded instead.
                    ProjectRecord2 saveRecord = GetTheSaveRecord();
                    if (saveRecord == null)
                    {
                        // loaded a exist project, but has not opened yet, load a temp record
                        CreateTemporaryRecordForSaveAs(dataManager);
                    }
                    else
                    {
                        // opened.
                        dataManager.LoadAllProjectData(saveRecord);
                    }

                    break;
                case States.Deleted:
                    throw new InvalidOperationException("Cannot operate deleted project.");
                case States.MemoryOnly:
                    // just do nothing, memory data is up-to-date.
                    break;
            }
        }

        /// <summary>
        /// Writes in-memory changes to the current database; a DbOnly project has nothing in memory
        /// and is skipped.
        /// </summary>
        public void Save(IDataManager dataManager)
        {
            switch (_state)
            {
                case States.WaitToCreate:
                    throw new InvalidOperationException("Please invoke Create first.");
                case States.MemoryOnly:
                    // A MemoryOnly project has never been written, so its database entry is
                    // created first. SaveProject with saveAs true throws if no writable record
                    // exists.
                    dataManager.CreateProject(_projectIdentity);
                    SaveProject(dataManager, true);
                    // Userless records are done once written, and removing them decides the new
                    // state. Example: a project created and then closed has one detached record,
                    // which is removed, so the state becomes DbOnly. If its creator still has it
                    // open, the record stays and the state is DbAndMemory.
                    CleanUpTemporaryRecords();

                    // memory data saved!
                    _state = _records.Count == 0 ? States.DbOnly : States.DbAndMemory;
                    break;
                case States.DbAndMemory:
                    // With only readonly records open, GetTheSaveRecord returns null and nothing
                    // is written.
                    SaveProject(dataManager, false);
                    break;
                case States.Deleted:
                    throw new InvalidOperationException("Cannot operate deleted project.");
                case States.DbOnly:
                    // no change
                    break;
            }
        }

        /// <summary>
        /// Writes every project into a newly opened file, so even projects already stored in a
        /// database are created again there.
        /// </summary>
        public void SaveAs(IDataManager dataManager)
        {
            switch (_state)
            {
                case States.WaitToCreate:
                    throw new InvalidOperationException("Please invoke Create first.");
                case States.MemoryOnly:
                    dataManager.CreateProject(_projectIdentity);
                    SaveProject(dataManager, true);
                    CleanUpTemporaryRecords();

                    // memory data saved!
                    _state = _records.Count == 0 ? States.DbOnly : States.DbAndMemory;
                    break;
                case States.DbOnly:
                    // A project that was never loaded has no data in memory to copy.
                    throw new InvalidOperationException("Please invoke Load For Save As first.");
                case States.DbAndMemory:
                    dataManager.CreateProject(_projectIdentity);
                    SaveProject(dataManager, true);
                    CleanUpTemporaryRecords();

                    // memory data saved!
                    _state = _records.Count == 0 ? States.DbOnly : States.DbAndMemory;
                    break;
                case States.Deleted:
                    throw new InvalidOperationException("Cannot operate deleted project.");
            }
        }

        /// <summary>
        /// Only projects with no live records can be deleted: DbOnly removes the database entry,
        /// and MemoryOnly just discards its closed record.
        /// </summary>
        public void Delete(IDataManager dataManager)
        {
            switch (_state)
            {
                case States.WaitToCreate:
                    throw new InvalidOperationException("Cannot delete a not created project.");
                case States.DbOnly:
                    dataManager.DeleteProject(_projectIdentity);
                    _state = States.Deleted;
                    break;
                // CreateNewRecord refuses to add a record in MemoryOnly, so this state holds
                // exactly one record and checking the first is enough.
                case States.MemoryOnly:
                    // memory only can be deleted only if it is not opened.
                    if (_records[0].User != null)
                    {
                        throw new InvalidOperationException("Cannot delete a not closed project.");
                    }

                    _records.Clear();
                    _state = States.Deleted;
                    break;
                case States.DbAndMemory:
                    // A loaded project must have all its records disposed, which drops it back to
                    // DbOnly, before it can be deleted.
                    throw new InvalidOperationException("Cannot delete a not closed project.");
                case States.Deleted:
                    throw new InvalidOperationException("Cannot operate deleted project.");
            }
        }

        /// <summary>
        /// Do Clean up
        /// </summary>
        /// <param name="record"></param>
        private void HandleProjectRecord2Disposing(ProjectRecord2 record)
        {
            // Unsubscribing first means a second Dispose of the same record does not reach
            // DisposeRecord again.
            record.Disposing -= this.HandleProjectRecord2Disposing;
            DisposeRecord(record);
        }

        /// <summary>
        /// Returns true at once when nobody has the project open, so temporary records never block
        /// an open.
        /// </summary>
        private bool OpenAccessValid(UserInformation userInformation, DataAccessModeEnum accessMode, out UserInformation[] competitiveUsers)
        {
            // not opened, open now.
            if (!this.Opened)
            {
                // leave competitive user null.
                competitiveUsers = null;
                return true;
            }

            lock (_recordsLock)
            {
                // Filled with every record's user, including nulls from temporary records,
                // whenever the project is already opened, even if the open is then allowed.
                competitiveUsers = _records.Select(r => r.User).ToArray();

                // Example: user A has the project open readonly. B asking for readonly or for RW
                // passes both checks and gets true. Once B holds it RW, A asking for anything fails
                // the next check, and B asking for RW again fails the one after it.
                List<ProjectRecord2> rwRecords = _records.Where(r => r.AccessMode == DataAccessModeEnum.RW).ToList();

                // a rw record exists, and the users are not the same one.
                if (rwRecords.Count != 0 && rwRecords[0].User != userInformation)
                {
                    return false;
                }

                // a rw record is opening and the access mode is about to be rw
                if (accessMode == DataAccessModeEnum.RW && rwRecords.Count != 0)
                {
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Records can only be created from WaitToCreate, DbOnly or DbAndMemory, and the state is
        /// advanced before the record exists.
        /// </summary>
        private ProjectRecord2 CreateNewRecord(UserInformation userInformation, DataAccessModeEnum accessMode)
        {
            // change state
            switch (_state)
            {
                case States.WaitToCreate:
                    _state = States.MemoryOnly;
                    break;
                case States.MemoryOnly:
                    throw new InvalidOperationException("The project has not saved yet.");
                case States.DbOnly:
                    _state = States.DbAndMemory;
                    break;
                case States.Deleted:
                    throw new InvalidOperationException("Cannot operate deleted project.");
            }

            // create record
            var record = new ProjectRecord2(_projectIdentity, userInformation, accessMode, _bulkDataPath);
            // Ownership hand-off: record is set to null once it is in the list, so the finally
            // block disposes it only if subscribing or adding failed.
            try
            {
                record.Disposing += this.HandleProjectRecord2Disposing;

                lock (_recordsLock)
                {
                    _records.Add(record);
                }

                var result = record;
                record = null;
                return result;
            }
            finally
            {
                if (record != null)
                {
                    record.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs when a record raises Disposing and decides, from the state, whether the record
        /// leaves memory.
        /// </summary>
        private void DisposeRecord(ProjectRecord2 record)
        {
            switch (_state)
            {
                case States.WaitToCreate:
                    throw new InvalidOperationException("Dispose a not created record");
                // Dropping the only record of a never-saved project would lose its data, so only
                // the user is removed. The record stays for Save and for Delete's closed check.
                case States.MemoryOnly:
                    // detach user only! we can reopen this record later.
                    _records[0].DetachUser();
                    break;
                case States.DbOnly:
                    throw new InvalidOperationException("Dispose a not loaded record");
                case States.DbAndMemory:
                    lock (_recordsLock)
                    {
                        _records.Remove(record);

                        // Once the last record goes, the project counts as unloaded again and
                        // becomes deletable.
                        if (_records.Count == 0)
                        {
                            _state = States.DbOnly;
                        }
                    }

                    break;
                case States.Deleted:
                    // Do nothing
                    break;
            }
        }

        /// <summary>
        /// With saveAs true a writable or temporary record is required; for a plain save, a missing
        /// one simply means nothing to write.
        /// </summary>
        private void SaveProject(IDataManager dataManager, bool saveAs)
        {
            var record = GetTheSaveRecord();
            if (saveAs && record == null)
            {
                throw new InvalidOperationException("Save as a not loaded project.");
            }

            if (record != null)
            {
                dataManager.SaveProject(record, saveAs);
            }
        }

        /// <summary>
        /// Find the unique saving record, including: normal record or temp record.
        /// </summary>
        /// <returns></returns>
        private ProjectRecord2 GetTheSaveRecord()
        {
            lock (_recordsLock)
            {
                // Temporary records count as writable here, because only Readonly is excluded.
                var rwRecord = _records.Where(r => r.AccessMode != DataAccessModeEnum.Readonly).ToList();
                switch (rwRecord.Count)
                {
                    case 0:
                        return null;
                    case 1:
                        return rwRecord[0];
                    // More than one read/write or temporary record is treated as an error.
                    default:
                        throw new OEMFDTContainer.Runtime.Callbacks.Exceptions.DbAdapter2Exception("We do NOT support multi-read-record at current version, here should never reach.");
                }
            }
        }

        /// <summary>
        /// The temporary record has no user, so it does not make the project opened and
        /// CleanUpTemporaryRecords removes it after a save. Like any record, it still advances the
        /// state; a failed load removes and disposes it again, as Open does.
        /// </summary>
        private void CreateTemporaryRecordForSaveAs(IDataManager dataManager)
        {
            var record = CreateNewRecord(null, DataAccessModeEnum.Temp);
            try
            {
                dataManager.LoadProject(record, true);
            }
            catch
            {
                lock (_recordsLock)
                {
                    _records.Remove(record);
                }

                record.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Clean up temporary records.
        /// </summary>
        private void CleanUpTemporaryRecords()
        {
            lock (_recordsLock)
            {
                // Removes every userless record, both temporary ones and MemoryOnly records whose
                // user was detached.
                _records.RemoveAll(r => r.User == null);
            }
        }

        private enum States
        {
            WaitToCreate,
            MemoryOnly,
            DbOnly,
            DbAndMemory,
            Deleted,
        }
    }
}
