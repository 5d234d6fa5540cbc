/*
 * Wraps an InnerDbFile for a project database on a local fixed drive. CreateNew and read-write
 * opens work on the project file in place, while a read-only open first copies it to a temp file
 * and opens the copy. An instance opens at most once; Dispose releases the inner file and deletes
 * the temp file.
 */
using System;
using System.IO;
using OEMFDTContainer.Runtime;

namespace SydaRio.FdtContainer.DbAdapter.FileOperation
{
    internal class LocalDbFile : IDbFile
    {
        private readonly string _filePath;
        private readonly string _tempPath;
        private InnerDbFile _innerDbFile;

        public LocalDbFile(string filePath)
        {
            _filePath = filePath;
            // GetTempFileName creates an empty file at once, so Dispose deletes it even if nothing
            // was opened.
            _tempPath = Path.GetTempFileName();
        }

        /// <summary>
        /// Usable only after CreateNew or OpenFile has set the inner file and before Dispose.
        /// </summary>
        public IDataManager DbConnection
        {
            get
            {
                if (_innerDbFile == null)
                {
                    throw new InvalidOperationException("No existing connection, please create or open a project first.");
                }
                return _innerDbFile.DbConnection;
            }
        }

        public void CreateNew()
        {
            if (_innerDbFile != null)
            {
                throw new InvalidOperationException("The DbFile was already openned.");
            }

            _innerDbFile = new InnerDbFile(_filePath);
            _innerDbFile.CreateNew();
        }

        public bool OpenFile(DataAccessModeEnum dataAccessMode)
        {
            if (_innerDbFile != null)
            {
                throw new InvalidOperationException("The DbFile was already openned.");
            }

            if (dataAccessMode == DataAccessModeEnum.ReadOnly)
            {
                // Overwrites the empty temp file; the inner file then works on this copy, so saves
                // through it never reach the project file.
                File.Copy(_filePath, _tempPath, true);
                _innerDbFile = new InnerDbFile(_tempPath);
            }
            else
            {
                _innerDbFile = new InnerDbFile(_filePath);
            }

            return _innerDbFile.OpenFile(dataAccessMode);
        }

        public void SaveFile()
        {
            _innerDbFile.SaveFile();
        }

        public ProjectFileState GetProjectFileState()
        {
            // A separate InnerDbFile on the project path, disposed right away, so no prior open is
            // needed.
            using (var innerDbFile = new InnerDbFile(_filePath))
            {
                return innerDbFile.GetProjectFileState();
            }
        }

        public void Dispose()
        {
            if (_innerDbFile != null)
            {
                _innerDbFile.Dispose();
                _innerDbFile = null;
            }

            if (File.Exists(_tempPath))
            {
                var info = new FileInfo(_tempPath);

                // Clears the read-only attribute first, since deleting a read-only file fails.
                if (info.IsReadOnly)
                {
                    File.SetAttributes(_tempPath, FileAttributes.Normal);
                }

                info.Delete();
            }
        }
    }
}
