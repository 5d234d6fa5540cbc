/*
 * Copies engineering projects, their DTMs, DTM instance data and topology nodes between runtime
 * record objects and a database file, which is attached through a SqlConnection and read and
 * written with a LINQ to SQL context. Callers create the file from an embedded template, open the
 * connection, and then create, load, save or delete projects. The project create, load, save,
 * delete and close calls take _dbLock, and the private helpers take it again, which C#'s
 * re-entrant lock allows. Payloads are split across BinaryData and XmlData rows, grouped by an
 * owner Guid and ordered by Index. Saves and deletes only queue changes, and one SubmitChanges at
 * the end of SaveProject or DeleteProject commits them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Reflection;
using OEMFDTContainer.Runtime;
using OEMFDTContainer.Runtime.Callbacks;
using System.Data.Linq;
using System.IO;
using FrameSoft.FrameUtil;
using SydaRio.FdtContainer.DbAdapter.Database.DataCache;
using SydaRio.FdtContainer.DbAdapter.Exceptions;

namespace SydaRio.FdtContainer.DbAdapter.Database
{
    /// <summary>
    /// Responsible to load and save data.
    /// All methods must be thread safe.
    /// </summary>
    internal class DataManager : IDataManager, IDisposable
    {
        /// <summary>
        /// Set by OpenConnection. CloseConnection only closes it through the context and leaves the
        /// field assigned; DisposeResource later disposes it and clears it.
        /// </summary>
        private SqlConnection _connection;
        /// <summary>
        /// LINQ to SQL context built on _connection. It is null before OpenConnection succeeds and
        /// after CloseConnection or disposal, and most members dereference it without a check.
        /// </summary>
        private ProjectDatabase _projectDatabase;
        /// <summary>
        /// Guards _projectDatabase and both caches. Monitor locks are re-entrant, so a method that
        /// holds it can call helpers that lock it again on the same thread.
        /// </summary>
        private readonly object _dbLock;
        /// <summary>
        /// Snapshot of every BinaryData row, set only while LoadProject or LoadAllProjectData runs.
        /// While it is null, LoadBinaryData queries the database instead.
        /// </summary>
        private BinaryDataCache _binaryDataCache;
        /// <summary>
        /// Snapshot of every XmlData row, with the same lifetime as _binaryDataCache. LoadXmlData
        /// reads only this cache, so XML can be loaded only while one of the two load methods is
        /// running.
        /// </summary>
        private XmlDataCache _xmlDataCache;

        /// <summary>
        /// Only records the file name and access mode; no file or database work happens until
        /// CreateNewProjectFile or OpenConnection is called.
        /// </summary>
        public DataManager(string projectFileName, DataAccessModeEnum accessMode)
        {
            this.ProjectFileName = projectFileName;
            this.AccessMode = accessMode;
            _dbLock = new object();
        }

        /// <summary>
        /// Backstop for callers that never call Dispose. It releases the context and the connection
        /// through the same exception-swallowing path.
        /// </summary>
        ~DataManager()
        {
            this.DisposeResource();
        }

        public DataAccessModeEnum AccessMode { get; private set; }

        public string ProjectFileName { get; private set; }

        /// <summary>
        /// Starts from the global connection string held by OptionManager and overrides
        /// AttachDBFilename with the absolute project file path. A relative ProjectFileName is
        /// resolved against the current directory at the moment the property is read.
        /// </summary>
        public string ConnectionString
        {
            get
            {
                return new SqlConnectionStringBuilder(OptionManager.GetInstance().ConnectionString) { AttachDBFilename = Path.GetFullPath(this.ProjectFileName) }.ConnectionString;
            }
        }

        public IEnumerable<ProjectIdentity> Projects
        {
            get
            {
                // Returns null rather than an empty list while no connection is open.
                if (this._projectDatabase == null)
                {
                    return null;
                }
                
                lock (_dbLock)
                {
                    // ToList runs the query inside the lock, so the caller gets a detached
                    // snapshot that never touches the context later.
                    return _projectDatabase.Projects.Select(p => new ProjectIdentity(p.ProjectName, p.ProjectId)).ToList();
                }
            }
        }

        public void CreateNewProjectFile()
        {
            FileInfo projectFileInfo = new FileInfo(this.ProjectFileName);
            // The parent folder is created first; Directory.Create does nothing when the folder
            // already exists.
            projectFileInfo.Directory.Create();

            byte[] data;
            int dataLength;
            // The template database is an embedded resource. Its bytes are read fully into memory
            // before the target file is touched, so a missing or short resource leaves no file
            // behind.
            using (Stream fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("SydaRio.FdtContainer.DbAdapter.Database.Database.sdf"))
            {
                if (fileStream == null)
                {
                    throw new CreateProjectRecordException(DbAdapterResource.CreateProjectRecordExceptionCannotLoadDatabaseFileFromAssembly);
                }

                data = new byte[fileStream.Length];
                // A single Read may return fewer bytes than requested. That case is reported as a
                // failure and is not retried.
                dataLength = fileStream.Read(data, 0, (int)fileStream.Length);
                if (dataLength != fileStream.Length)
                {
                    throw new CreateProjectRecordException(DbAdapterResource.CreateProjectRecordExceptionLoadedDataLengthDoesNotMatchActualValue);
                }
            }

            try
            {
                // File.Create overwrites any existing file at this path. Any write error is
                // rethrown as CreateProjectRecordException, and the original exception is not
                // kept.
                using (FileStream newProjectFileStream = File.Create(ProjectFileName))
                {
                    newProjectFileStream.Write(data, 0, dataLength);
                }
            }
            catch(Exception)
            {
                throw new CreateProjectRecordException(DbAdapterResource.CreateProjectRecordExceptionCreateNewProjectFileFailed);
            }
        }

        public bool OpenConnection()
        {
            switch (this.AccessMode)
            {
                case DataAccessModeEnum.Read:
                case DataAccessModeEnum.ReadWrite:
                case DataAccessModeEnum.Incremental:
                    break;

                default:
                    break;
            }
            
            // The connection string is built here, so the project file path is resolved at open
            // time.
            this._connection = new SqlConnection(this.ConnectionString);
            try
            {
                // Only a SqlException is turned into a false result, after the half-built
                // connection is disposed and the field cleared. Other exceptions propagate.
                this._connection.Open();
            }
            catch (SqlException)
            {
                this._connection.Dispose();
                this._connection = null;

                return false;
            }

            lock (_dbLock)
            {
                // The context is created over the already-open connection, under the lock, so
                // readers never see a context without a connection.
                this._projectDatabase = new ProjectDatabase(this._connection);
            }
            
            return true;
        }

        public void CreateProject(ProjectIdentity projectIdentity)
        {
            lock (_dbLock)
            {
                // Throws when any existing project shares either the name or the Guid, so both
                // values must be unique across the file.
                if (this._projectDatabase.Projects.Any(p => p.ProjectName == projectIdentity.Name || p.ProjectId == projectIdentity.Id))
                {
                    throw new ArgumentException(DbAdapterResource.ProjectIdNotExist, "projectIdentity");
                }

                Project project = new Project()
                {
                    ProjectId = projectIdentity.Id,
                    ProjectName = projectIdentity.Name,
                };

                this._projectDatabase.Projects.InsertOnSubmit(project);
                // Unlike the save path, the insert is committed right away.
                this._projectDatabase.SubmitChanges();
            }
        }

        public void LoadProject(IProjectRecord2 projectRecord2, bool loadForSaveAs)
        {
            try
            {
                lock (_dbLock)
                {
                    // Both caches are filled with every payload row in the database, not just this
                    // project's. The per-record payload lookups below then read memory instead of
                    // querying.
                    this._binaryDataCache = new BinaryDataCache(this._projectDatabase.BinaryData.ToArray());
                    this._xmlDataCache = new XmlDataCache(this._projectDatabase.XmlData.ToArray());

                    // The row's numeric Id links DTMs and topology nodes to the project; the Guid
                    // string keys the project's own payload rows.
                    Project project = GetProjectByProjectId(projectRecord2.ProjectID);
                    this.LoadProjectData(projectRecord2 as ProjectRecord2);
                    this.LoadDtms(project.Id, projectRecord2.DTMTable, loadForSaveAs);
                    this.LoadTopologyNodes(project.Id, projectRecord2.TopologyTable);
                }
            }
            finally
            {
                // The caches are cleared even when loading fails. Any LoadBinaryData call made
                // afterwards queries the database again, including the lazy instance-data readers
                // that LoadDtms installs.
                lock (_dbLock)
                {
                    this._binaryDataCache = null;
                    this._xmlDataCache = null;
                }
            }
        }

        public void LoadAllProjectData(IProjectRecord2 projectRecord2)
        {
            try
            {
                lock (_dbLock)
                {
                    // Same caching as LoadProject. Any LoadBinaryData call made during
                    // LoadAllDtmData is therefore served from memory while the lock is held.
                    this._binaryDataCache = new BinaryDataCache(this._projectDatabase.BinaryData.ToArray());
                    this._xmlDataCache = new XmlDataCache(this._projectDatabase.XmlData.ToArray());

                    Project project = GetProjectByProjectId(projectRecord2.ProjectID);
                    this.LoadAllDtmData(project.Id, projectRecord2.DTMTable);
                }
            }
            finally
            {
                lock (_dbLock)
                {
                    this._binaryDataCache = null;
                    this._xmlDataCache = null;
                }
            }
        }

        public void SaveProject(IProjectRecord2 projectRecord2, bool saveAs)
        {
            lock (_dbLock)
            {
                // SaveProjectData runs first and throws if the row is missing or its Guid differs,
                // before any DTM or topology change is queued.
                Project project = GetProjectByProjectId(projectRecord2.ProjectID);
                this.SaveProjectData(project.Id, projectRecord2, saveAs);
                this.SaveDtms(project.Id, projectRecord2.DTMTable, saveAs);
                this.SaveTopologyNodes(project.Id, projectRecord2.TopologyTable, saveAs);
                // Everything the three helpers queued, including inserts, updates and deletes of
                // payload chunks, is committed in this single call.
                this._projectDatabase.SubmitChanges();
            }
        }

        public void DeleteProject(ProjectIdentity projectIdentity)
        {
            lock (_dbLock)
            {
                // The Guid is converted to a string because the lookup helper takes the string
                // form and parses it back.
                Project project = GetProjectByProjectId(projectIdentity.Id.ToString());
                // Children and all their payload rows are queued for deletion together with the
                // project row. All of it is committed by the SubmitChanges below.
                this.RemoveDtms(project);
                this.RemoveTopologyNodes(project);
                this.RemoveProjectData(project);
                this._projectDatabase.Projects.DeleteOnSubmit(project);
                this._projectDatabase.SubmitChanges();
            }
        }

        public void CloseConnection()
        {
            lock (_dbLock)
            {
                if (this._projectDatabase != null)
                {
                    // Closes and disposes the context and clears the field, so OpenConnection must
                    // run again before any project operation.
                    this._projectDatabase.Connection.Close();
                    this._projectDatabase.Dispose();
                    this._projectDatabase = null;
                }
            }
        }

        public void Dispose()
        {
            this.DisposeResource();

            // The finalizer is suppressed because the resources are already released.
            GC.SuppressFinalize(this);
        }

        #region Private Methods

        /// <summary>
        /// Releases the resources; a subclass can extend this to release resources of its own.
        /// </summary>
        protected void DisposeResource()
        {
            // Exceptions raised while disposing are swallowed, so neither Dispose nor the
            // finalizer throws from here.
            try
            {
                if (this._projectDatabase != null)
                {
                    this._projectDatabase.Dispose();
                    this._projectDatabase = null;
                }

                if (this._connection != null)
                {
                    this._connection.Dispose();
                    this._connection = null;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies everything from indexInSourceArray to the end as one segment and returns the new
        /// position, which is then data.Length. For example, 10 bytes read from index 4 give a
        /// 6-byte segment and a return value of 10. When nothing remains, newData is null and the
        /// index comes back unchanged.
        /// </summary>
        private static int GetBinaryDataSegment(byte[] data, int indexInSourceArray, out byte[] newData)
        {
            int length = data.Length - indexInSourceArray;
            if (length <= 0)
            {
                newData = null;
                return indexInSourceArray;
            }

            newData = new byte[length];
            Array.Copy(data, indexInSourceArray, newData, 0, length);
            indexInSourceArray += length;
            return indexInSourceArray;
        }

        /// <summary>
        /// String form of GetBinaryDataSegment: "abcdef" read from index 2 yields "cdef" and
        /// returns 6. An index at or past the end yields null.
        /// </summary>
        private static int GetStringDataSegment(string data, int indexInSource, out string newData)
        {
            int length = data.Length - indexInSource;
            if (length <= 0)
            {
                newData = null;
                return indexInSource;
            }

            newData = data.Substring(indexInSource, length);
            indexInSource += length;
            return indexInSource;
        }

        /// <summary>
        /// Builds a folder path from a fixed first folder name, applicationName and path, and
        /// creates the folder if it does not exist.
        /// </summary>
        private static string GetAbsolutePath(String applicationName, String path)
        {
            // Removes one leading ".\", "./", "\" or "/" so Path.Combine treats path as relative
            // instead of letting a rooted path discard the parts before it. For example, "\logs"
            // becomes "logs".
            if (path.StartsWith(".\\", StringComparison.OrdinalIgnoreCase) || path.StartsWith("./", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(2);
            }
            else if (path.StartsWith("\\", StringComparison.OrdinalIgnoreCase) || path.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                path = path.Substring(1);
            }

            string absolutePath = Path.Combine("SydaRio", applicationName);
            // Path.Combine returns applicationName alone when it is rooted, and then it is used as
            // is. Otherwise the folder is placed under a shared base directory.
            if (!Path.IsPathRooted(absolutePath))
            {
                string commonAppDir = null;
                // On OS major version 6 or higher, the base is Users\Public on the drive that
                // holds LocalApplicationData; a root of C:\ gives C:\Users\Public.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    string systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                    if (systemDrive != null)
                    {
                        commonAppDir = Path.Combine(systemDrive, Path.Combine("Users", "Public"));
                    }
                }

                // Used on older OS versions, or when no drive root could be taken from
                // LocalApplicationData.
                if (commonAppDir == null)
                {
                    commonAppDir = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                }
                absolutePath = Path.Combine(commonAppDir, absolutePath);
            }

            absolutePath = Path.Combine(absolutePath, path);
            if (!Directory.Exists(absolutePath))
            {
                Directory.CreateDirectory(absolutePath);
            }

            return absolutePath;
        }

        private Project GetProjectByProjectId(string projectId)
        {
            lock (_dbLock)
            {
                // new Guid throws FormatException for a malformed string, and First throws
                // InvalidOperationException when no project has the Guid. Callers therefore get an
                // exception, never null.
                Guid projectGuid = new Guid(projectId);
                return _projectDatabase.Projects.First(p => p.ProjectId == projectGuid);
            }
        }

        private void SaveDtms(int projectId, IDTMTable2 dtmTable2, bool saveAs)
        {
            // Works on a materialised list so RemoveSingleDtm can queue deletions while the loop
            // runs.
            List<DTM> existingDtms = this.CloneDtmListInProject(projectId);
            foreach (var dtm in existingDtms)
            {
                // A stored DTM of this project whose Guid is missing from the runtime table is
                // deleted together with its payload and instance data.
                if (!((DTMTable2)dtmTable2).DoesDtmIdExist(dtm.DTMId.ToString()))
                {
                    this.RemoveSingleDtm(dtm);
                }
            }

            // Every DTM still in the runtime table is then inserted or updated.
            for (int i = 0; i < dtmTable2.Count(); i++)
            {
                IDTMRecord2 dtm = dtmTable2[i];
                this.SaveSingleDtm(projectId, dtm, saveAs);
            }
        }
        
        private void SaveSingleDtm(int projectId, IDTMRecord2 dtm, bool saveAs)
        {
            lock (_dbLock)
            {
                Guid dtmGuid = new Guid(dtm.DTMID);
                Table<DTM> dtms = this._projectDatabase.DTMs;
                // With saveAs, existing rows are ignored and a new DTM row is inserted. Otherwise
                // a row with the same DTM Guid in this project is reused and only its FormatId is
                // updated.
                List<DTM> repeatDtmSource = saveAs ? new List<DTM>(0) : dtms.Where(d => d.DTMId == dtmGuid).Where(d => d.ProjectId == projectId).ToList();
                if (repeatDtmSource.Count == 0)
                {
                    DTM toAddDtm = new DTM()
                    {
                        DTMId = dtmGuid,
                        FormatId = dtm.InstanceData.FormatId,
                        ProjectId = projectId
                    };

                    dtms.InsertOnSubmit(toAddDtm);
                }
                else
                {
                    repeatDtmSource[0].FormatId = dtm.InstanceData.FormatId;
                }

                DTMRecord2 dtmRecord2 = (DTMRecord2)dtm;
                // Engineering data and custom attributes are keyed by the DTM Guid. They are
                // rewritten only on saveAs or when the record reports itself dirty.
                if (saveAs || dtmRecord2.IsDirty())
                {
                    // Save DTM Engineering Data
                    var dtmEngineeringData = dtmRecord2.GetEngineeringDataForSave();
                    SaveBinaryData(dtmGuid, dtmEngineeringData, saveAs);
                    var dtmCustomAttribute = dtmRecord2.GetCustomAttributesForSave();
                    SaveXmlData(dtmGuid, dtmCustomAttribute, saveAs);
                }

                // Instance-data rows are matched by DTM Guid alone, without the project. Any row
                // whose Key no longer exists in the record's instance data is deleted along with
                // its payload under its DataIndex.
                var oldDtmInstanceDataList = this._projectDatabase.DTMInstanceData.Where(data => data.Id == dtmGuid);
                foreach (var instanceData in oldDtmInstanceDataList)
                {
                    if (!((SydaRio.FdtContainer.DbAdapter.DTMInstanceData)dtm.InstanceData).DoesInstanceDataExist(instanceData.Key))
                    {
                        RemoveBinaryDataAndXmlData(instanceData.DataIndex);
                        this._projectDatabase.DTMInstanceData.DeleteOnSubmit(instanceData);
                    }
                }

                // Records still present are then inserted or updated.
                this.SaveDtmInstanceData(dtm, saveAs);
            }
        }

        private void SaveDtmInstanceData(IDTMRecord2 dtm, bool saveAs)
        {
            lock (_dbLock)
            {
                var dtmGuid = new Guid(dtm.DTMID);

                // Save DTM Instance Data
                IDTMInstanceData instanceDataTable = dtm.InstanceData;
                Table<DTMInstanceData> instanceDataDatabase = this._projectDatabase.DTMInstanceData;

                for (int i = 0; i < instanceDataTable.Count(); i++)
                {
                    // dataRecord is declared inside the loop, so each reader closure installed at
                    // the end of the iteration captures its own record. That reader queries by DTM
                    // Guid and Key, so it finds a newly inserted row only after SaveProject's
                    // SubmitChanges.
                    var dataRecord = instanceDataTable[i];
                    Guid newDataIndex;
                    // Matched by DTM Guid and Key unless saveAs. A new row gets a fresh DataIndex;
                    // an existing row keeps its DataIndex so its payload chunks stay linked.
                    var repeatDataSource = saveAs ? new List<DTMInstanceData>(0) : instanceDataDatabase.Where(r => r.Id == dtmGuid).Where(r => r.Key == dataRecord.Key).ToList();
                    if (repeatDataSource.Count == 0)
                    {
                        newDataIndex = Guid.NewGuid();
                        DTMInstanceData toAddInstanceData = new DTMInstanceData()
                        {
                            Id = dtmGuid,
                            Key = dataRecord.Key,
                            Descriptor = dataRecord.Descriptor,
                            DataIndex = newDataIndex,
                        };

                        instanceDataDatabase.InsertOnSubmit(toAddInstanceData);
                    }
                    else
                    {
                        repeatDataSource[0].Descriptor = dataRecord.Descriptor;
                        newDataIndex = repeatDataSource[0].DataIndex;
                    }

                    //save dtm instance data to local database
                    if (saveAs || ((DTMInstanceDataRecord)dataRecord).IsDirty())
                    {
                        // The value is written under DataIndex only on saveAs or when the record
                        // is dirty; clean records keep their stored chunks.
                        var dataByteArray = ((DTMInstanceDataRecord)dataRecord).InternalReadDataToSave();
                        SaveBinaryData(newDataIndex, dataByteArray, saveAs);
                    }

					((DTMInstanceDataRecord)dataRecord).InternalSetDataReader(
						() => { return LoadDtmInstanceData(dtmGuid, dataRecord.Key); }
						);
                }
            }
        }

        private void SaveProjectData(int projectId, IProjectRecord2 projectRecord2, bool saveAs)
        {
            lock (_dbLock)
            {
                // The project is found by its numeric Id. A missing row means CreateProject was
                // never called for it.
                var oldProjectSource = this._projectDatabase.Projects.Where(p => p.Id == projectId).ToList();
                if (oldProjectSource.Count == 0)
                {
                    throw new InvalidOperationException("Must create the project first.");
                }

                Project oldProject = oldProjectSource[0];
                // The stored Guid must match the record's ProjectID, so a record cannot overwrite
                // a different project that happens to share the numeric Id.
                if (oldProject.ProjectId.ToString() != projectRecord2.ProjectID)
                {
                    throw new ArgumentException("The project unique id changed.");
                }

                // The name is updated on every save, whether or not the record is dirty.
                oldProject.ProjectName = projectRecord2.ProjectName;

                // The project payload is keyed by the project Guid and rewritten only on saveAs or
                // when the record is dirty.
                if (saveAs || ((ProjectRecord2)projectRecord2).IsDirty())
                {
                    // Save project engineering data
                    var guid = new Guid(projectRecord2.ProjectID);
                    SaveBinaryData(guid, projectRecord2.LoadEngineeringData(), saveAs);
                    // save project custom attributes
                    SaveXmlData(guid, projectRecord2.LoadCustomAttributes(), saveAs);
                }
            }
        }

        private void SaveTopologyNodes(int projectId, ITopologyTable2 topologyTable2, bool saveAs)
        {
            Table<Topology> topology;
            lock (_dbLock)
            {
                topology = this._projectDatabase.TopologyNodes;
                // Unless saveAs, stored nodes of this project that are missing from the runtime
                // table are deleted together with their payload.
                List<Topology> nodeToRemove = saveAs ? new List<Topology>(0) : topology.Where(t => t.ProjectId == projectId).ToList();
                foreach (var tp in nodeToRemove)
                {
                    if (!((TopologyTable2)topologyTable2).DoesNodeIdExist(tp.NodeId.ToString()))
                    {
                        RemoveBinaryDataAndXmlData(tp.DataIndex);
                        topology.DeleteOnSubmit(tp);
                    }
                }

                for (int i = 0; i < topologyTable2.Count(); i++)
                {
                    var record = topologyTable2[i];
                    Topology node;
                    Guid nodeId = new Guid(record.NodeID);
                    // A new node gets a fresh DataIndex that keys its payload, while an existing
                    // node reuses its own. With saveAs, every node is inserted as a new row.
                    var repeatNodeSource = saveAs ? null : topology.Where(t => t.NodeId == nodeId).Where(t => t.ProjectId == projectId).FirstOrDefault();
                    if (repeatNodeSource == null)
                    {
                        node = new Topology()
                        {
                            NodeId = new Guid(record.NodeID),
                            DataIndex = Guid.NewGuid(),
                            ProjectId = projectId,
                        };

                        topology.InsertOnSubmit(node);
                    }
                    else
                    {
                        node = repeatNodeSource;
                    }

                    // Node payload is written under DataIndex, not NodeId, and only on saveAs or
                    // when the record is dirty.
                    if (saveAs || ((TopologyRecord2)record).IsDirty())
                    {
                        //save engineering data
                        byte[] engineeringData = record.LoadEngineeringData();
                        SaveBinaryData(node.DataIndex, engineeringData, saveAs);
                        //save common custom data
                        string customData = record.LoadCustomAttributes();
                        SaveXmlData(node.DataIndex, customData, saveAs);
                    }
                }
            }
        }

        private void SaveBinaryData(Guid id, byte[] data, bool saveAs)
        {
            var binaryData = this._projectDatabase.BinaryData;

            // With saveAs the old rows are ignored, so new chunks start at Index 0 and nothing
            // existing is deleted.
            List<BinaryData> oldData = saveAs ? new List<BinaryData>(0) : binaryData.Where(binData => binData.Id == id).OrderBy(binData => binData.Index).ToList();
            // A null array removes the payload entirely. An empty array also ends with no rows: no
            // segment is taken, so every old row is deleted and none is inserted.
            if (data == null)
            {
                binaryData.DeleteAllOnSubmit(oldData);
                return;
            }

            // nextIndex continues after the Index of the last reused row, so any inserted row
            // follows it in order.
            int nextIndex = 0;
            int indexInSource = 0;

            // Example: 10 bytes and old rows with Index 0, 1 and 2. Row 0 receives all 10 bytes,
            // indexInSource becomes 10, rows 1 and 2 are deleted, and the loop below inserts
            // nothing.
            foreach (var itemToUpdate in oldData)
            {
                if (data.Length - indexInSource > 0)
                {
                    byte[] newData;
                    indexInSource = GetBinaryDataSegment(data, indexInSource, out newData);
                    itemToUpdate.Data = new Binary(newData);
                    nextIndex = itemToUpdate.Index + 1;
                }
                else
                {
                    binaryData.DeleteOnSubmit(itemToUpdate);
                }
            }

            // Runs only when no old row took the data. For example, 10 bytes with no old rows
            // produce one inserted row with Index 0 and a new PrimaryKey.
            while (data.Length - indexInSource > 0)
            {
                byte[] newData;
                indexInSource = GetBinaryDataSegment(data, indexInSource, out newData);

                var binaryDataEntity = new BinaryData()
                {
                    Id = id,
                    Index = nextIndex,
                    Data = new Binary(newData),
                    PrimaryKey = Guid.NewGuid()
                };

                binaryData.InsertOnSubmit(binaryDataEntity);
                ++nextIndex;
            }
        }

        /// <summary>
        /// Same chunk rewrite as SaveBinaryData, applied to XML text. A null string deletes every
        /// old row; an empty string also deletes them and inserts none.
        /// </summary>
        private void SaveXmlData(Guid id, string data, bool saveAs)
        {
            var xmlData = this._projectDatabase.XmlData;

            List<XmlData> oldData = saveAs ? new List<XmlData>(0) : xmlData.Where(d => d.Id == id).OrderBy(d => d.Index).ToList();
            if (data == null)
            {
                xmlData.DeleteAllOnSubmit(oldData);
                return;
            }

            int nextIndex = 0;
            int indexInSource = 0;

            foreach (var itemToUpdate in oldData)
            {
                if (data.Length - indexInSource > 0)
                {
                    string newData;
                    indexInSource = GetStringDataSegment(data, indexInSource, out newData);
                    itemToUpdate.Data = newData;
                    nextIndex = itemToUpdate.Index + 1;
                }
                else
                {
                    xmlData.DeleteOnSubmit(itemToUpdate);
                }
            }

            while (data.Length - indexInSource > 0)
            {
                string newData;
                indexInSource = GetStringDataSegment(data, indexInSource, out newData);

                var xmlDataEntity = new XmlData()
                {
                    Id = id,
                    Index = nextIndex,
                    Data = newData,
                    PrimaryKey = Guid.NewGuid()
                };

                xmlData.InsertOnSubmit(xmlDataEntity);
                ++nextIndex;
            }
        }

        private void LoadProjectData(ProjectRecord2 projectRecord2)
        {
            lock (_dbLock)
            {
                // The project payload is keyed by the project Guid. A project with no binary
                // chunks, or only empty ones, gets null engineering data.
                Guid projectId = new Guid(projectRecord2.ProjectID);
                byte[] data = LoadBinaryData(projectId);
                projectRecord2.InternalSetEngineeringData(data);
                string xmlData = this.LoadXmlData(projectId);
                projectRecord2.InternalSetCustomAttributes(xmlData);
            }
        }

        private void LoadDtms(int projectId, IDTMTable2 dtmTable2, bool loadForSaveAs)
        {
            lock (_dbLock)
            {
                var dtms = this._projectDatabase.DTMs.Where(dtm => dtm.ProjectId == projectId);
                foreach (var dtmData in dtms)
                {
                    var dtmGuid = dtmData.DTMId;
                    
                    // Each stored DTM of the project is added to the runtime table under its Guid
                    // string and filled from the caches.
                    var dtmRecord2 = (DTMRecord2)dtmTable2.Add(dtmGuid.ToString());
                    var engineeringData = LoadBinaryData(dtmGuid);
                    dtmRecord2.SetEngineeringDataOnLoad(engineeringData);
                    var xmlData = this.LoadXmlData(dtmGuid);
                    dtmRecord2.SetCustomAttributesOnLoad(xmlData);

                    SydaRio.FdtContainer.DbAdapter.DTMInstanceData instanceData = (SydaRio.FdtContainer.DbAdapter.DTMInstanceData)dtmRecord2.InstanceData;
                    instanceData.InternalSetFormatId(dtmData.FormatId);
                    // Instance-data rows are matched by DTM Guid; each one becomes a record
                    // carrying its Key and Descriptor.
                    var instanceDataContext = this._projectDatabase.DTMInstanceData.Where(data => data.Id == dtmGuid);
                    foreach (var instanceDataContextItem in instanceDataContext)
                    {
                        var instanceDataRecord = (DTMInstanceDataRecord)instanceData.InternalAddRecord(instanceDataContextItem.Key);
                        instanceDataRecord.InternalSetDescriptor(instanceDataContextItem.Descriptor);

						// The reader defers loading the value and captures this iteration's DTM
						// Guid and record. When it is called after LoadProject returns, the caches
						// are cleared and it reads from the database.
						instanceDataRecord.InternalSetDataReader(
							()=> { return LoadDtmInstanceData(dtmGuid, instanceDataRecord.Key); }
							);

                        // For save-as, the value is read now while the binary cache is set and
                        // passed to WriteData, so the record holds it before the copy is saved.
                        if (loadForSaveAs)
                        {
                            byte[] dtmInstanceData = LoadDtmInstanceData(dtmGuid, instanceDataRecord.Key);
                            instanceDataRecord.WriteData(dtmInstanceData);
                        }
                    }
                }
            }
        }

        private void LoadAllDtmData(int projectId, IDTMTable2 dtmTable2)
        {
            lock (_dbLock)
            {
                // The DTM Guids are materialised so Contains runs in memory. Only runtime DTMs
                // that are also stored under this project are processed.
                var dtmsGuidList = this._projectDatabase.DTMs.Where(dtm => dtm.ProjectId == projectId).Select(dtm => dtm.DTMId).ToList();
                for (int i = 0; i < dtmTable2.Count(); i++)
                {
                    var dtm = dtmTable2[i];
                    Guid dtmGuid = new Guid(dtm.DTMID);
                    if (dtmsGuidList.Contains(dtmGuid))
                    {
                        for (int j = 0; j < dtm.InstanceData.Count(); j++)
                        {
                            ((DTMInstanceDataRecord)dtm.InstanceData[j]).InternalLoadDataForSaveAs();
                        }
                    }
                }
            }
        }

        private void LoadTopologyNodes(int projectId, ITopologyTable2 topologyTable2)
        {
            lock (_dbLock)
            {
                // Each stored node is added to the runtime table by NodeId, and its payload is
                // read under its DataIndex.
                var topology = this._projectDatabase.TopologyNodes.Where(t => t.ProjectId == projectId);
                foreach (var tp in topology)
                {
                    var record = (TopologyRecord2)topologyTable2.Add(tp.NodeId.ToString());
                    byte[] engineeringData = LoadBinaryData(tp.DataIndex);
                    record.InternalSetEngineeringData(engineeringData);
                    //load common custom data
                    string customData = this.LoadXmlData(tp.DataIndex);
                    record.InternalSetCustomAttributes(customData);
                }
            }
        }

        /// <summary>
        /// While a load is running, the answer comes from the full-table cache; otherwise it is
        /// queried from the database.
        /// </summary>
        private byte[] LoadBinaryData(Guid id)
        {
            if (_binaryDataCache == null)
            {
                return LoadBinaryDataFromDb(id);
            }
            else
            {
                return _binaryDataCache[id];
            }
        }

        private byte[] LoadBinaryDataFromDb(Guid id)
        {
            // Chunks are concatenated in Index order. For example, rows of 3 and 5 bytes give an
            // 8-byte array with the second chunk copied to offset 3.
            List<BinaryData> data = this._projectDatabase.BinaryData.Where(d => d.Id == id).OrderBy(d => d.Index).ToList();
            int length = 0;
            foreach (var item in data)
            {
                length += item.Data.Length;
            }

            // No rows, or rows that are all empty, give null rather than an empty array.
            if (length == 0)
            {
                return null;
            }

            byte[] readData = new byte[length];
            int start = 0;
            foreach (var item in data)
            {
                item.Data.ToArray().CopyTo(readData, start);
                start += item.Data.Length;
            }
            return readData;
        }
        
        private string LoadXmlData(Guid id)
        {
            // Reads only from the cache, so it must be called while LoadProject or
            // LoadAllProjectData has the cache set.
            return _xmlDataCache[id];
        }

        private byte[] LoadDtmInstanceData(Guid dtmId, string key)
        {
            lock (_dbLock)
            {
                // Matched by DTM Guid and Key. DbAdapter2Exception is thrown if no row exists;
                // otherwise the payload is loaded under the first match's DataIndex.
                var dtmInstanceDataSource = this._projectDatabase.DTMInstanceData.Where(r => r.Id == dtmId).Where(r => r.Key == key).ToList();
                if (dtmInstanceDataSource.Count == 0)
                {
                    throw new OEMFDTContainer.Runtime.Callbacks.Exceptions.DbAdapter2Exception("DTM instance data not found.");
                }

                var dataIndex = dtmInstanceDataSource[0].DataIndex;
                return LoadBinaryData(dataIndex);
            }
        }

        private void RemoveProjectData(Project project)
        {
            lock (_dbLock)
            {
                // The project's own payload is keyed by its Guid, not its numeric Id.
                RemoveBinaryDataAndXmlData(project.ProjectId);
            }
        }

        private void RemoveDtms(Project project)
        {
            // Uses a materialised copy so RemoveSingleDtm can queue deletions while the loop runs.
            var dtmList = CloneDtmListInProject(project.Id);
            foreach (var dtm in dtmList)
            {
                this.RemoveSingleDtm(dtm);
            }
        }

        private List<DTM> CloneDtmListInProject(int projectId)
        {
            lock (_dbLock)
            {
                // ToList materialises the rows. The list holds entities tracked by the context,
                // which can be passed straight to DeleteOnSubmit.
                return this._projectDatabase.DTMs.Where(dtm => dtm.ProjectId == projectId).ToList();
            }
        }

        private void RemoveSingleDtm(DTM dtm)
        {
            lock (_dbLock)
            {
                var dtmId = dtm.DTMId;
                // Each instance-data row is deleted with its payload under its DataIndex. Then the
                // DTM's own payload under its Guid and the DTM row are deleted. Nothing is
                // committed here.
                var dataList = this._projectDatabase.DTMInstanceData.Where(r => r.Id == dtmId).ToList();
                foreach (var data in dataList)
                {
                    RemoveBinaryDataAndXmlData(data.DataIndex);
                    this._projectDatabase.DTMInstanceData.DeleteOnSubmit(data);
                }

                RemoveBinaryDataAndXmlData(dtmId);
                this._projectDatabase.DTMs.DeleteOnSubmit(dtm);
            }
        }

        private void RemoveTopologyNodes(Project project)
        {
            lock (_dbLock)
            {
                // Each node is deleted with its payload under its DataIndex. The caller commits
                // the deletions.
                var list = this._projectDatabase.TopologyNodes.Where(t => t.ProjectId == project.Id).ToList();
                foreach (var tp in list)
                {
                    RemoveBinaryDataAndXmlData(tp.DataIndex);
                    this._projectDatabase.TopologyNodes.DeleteOnSubmit(tp);
                }
            }
        }

        private void RemoveBinaryDataAndXmlData(Guid id)
        {
            // Queues deletion of every chunk stored under id in both tables. It takes no lock
            // itself; every caller already holds _dbLock and commits with SubmitChanges.
            var binaryData = this._projectDatabase.BinaryData.Where(r => r.Id == id).ToList();
            this._projectDatabase.BinaryData.DeleteAllOnSubmit(binaryData);
            var xmlData = this._projectDatabase.XmlData.Where(r => r.Id == id).ToList();
            this._projectDatabase.XmlData.DeleteAllOnSubmit(xmlData);
        }

        #endregion
    }
}
