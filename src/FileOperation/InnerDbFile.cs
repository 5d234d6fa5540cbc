/*
 * Wraps a project database file. CreateNew and OpenFile open a Database.DataManager connection on
 * it, and GetProjectFileState checks whether the file can be used read/write, only read, or not at
 * all. The check runs only on a fresh instance. If the file cannot be opened in place, it is
 * copied to a temporary file and _filePath is switched to the copy, so later calls on the same
 * instance use that copy. Dispose closes any connection and deletes the temporary copy.
 */
namespace SydaRio.FdtContainer.DbAdapter.FileOperation
{
    using System;
    using System.IO;
    using OEMFDTContainer.Runtime;

    internal class InnerDbFile : IDbFile
    {
        /// <summary>
        /// Set only by CopyAsTempFile; File.Exists returns false for null, so Dispose deletes
        /// nothing otherwise.
        /// </summary>
        private string _tempPath;
        private string _filePath;
        private IDataManager _dbConnection;

        internal InnerDbFile(string filePath)
        {
            _filePath = filePath;
        }

        public IDataManager DbConnection
        {
            get
            {
                return _dbConnection;
            }
        }

        /// <summary>
        /// The file is created through the data manager before the connection is opened.
        /// </summary>
        public void CreateNew()
        {
            _dbConnection = new Database.DataManager(_filePath, DataAccessModeEnum.RW);
            _dbConnection.CreateNewProjectFile();
            _dbConnection.OpenConnection();
        }

        public bool OpenFile(DataAccessModeEnum dataAccessMode)
        {
            _dbConnection = new Database.DataManager(_filePath, dataAccessMode);
            return _dbConnection.OpenConnection();
        }

        /// <summary>
        /// Disposes the connection and then reopens it on the same DataManager instance.
        /// </summary>
        public void SaveFile()
        {
            _dbConnection.Dispose();
            _dbConnection.OpenConnection();
        }

        /// <summary>
        /// Checks in order: file-level access, an exclusive read/write connection, a readonly
        /// connection, then a readonly connection on a temporary copy. Example: a file that another
        /// process holds for writing but that can still be read gives ReadOnly at the file level.
        /// The exclusive connection then fails, the readonly one succeeds, and the result is
        /// ReadOnly.
        /// </summary>
        public ProjectFileState GetProjectFileState()
        {
            if (_dbConnection != null)
            {
                throw new InvalidOperationException("Please use a new instance of this class to check the project sate.");
            }

            // A ReadOnly result here does not return early; the exclusive connection test still
            // decides whether the file is Valid.
            var remoteFileState = this.GetRemoteFileState(_filePath);
            if (remoteFileState == ProjectFileState.Invalid)
            {
                return ProjectFileState.Invalid;
            }

            // Query whether the access mode is aquirable.
            if (this.CanConnectProjectUseExclusiveMode())
            {
                return ProjectFileState.Valid;
            }

            if (ProjectFileState.ReadOnly == this.ConnectProjectUseReadonlyMode(_filePath))
            {
                return ProjectFileState.ReadOnly;
            }

            // Last attempt: the copy in the temp folder may open when the original does not, and
            // the result then describes the copy.
            this.CopyAsTempFile();

            // Query whether the temp file (_tempPath) corrupted or cannot be connected.
            return this.ConnectProjectUseReadonlyMode(_filePath);
        }

        private bool CanConnectProjectUseExclusiveMode()
        {
            using (var dataManager = new Database.DataManager(_filePath, DataAccessModeEnum.RW))
            {
                if (dataManager.OpenConnection())
                {
                    dataManager.CloseConnection();
                    return true;
                }

                return false;
            }
        }

        private ProjectFileState ConnectProjectUseReadonlyMode(string filePath)
        {
            using (var dataManager = new Database.DataManager(filePath, DataAccessModeEnum.Readonly))
            {
                if (dataManager.OpenConnection())
                {
                    dataManager.CloseConnection();
                    return ProjectFileState.ReadOnly;
                }

                return ProjectFileState.Invalid;
            }
        }

        private void CopyAsTempFile()
        {
            _tempPath = Path.GetTempFileName();
            File.Copy(_filePath, _tempPath, true);
            _filePath = _tempPath;
        }

        private ProjectFileState GetRemoteFileState(string filePath)
        {
            try
            {
                // Asking for read/write while sharing only read fails with
                // UnauthorizedAccessException or IOException when the file is read-only or already
                // in use.
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.Read))
                {
                    stream.Close();
                }

                return ProjectFileState.Valid;
            }
            catch (SystemException systemException)
            {
                if (systemException is UnauthorizedAccessException ||
                    systemException is IOException)
                {
                    try
                    {
                        // Retries read-only while allowing others to write; if that fails too, the
                        // file is Invalid.
                        using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            stream.Close();
                        }

                        return ProjectFileState.ReadOnly;
                    }
                    catch (Exception)
                    {
                        return ProjectFileState.Invalid;
                    }
                }
                else
                {
                    // Other SystemExceptions propagate unchanged.
                    throw;
                }
            }
        }

        public void Dispose()
        {
            if (_dbConnection != null)
            {
                _dbConnection.CloseConnection();
                _dbConnection = null;
            }

            if (File.Exists(_tempPath))
            {
                var tempFile = new FileInfo(_tempPath);
                // File.Copy carries over the source's read-only attribute, and deleting a
                // read-only file fails, so the attribute is cleared first.
                if (tempFile.IsReadOnly)
                {
                    File.SetAttributes(_tempPath, FileAttributes.Normal);
                }
                
                tempFile.Delete();
            }
        }
    }
}
