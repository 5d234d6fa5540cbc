/*
 * Stores catalog bitmaps as files in a "Bitmaps" folder next to the catalogue location. Each
 * bitmap is written as a .bmp under a new GUID name. The list mapping ids to file names is
 * serialized with `BinaryFormatter` into an index file. Loading reads that index back through a
 * version-independent binder into `_bitmaps`, which `LoadBitmap` searches to find the file for an
 * id.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using OEMFDTContainer.Runtime.Callbacks;
using OEMFDTContainer.Runtime.Exceptions;

namespace SydaRio.FdtContainer.DbAdapter
{
    internal class DTMCatalogBitmaps
    {
        #region Constants

        /// <summary>
        /// Name of the index file kept in the bitmap folder.
        /// </summary>
        private const string BitmapInfo     = "BitmapInfo.dat";

        #endregion

        #region Constructors

        public DTMCatalogBitmaps(string dtmCatalogueLocation)
        {
            _bitmapFolder = GetBitmapFolder(dtmCatalogueLocation);
            _bitmaps = new List<DtmBitmapItem>();
        }
        #endregion

        #region Public methods

        /// <summary>
        /// The mapping is rebuilt from scratch. Older .bmp files in the folder are not deleted
        /// here; only `ClearAllBitmaps` removes the folder.
        /// </summary>
        public void SaveBitmaps(ReadOnlyCollection<DtmCatalogBitmap> bitmaps)
        {
            _bitmaps.Clear();
            if (!Directory.Exists(_bitmapFolder))
                Directory.CreateDirectory(_bitmapFolder);
            
            foreach (var bitmap in bitmaps)
            {
                // Format "D" gives names like xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx, so each save
                // produces fresh file names.
                var bitmapFileName = Guid.NewGuid().ToString("D");
                var item = new DtmBitmapItem {BitmapId = bitmap.BitmapId, FileName = bitmapFileName};
                _bitmaps.Add(item);
                
                SaveBitmap(bitmapFileName, bitmap.Bitmap);
            }

            // The index is written only after every bitmap file has been saved.
            SaveBitmapsInfo();
        }
        
        public void ClearAllBitmaps()
        {
            _bitmaps.Clear();
            if (!Directory.Exists(_bitmapFolder))
                return;

            // IO and access errors during deletion are ignored; the in-memory list stays cleared
            // either way.
            try
            {
                Directory.Delete(_bitmapFolder, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        /// <summary>
        /// Always rereads the index from disk and returns ids in stored order, or an empty list
        /// when there is no index file.
        /// </summary>
        public ReadOnlyCollection<FdtImageId> LoadBitmapInfo()
        {
            LoadBitmapsInfo();
            return _bitmaps.Select(b => b.BitmapId).ToList().AsReadOnly();
        }

        public Bitmap LoadBitmap(FdtImageId bitmapId)
        {
            // The index is loaded only while the list is empty, so an empty index is reread on
            // each call.
            if (_bitmaps.Count == 0)
                LoadBitmapsInfo();
            
            var item = _bitmaps.FirstOrDefault(b => b.BitmapId.Equals(bitmapId));
            // An id missing from the index throws instead of returning null.
            if (item == null)
                throw new InvalidOperationException("The specified bitmap ID does not exist.");

            return LoadBitmap(item.FileName);
        }

        #endregion 
        #region Private methods
        private static string GetBitmapFolder(string dtmCatalogueLocation)
        {
            // For "C:\Cat\catalog.xml" the folder becomes "C:\Cat\Bitmaps". A location with no
            // directory part, such as a root path, leaves the folder null.
            string result = Path.GetDirectoryName(dtmCatalogueLocation);
            if (result != null)
                result = Path.Combine(result, "Bitmaps");
            return result;
        }
        
        private void SaveBitmapsInfo()
        {
            var bitmapFilePath = GetFilePath(BitmapInfo);
            // `FileMode.Create` overwrites any existing index.
            using (var outputStream = new FileStream(bitmapFilePath, FileMode.Create, FileAccess.Write))
            {
                var formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                formatter.Serialize(outputStream, _bitmaps);
            }            
        }

        private void LoadBitmapsInfo()
        {
            _bitmaps.Clear();

            var bitmapFilePath = GetFilePath(BitmapInfo);
            // A missing index leaves the list empty rather than failing.
            if (!File.Exists(bitmapFilePath))
                return;

            using (var inputStream = new FileStream(bitmapFilePath, FileMode.Open, FileAccess.Read))
            {
                var formatter =
                    new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter
                        {Binder = new DbAdapterVersionIndependentDeserializationBinder()};

                try
                {
                    // A wrong object type yields null, and `AddRange` then throws. That error,
                    // like any deserialization error, is rethrown as
                    // `DBAdapterRecordReadException`.
                    var items = formatter.Deserialize(inputStream) as List<DtmBitmapItem>;
                    _bitmaps.AddRange(items);
                }
                catch (Exception ex)
                {
                    throw new DBAdapterRecordReadException("Invalid bitmap information file format.", ex);
                }  
            }          
        }

        private void SaveBitmap(string fileName, Bitmap bitmap)
        {
            var bitmapFilePath = GetFilePath(fileName + ".bmp");
            bitmap.Save(bitmapFilePath);
        }

        private Bitmap LoadBitmap(string fileName)
        {
            var bitmapFilePath = GetFilePath(fileName + ".bmp");
            // `Image.FromFile` keeps the file open until the returned bitmap is disposed.
            return (Bitmap)Image.FromFile(bitmapFilePath);
        }

        private string GetFilePath(string fileName)
        {
            return Path.Combine(_bitmapFolder, fileName); 
        }
        #endregion

        #region Member variables
        /// <summary>
        /// In-memory index, replaced on every save and load.
        /// </summary>
        private readonly List<DtmBitmapItem> _bitmaps;
        private readonly string _bitmapFolder;
        #endregion
    }
}
