/*
 * Handles a project database on a non-local path through a local temp copy while holding a
 * FileStream on the remote file. OpenFile copies the remote bytes into the temp file and the inner
 * file opens that copy; SaveFile saves it and writes the whole copy back over the remote file. The
 * remote stream stays open until Dispose, so its share mode governs what other processes may do
 * meanwhile.
 */
using System;
using System.IO;
using OEMFDTContainer.Runtime;

namespace SydaRio.FdtContainer.DbAdapter.FileOperation
{
    internal class RemoteDbFile : IDbFile
    {
        private readonly string _remoteFile;
        private readonly string _tempPath;
        private FileStream _remoteStream;
        private InnerDbFile _innerDbFile;

        public RemoteDbFile(string remoteFile)
        {
            _remoteFile = remoteFile;
            _tempPath = Path.GetTempFileName();
        }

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

            // FileMode.Create truncates any existing remote file; the new database is built in the
            // temp file and reaches the remote file only on SaveFile.
            _remoteStream = new FileStream(_remoteFile, FileMode.Create, FileAccess.ReadWrite, FileShare.Read);
            _innerDbFile = new InnerDbFile(_tempPath);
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
                // Read-only access shares ReadWrite, letting others keep writing, whereas
                // read-write access lets others only read.
                _remoteStream = new FileStream(_remoteFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            }
            else
            {
                _remoteStream = new FileStream(_remoteFile, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            }

            // Runs after the stream opens at position 0 and before the inner file opens the temp
            // path, so the whole remote file is copied first.
            LoadRemoteFileToLocal();

            _innerDbFile = new InnerDbFile(_tempPath);
            return _innerDbFile.OpenFile(dataAccessMode);
        }

        public void SaveFile()
        {
            if (_innerDbFile == null)
            {
                throw new InvalidOperationException("Not DbFile openned.");
            }

            _innerDbFile.SaveFile();

            // Comes after the inner save so the saved state of the temp file is what gets written
            // back.
            StoreLocalFileToRemote();
        }

        public ProjectFileState GetProjectFileState()
        {
            using (var innerDbFile = new InnerDbFile(_remoteFile))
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

            if (_remoteStream != null)
            {
                _remoteStream.Dispose();
                _remoteStream = null;
            }

            if (File.Exists(_tempPath))
            {
                // Clears only the read-only bit, keeping other attributes, so File.Delete can
                // remove the file.
                File.SetAttributes(_tempPath, File.GetAttributes(_tempPath) & ~FileAttributes.ReadOnly);
                File.Delete(_tempPath);
            }
        }

        private void LoadRemoteFileToLocal()
        {
            using (var localStream = new FileStream(_tempPath, FileMode.Create, FileAccess.Write))
            {
                _remoteStream.CopyTo(localStream);
            }
        }

        private void StoreLocalFileToRemote()
        {
            using (var fileStream = new FileStream(_tempPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Convert.ToInt32 throws OverflowException if the temp file exceeds Int32.MaxValue
                // bytes.
                var size = Convert.ToInt32(fileStream.Length);
                var bytes = new byte[size];
                fileStream.Read(bytes, 0, size);
                // Trims the remote file first, so writing a 4096-byte copy over an 8192-byte
                // remote file leaves exactly 4096 bytes.
                _remoteStream.SetLength(size);
                _remoteStream.Seek(0, SeekOrigin.Begin);
                _remoteStream.Write(bytes, 0, size);
                _remoteStream.Flush();
            }
        }
    }
}
