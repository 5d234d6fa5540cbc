/*
 * Stores and reads the catalog's icons on disk in an "Icons" folder next to the catalog document,
 * with one subfolder per device type named after its type GUID. Saving groups the incoming icons
 * by TypeInfoId into DeviceIcons objects, and each one writes an IconId.map file plus one .ico
 * file per icon. Loading walks every subfolder, rebuilds a DeviceIcons from the folder name, and
 * reads its icons through the map when one exists, or straight from the .ico file names when not.
 * Clearing deletes the device subfolders, and every call builds fresh DeviceIcons objects, since
 * an instance keeps only the root path.
 */
namespace SydaRio.FdtContainer.DbAdapter
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;

    using OEMFDTContainer.Runtime.Callbacks;
    using OEMFDTContainer.Runtime.Exceptions;

    /// <summary>
    /// Used by <see cref="DTMCatalogRecord"/> for saving and loading icons.
    /// </summary>
    /// <remarks><para>This class is not thread safe.</para></remarks>
    internal class DTMCatalogIcons
    {
        #region fields

        /// <summary>
        /// Path to the icons root directory.
        /// </summary>
        private readonly string _iconPath;

        #endregion fields

        #region ctors

        /// <summary>
        /// Initializes a new instance of the <see cref="DTMCatalogIcons"/> class.
        /// </summary>
        /// <param name="dtmCatalogueLocation">Location of the FDT catalog document.</param>
        public DTMCatalogIcons(string dtmCatalogueLocation)
        {
            // _iconPath is null when the catalog location has no directory part; Directory.Exists
            // then reports false, so loading and clearing do nothing.
            _iconPath = GetIconPath(dtmCatalogueLocation);
        }

        #endregion ctors
        #region methods
        /// <summary>
        /// Save all icons.
        /// </summary>
        public void SaveIcons(ReadOnlyCollection<DTMCatalogIcon> icons)
        {
            if (icons == null)
            {
                throw new ArgumentNullException("icons");
            }

            // Folders are written one device after another, so an exception stops the loop with
            // earlier devices already written and later ones untouched. Existing .ico files are
            // never deleted here, only overwritten or left beside the new map.
            foreach (DeviceIcons deviceIcons in CollectIconByDevice(icons))
            {
                deviceIcons.Save();
            }
        }

        /// <summary>
        /// Load all icons.
        /// </summary>
        /// <returns>Read-only collection of all device icons.</returns>
        public ReadOnlyCollection<DTMCatalogIcon> LoadIcons()
        {
            List<DTMCatalogIcon> catalogIcons = new List<DTMCatalogIcon>();
            if (Directory.Exists(_iconPath))
            {
                // Every subfolder must be named by a device type GUID; any other folder name makes
                // DeviceIcons.Load throw DBAdapterRecordReadException, which ends the whole load.
                foreach (string subDir in Directory.GetDirectories(_iconPath))
                {
                    LoadDeviceIcons(subDir, catalogIcons);
                }
            }

            return catalogIcons.AsReadOnly();
        }

        /// <summary>
        /// Clear all icons.
        /// </summary>
        public void ClearAllIcons()
        {
            if (!Directory.Exists(_iconPath))
            {
                return;
            }

            foreach (string subDir in Directory.GetDirectories(_iconPath))
            {
                try
                {
                    // Deletion errors on locked or protected folders are swallowed so the
                    // remaining folders are still tried. Files lying directly in the Icons folder,
                    // and the folder itself, stay.
                    Directory.Delete(subDir, recursive: true);
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        private static string GetIconPath(string dtmCatalogueLocation)
        {
            // Example: "C:\Data\Catalog.xml" gives "C:\Data", and then "C:\Data\Icons".
            string path = Path.GetDirectoryName(dtmCatalogueLocation);
            if (path != null)
            {
                path = Path.Combine(path, "Icons");
            }

            return path;
        }

        private static void LoadDeviceIcons(string directory, List<DTMCatalogIcon> catalogIcons)
        {
            if (!Directory.Exists(directory))
            {
                return;
            }

            DeviceIcons deviceIcons = DeviceIcons.Load(directory);
            catalogIcons.AddRange(deviceIcons.Icons);
        }

        private IEnumerable<DeviceIcons> CollectIconByDevice(IEnumerable<DTMCatalogIcon> icons)
        {
            // Keyed by TypeInfoId so icons of one device type land in a single DeviceIcons
            // wherever they appear in the input. Example: A(type1), B(type2), C(type1) give the
            // groups [A, C] and [B], and input order is kept within each group.
            Dictionary<Guid, DeviceIcons> deviceCollection = new Dictionary<Guid, DeviceIcons>();
            foreach (DTMCatalogIcon icon in icons)
            {
                Guid deviceId = icon.TypeInfoId;
                DeviceIcons deviceIcons;
                if (!deviceCollection.TryGetValue(deviceId, out deviceIcons))
                {
                    deviceIcons = new DeviceIcons(_iconPath, icon.TypeInfoId);
                    deviceCollection.Add(deviceId, deviceIcons);
                }

                deviceIcons.Add(icon);
            }

            return deviceCollection.Values.ToList();
        }
        #endregion methods

        #region classes
        /// <summary>
        /// Handles the folder of one device type: _iconMap links each icon ID to its file name
        /// without the ".ico" extension, and _icons holds the icon objects in the order they were
        /// added or loaded.
        /// </summary>
        private class DeviceIcons
        {
            private const string MapFileName = "IconId.map";
            private readonly Guid _typeInfoId;
            private readonly string _baseFolder;
            private readonly Dictionary<string, string> _iconMap;
            private readonly List<DTMCatalogIcon> _icons;

            public DeviceIcons(string iconPath, Guid typeInfoId)
            {
                _typeInfoId = typeInfoId;
                // The "D" format is the hyphenated 36-character form that Load parses back from
                // the folder name with new Guid(dir.Name).
                _baseFolder = System.IO.Path.Combine(iconPath, _typeInfoId.ToString("D"));
                _iconMap = new Dictionary<string, string>();
                _icons = new List<DTMCatalogIcon>();
            }

            public ReadOnlyCollection<DTMCatalogIcon> Icons
            {
                get { return _icons.AsReadOnly(); }
            }

            public static DeviceIcons Load(string deviceIconPath)
            {
                if (deviceIconPath == null)
                {
                    throw new ArgumentNullException("deviceIconPath");
                }

                try
                {
                    DirectoryInfo dir = new DirectoryInfo(deviceIconPath);
                    Guid devicetypeInfoId = new Guid(dir.Name);
                    // The parent path is passed so the constructor combines it with the GUID again
                    // and arrives at the same folder.
                    DeviceIcons deviceIcons = new DeviceIcons(dir.Parent != null ? dir.Parent.FullName : string.Empty, devicetypeInfoId);
                    deviceIcons.LoadIcons();
                    return deviceIcons;
                }
                catch (Exception ex)
                {
                    throw new DBAdapterRecordReadException(DbAdapterResource.DbAdapterRecordReadExceptionErrorWhileLoadingIconFromCatalog, ex);
                }
            }
            public void Add(DTMCatalogIcon catalogIcon)
            {
                if (catalogIcon == null)
                {
                    throw new ArgumentNullException("catalogIcon");
                }

                if (catalogIcon.TypeInfoId != _typeInfoId)
                {
                    throw new ArgumentException("Added icon of different device type.", "catalogIcon");
                }

                // The first icon with a given ID wins, and later duplicates are only traced.
                if (_icons.Exists(i => i.Id == catalogIcon.Id))
                {
                    Trace.TraceError("The catalog icon ID [{0}] was used more than once in the device type [{1}].", catalogIcon.Id, _typeInfoId);

                    // It would be nice to throw an error only, but for now we must simply
                    // not add it because the catalog may be used for icon loading without
                    // knowing it shall be saved again after icon loading. We do not want
                    // to break this use case.
                    return;
                }

                // Each icon gets a new GUID as its file name, so the file name never depends on
                // the characters of the icon ID. Keeping this line and the next together is what
                // lets SaveIcons find a map entry for every icon.
                _iconMap.Add(catalogIcon.Id, Guid.NewGuid().ToString("D"));
                _icons.Add(catalogIcon);
            }

            public void Save()
            {
                try
                {
                    if (!System.IO.Directory.Exists(_baseFolder))
                    {
                        System.IO.Directory.CreateDirectory(_baseFolder);
                    }

                    // The map is written before the icons. If an icon write fails, the map already
                    // names a file that may be missing, and a later Load then fails with a read
                    // exception.
                    SaveIconMap();
                    SaveIcons();
                }
                catch (Exception ex)
                {
                    // Every failure, including IO errors and serialization errors, surfaces as
                    // DBAdapterRecordWriteException.
                    throw new DBAdapterRecordWriteException("Failed to save an icon.", ex);
                }
            }

            private static Icon LoadIconFromFile(string filename)
            {
                // Paths here are built from _baseFolder, so a relative _baseFolder, for example
                // when Load found no parent folder, fails at this check.
                if (!System.IO.Path.IsPathRooted(filename))
                {
                    throw new ArgumentException("Filename must be an absolute path.", "filename");
                }

                if (!System.IO.File.Exists(filename))
                {
                    // LoadIcon checks the file first, so this null return is normally not reached
                    // from there.
                    return null;
                }

                using (FileStream stream = new FileStream(filename, FileMode.Open, FileAccess.Read))
                {
                    return new Icon(stream);
                }
            }

            private string GetMapFilePath()
            {
                return System.IO.Path.Combine(_baseFolder, MapFileName);
            }

            private void SaveIconMap()
            {
                using (FileStream stream = new FileStream(GetMapFilePath(), FileMode.Create, FileAccess.Write))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    // The whole Dictionary<string, string>, including its comparer, is serialized.
                    // That is why IconMapBinder has to accept generic collection types and not
                    // only strings.
                    formatter.Serialize(stream, _iconMap);
                }
            }

            private void LoadIconMap()
            {
                using (FileStream stream = new FileStream(GetMapFilePath(), FileMode.Open, FileAccess.Read))
                {
                    BinaryFormatter formatter = new BinaryFormatter();
                    // With this binder set, any type outside System.String and the core library's
                    // generic collections stops deserialization with a SerializationException,
                    // which the catch below wraps.
                    formatter.Binder = new IconMapBinder();
                    try
                    {
                        // The cast fails on a file holding another object, and a duplicate key in
                        // _iconMap fails on Add; both are reported as an invalid format.
                        foreach (KeyValuePair<string, string> entry in (Dictionary<string, string>)formatter.Deserialize(stream))
                        {
                            _iconMap.Add(entry.Key, entry.Value);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw new DBAdapterRecordReadException("Invalid icon id map file format.", ex);
                    }
                }
            }

            private void SaveIcons()
            {
                foreach (DTMCatalogIcon icon in _icons)
                {
                    string iconId = icon.Id;
                    string iconFile = _iconMap[iconId];

                    using (FileStream stream = new FileStream(System.IO.Path.Combine(_baseFolder, iconFile + ".ico"), FileMode.Create, FileAccess.Write))
                    {
                        icon.Icon.Save(stream);
                    }
                }
            }

            private void LoadIcons()
            {
                // Without a map file, a folder of plain .ico files is still readable, with each
                // file name taken as the icon ID.
                if (File.Exists(GetMapFilePath()))
                {
                    LoadWithMapFile();
                }
                else
                {
                    LoadWithoutMapFile();
                }
            }

            private void LoadWithMapFile()
            {
                LoadIconMap();
                foreach (KeyValuePair<string, string> entry in _iconMap)
                {
                    // The map value is the file name and the key is the icon ID, matching
                    // LoadIcon's (fileName, iconId) parameter order.
                    LoadIcon(entry.Value, entry.Key);
                }
            }

            private void LoadWithoutMapFile()
            {
                foreach (string icoFilePath in Directory.GetFiles(_baseFolder, "*.ico", SearchOption.TopDirectoryOnly))
                {
                    string iconId = Path.GetFileNameWithoutExtension(icoFilePath);
                    // Example: "Main.ico" yields the icon ID "Main". The map entry added below
                    // then gets a new GUID, not "Main", so it no longer matches the file on disk.
                    LoadIcon(iconId, iconId);

                    // iconId can not be null because the input path is ensured not to be 
                    // null.
                    if (iconId != null)
                    {
                        _iconMap.Add(iconId, Guid.NewGuid().ToString("D"));
                    }
                }
            }

            private void LoadIcon(string fileName, string iconId)
            {
                string icoFile = Path.Combine(_baseFolder, fileName + ".ico");
                if (!File.Exists(icoFile))
                {
                    // This throw sits outside the try below; when it is reached through Load,
                    // Load's own catch wraps it into DBAdapterRecordReadException.
                    throw new InvalidOperationException(DbAdapterResource.InvalidOperationExceptionInvalidIconFileNamesStoredInCatalogDirectory);
                }

                try
                {
                    Icon icon = LoadIconFromFile(icoFile);
                    DTMCatalogIcon catalogIcon = new DTMCatalogIcon(_typeInfoId, iconId, icon);
                    _icons.Add(catalogIcon);
                }
                catch (Exception ex)
                {
                    throw new DBAdapterRecordReadException(DbAdapterResource.DbAdapterRecordReadExceptionErrorWhileLoadingIconFromCatalog, ex);
                }
            }
        }

        /// <summary>
        /// Restricts the icon id map deserialization to the generic collection types of the core library.
        /// </summary>
        private sealed class IconMapBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Only "System.String" and names starting with "System.Collections.Generic." are
                // resolved, such as Dictionary`2 and its comparer types; all other names reach the
                // throw below.
                if (typeName == typeof(string).FullName || typeName.StartsWith("System.Collections.Generic.", StringComparison.Ordinal))
                {
                    Type type = Type.GetType(typeName + ", " + assemblyName, false);
                    // Comparing against the assembly of object rejects a type that carries an
                    // allowed name but comes from another assembly.
                    if (type != null && type.Assembly == typeof(object).Assembly)
                    {
                        return type;
                    }
                }

                throw new SerializationException("Unexpected type in icon id map file.");
            }
        }

        #endregion classes
    }
}
