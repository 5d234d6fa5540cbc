/*
 * Stand-in for the callback interfaces of the FDT container's runtime assembly: the adapter and
 * record interfaces that the database adapter implements and the host calls, the record events,
 * and the catalog icon and bitmap holders. Members are those the adapter and the host example use.
 */
namespace OEMFDTContainer.Runtime.Callbacks
{
    using System;
    using System.Collections.ObjectModel;
    using System.Drawing;
    using System.IO;

    public delegate void DBRecordLockEventHandler(object sender, UserInformation userInformation);

    public delegate void DBRecordDataChangedEventHandler(object sender, UserInformation userInformation, string changedData, string changeInfo);

    /// <summary>
    /// The events of one record, raised by the record through the On methods.
    /// </summary>
    public class DBRecordEvents2
    {
        public event DBRecordLockEventHandler Locked;

        public event DBRecordLockEventHandler Unlocked;

        public event DBRecordDataChangedEventHandler DataChanged;

        public void OnLocked(object sender, UserInformation userInformation)
        {
            var handler = this.Locked;
            if (handler != null)
            {
                handler(sender, userInformation);
            }
        }

        public void OnUnlocked(object sender, UserInformation userInformation)
        {
            var handler = this.Unlocked;
            if (handler != null)
            {
                handler(sender, userInformation);
            }
        }

        public void OnDataChanged(object sender, UserInformation userInformation, string changedData, string changeInfo)
        {
            var handler = this.DataChanged;
            if (handler != null)
            {
                handler(sender, userInformation, changedData, changeInfo);
            }
        }
    }

    public interface IDBAdapter2 : IDisposable
    {
        string FileName { get; }

        ReadOnlyCollection<string> ProjectNames { get; }

        string BulkDataPath { get; set; }

        bool Open(string databaseFile, DataAccessModeEnum dataAccessMode);

        void Save();

        void FlushProject(string projectName);

        void SaveAs(string databaseFile);

        void Close();

        IDTMCatalogRecord2 GetDtmCatalogRecord();

        IProjectRecord2 CreateNewProjectRecord(string projectName, UserInformation userInformation);

        IProjectRecord2 GetProjectRecord(string projectName, UserInformation userInformation, DataAccessModeEnum dataAccessMode, out UserInformation[] competitiveUser);

        void DeleteProjectRecord(string projectName);
    }

    public interface IDBRecord2
    {
        DBRecordEvents2 Events { get; }

        bool IsLocked { get; }

        bool Lock(UserInformation userInformation, out UserInformation lockedByUser);

        void Unlock();

        void TriggerDataChangedEvent(string changedData, string changeInfo);
    }

    public interface IProjectRecord2 : IDBRecord2, IDisposable
    {
        string ProjectID { get; }

        string ProjectName { get; }

        string BulkDataRootPath { get; }

        IDTMTable2 DTMTable { get; }

        ITopologyTable2 TopologyTable { get; }

        void SaveEngineeringData(byte[] projectData);

        byte[] LoadEngineeringData();

        void SaveCustomAttributes(string xmlCustomAttributes);

        string LoadCustomAttributes();
    }

    public interface IDTMTable2
    {
        IDTMRecord2 this[string dtmId] { get; }

        IDTMRecord2 this[int index] { get; }

        IDTMRecord2 Add(string dtmId);

        void RemoveDTM(string dtmId);

        int Count();
    }

    public interface IDTMRecord2 : IDBRecord2
    {
        string DTMID { get; }

        IDTMInstanceData InstanceData { get; }

        void SaveEngineeringData(byte[] engineeringData);

        byte[] LoadEngineeringData();

        void SaveCustomAttributes(string customAttributesData);

        string LoadCustomAttributes();
    }

    public interface IDTMInstanceData : IDBRecord2
    {
        IDTMInstanceDataRecord this[string key] { get; }

        IDTMInstanceDataRecord this[int index] { get; }

        Guid FormatId { get; set; }

        IDTMInstanceDataRecord AddRecord(string key);

        void RemoveRecord(string key);

        int Count();
    }

    public interface IDTMInstanceDataRecord
    {
        string Descriptor { get; set; }

        string Key { get; }

        byte[] ReadData();

        void WriteData(byte[] data);
    }

    public interface ITopologyTable2
    {
        ITopologyRecord2 this[string nodeId] { get; }

        ITopologyRecord2 this[int index] { get; }

        ITopologyRecord2 Add(string nodeId);

        void Remove(string nodeId);

        int Count();
    }

    public interface ITopologyRecord2 : IDBRecord2
    {
        string NodeID { get; }

        void SaveEngineeringData(byte[] engineeringData);

        byte[] LoadEngineeringData();

        void SaveCustomAttributes(string customAttributesData);

        string LoadCustomAttributes();
    }

    public interface IDTMCatalogRecord2 : IDBRecord2
    {
        string Load();

        void Save(string content);

        void SaveIcons(ReadOnlyCollection<DTMCatalogIcon> icons);

        ReadOnlyCollection<DTMCatalogIcon> LoadIcons();

        void ClearAllIcons();
    }

    public interface IDtmCatalogRecord3 : IDTMCatalogRecord2
    {
        void SaveBitmaps(ReadOnlyCollection<DtmCatalogBitmap> bitmaps);

        void ClearAllBitmaps();

        ReadOnlyCollection<FdtImageId> LoadBitmapInfo();

        Bitmap LoadBitmap(FdtImageId bitmapId);
    }

    public interface IDtmCatalogRecordStream
    {
        Stream OpenReadStream();

        Stream OpenWriteStream();
    }

    /// <summary>
    /// An icon of a device type in the DTM catalog.
    /// </summary>
    public class DTMCatalogIcon
    {
        public DTMCatalogIcon(Guid typeInfoId, string id, Icon icon)
        {
            this.TypeInfoId = typeInfoId;
            this.Id = id;
            this.Icon = icon;
        }

        public Guid TypeInfoId { get; private set; }

        public string Id { get; private set; }

        public Icon Icon { get; private set; }
    }

    /// <summary>
    /// A bitmap of the DTM catalog with its id.
    /// </summary>
    public class DtmCatalogBitmap
    {
        public DtmCatalogBitmap(FdtImageId bitmapId, Bitmap bitmap)
        {
            this.BitmapId = bitmapId;
            this.Bitmap = bitmap;
        }

        public FdtImageId BitmapId { get; private set; }

        public Bitmap Bitmap { get; private set; }
    }

    /// <summary>
    /// The id of a catalog image.
    /// </summary>
    [Serializable]
    public struct FdtImageId
    {
        private readonly string _id;

        public FdtImageId(string id)
        {
            _id = id;
        }

        public string Id
        {
            get { return _id; }
        }
    }
}
