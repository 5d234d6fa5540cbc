namespace SydaRio.FdtContainer.DbAdapter
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Drawing;
    using System.IO;

    using SydaRio.FdtContainer.DbAdapter.Exceptions;

    using OEMFDTContainer.Runtime.Callbacks;

    /// <summary>
    /// Represents the record that stores data about the DTM catalog in the FDT catalog supplier.
    /// </summary>
    internal class DTMCatalogRecord : DBRecord2, IDtmCatalogRecord3, IDisposable, IDtmCatalogRecordStream
    {
        #region fields

        private readonly object _dtmCatalogueContentLock;
        private readonly string _dtmCatalogueLocation;
        private readonly DTMCatalogBitmaps _bitmaps;

        #endregion fields
        #region ctors

        public DTMCatalogRecord(string dtmCatalogueLocation)
        {
            _dtmCatalogueLocation = dtmCatalogueLocation;
            _bitmaps = new DTMCatalogBitmaps(dtmCatalogueLocation);

            string path = Path.GetDirectoryName(dtmCatalogueLocation);
            if (path != null && !Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            _dtmCatalogueContentLock = new object();
        }

        #endregion ctors

        #region IDisposable

        public void Dispose()
        {
        }

        #endregion IDisposable

        #region IDtmCatalogRecord2 methods

        /// <summary>
        /// Load the catalog document from a file to a string.
        /// </summary>
        /// <returns>String content that is the contents of the FDT catalog record.</returns>
        [SuppressMessage("Microsoft.Naming", "CA1719:ParameterNamesShouldNotMatchMemberNames", MessageId = "Load")]
        public string Load()
        {
            if (!File.Exists(_dtmCatalogueLocation))
            {
                return string.Empty;
            }

            return File.ReadAllText(_dtmCatalogueLocation);
        }

        /// <summary>
        /// Save the catalog document, including string content, to a file.
        /// </summary>
        /// <param name="content">The FDT catalog document content to save.</param>
        public void Save(string content)
        {
            if (!IsLocked)
            {
                throw new DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotSaveDtmCatalog);
            }

            lock (_dtmCatalogueContentLock)
            {
                RemoveReadonlyAttributeOfCatalogFile();
                File.WriteAllText(_dtmCatalogueLocation, content);
            }

            RaiseDataChangedEvent();
        }

        /// <summary>
        /// Save the catalog icons.
        /// </summary>
        /// <param name="icons">A collection of <see cref="DTMCatalogIcon"/>s.</param>
        public void SaveIcons(ReadOnlyCollection<DTMCatalogIcon> icons)
        {
            if (icons == null)
            {
                throw new ArgumentNullException("icons");
            }

            if (!IsLocked)
            {
                throw new DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotSaveDtmCatalog);
            }

            DTMCatalogIcons catalogIcons = new DTMCatalogIcons(_dtmCatalogueLocation);
            catalogIcons.SaveIcons(icons);
        }

        /// <summary>
        /// Load the catalog icons.
        /// </summary>
        /// <returns>A collection of <see cref="DTMCatalogIcon"/>s.</returns>
        [SuppressMessage("Microsoft.Naming", "CA1719:ParameterNamesShouldNotMatchMemberNames", MessageId = "Load")]
        public ReadOnlyCollection<DTMCatalogIcon> LoadIcons()
        {
            DTMCatalogIcons catalogIcons = new DTMCatalogIcons(_dtmCatalogueLocation);

            return catalogIcons.LoadIcons();
        }

        /// <summary>
        /// Clears all catalog icons.
        /// </summary>
        public void ClearAllIcons()
        {
            DTMCatalogIcons catalogIcons = new DTMCatalogIcons(_dtmCatalogueLocation);
            catalogIcons.ClearAllIcons();
        }

        /// <summary>
        /// Saves all catalog bitmaps.
        /// </summary>
        /// <param name="bitmaps">A collection of bitmaps.</param>
        public void SaveBitmaps(ReadOnlyCollection<DtmCatalogBitmap> bitmaps)
        {
            _bitmaps.SaveBitmaps(bitmaps);
        }

        /// <summary>
        /// Clears all catalog bitmaps.
        /// </summary>
        public void ClearAllBitmaps()
        {
            _bitmaps.ClearAllBitmaps();
        }

        /// <summary>
        /// Loads all catalog bitmap informations.
        /// </summary>
        /// <returns>A read only collection of all IDs of available bitmaps.</returns>
        [SuppressMessage("Microsoft.Naming", "CA1719:ParameterNamesShouldNotMatchMemberNames", MessageId = "Load")]
        public ReadOnlyCollection<FdtImageId> LoadBitmapInfo()
        {
            return _bitmaps.LoadBitmapInfo();
        }

        /// <summary>
        /// Loads a catalogs bitmap.
        /// </summary>
        /// <param name="bitmapId">The ID if the requested bitmap.</param>
        /// <returns>A <see cref="Bitmap"/> object that represents the requested bitmap.</returns>
        [SuppressMessage("Microsoft.Naming", "CA1719:ParameterNamesShouldNotMatchMemberNames", MessageId = "Load")]
        public Bitmap LoadBitmap(FdtImageId bitmapId)
        {
            return _bitmaps.LoadBitmap(bitmapId);
        }

        #endregion

        #region IDtmCatalogRecordStream methods

        /// <summary>
        /// Opens a stream for reading from the catalog file.
        /// Returns null if file does not exist.
        /// </summary>
        public Stream OpenReadStream()
        {
            if (!File.Exists(_dtmCatalogueLocation))
            {
                return null;
            }

            return new FileStream(_dtmCatalogueLocation, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        /// <summary>
        /// Opens a stream for writing to the catalog file.
        /// </summary>
        public Stream OpenWriteStream()
        {
            if (!IsLocked)
            {
                throw new DataRecordNotLockedException(DbAdapterResource.DataRecordNotLockedExceptionCouldNotSaveDtmCatalog);
            }

            lock (_dtmCatalogueContentLock)
            {
                RemoveReadonlyAttributeOfCatalogFile();
                return new FileStream(_dtmCatalogueLocation, FileMode.Create, FileAccess.Write, FileShare.None);
            }
        }

        #endregion

        #region private methods

        /// <summary>
        /// Clear read only flag of file.
        /// </summary>
        private void RemoveReadonlyAttributeOfCatalogFile()
        {
            // if file is not existing, we need not to do anything.
            if (!File.Exists(_dtmCatalogueLocation))
            {
                return;
            }

            FileInfo fi = new FileInfo(_dtmCatalogueLocation);

            // if no read-only flag then no work to be done.
            if (!fi.IsReadOnly)
            {
                return;
            }

            // set read-only to false
            fi.IsReadOnly = false;

            // resets the FileAttributes.ReadOnly flag of the file
            FileAttributes attributes = File.GetAttributes(_dtmCatalogueLocation);
            if ((attributes & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
            {
                return;
            }

            File.SetAttributes(_dtmCatalogueLocation, attributes & ~FileAttributes.ReadOnly);
        }

        #endregion
    }
}
