/*
 * Exercises a project record from CreateNewProjectRecord in an adapter with no project file open,
 * covering project name checks, locking, data saves and the DTM, instance data and topology
 * tables. Each table finds entries by key and by index; the index follows the sorted key, not the
 * order of adding, as several asserts show. Writes on every level need that level's own lock, and
 * a locked entry cannot be removed. Names prefixed with Exceptions. are the adapter's own
 * exception types, not the System ones that the using directives also bring in.
 */
namespace SydaRio.FdtContainer.DbAdapter.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using OEMFDTContainer.Runtime;
    using OEMFDTContainer.Runtime.Callbacks;
    using OEMFDTContainer.Runtime.Callbacks.Exceptions;
    using SydaRio.FdtContainer.DbAdapter.Exceptions;
    using Xunit;

    /// <summary>
    /// Project data, DTMs and topology nodes on a record from CreateNewProjectRecord, which needs no
    /// project file.
    /// </summary>
    public class ProjectRecordTests
    {
        /// <summary>
        /// Two users, so lock contention can be shown: bob's Lock fails while alice holds the
        /// record.
        /// </summary>
        private readonly UserInformation _user = new UserInformation("alice");
        private readonly UserInformation _other = new UserInformation("bob");

        /// <summary>
        /// Each call builds its own adapter from the catalog path, so each test gets a new project
        /// "Plant" and no state is shared between tests.
        /// </summary>
        private IProjectRecord2 CreateRecord()
        {
            IDBAdapter2 adapter = new DBAdapter2("catalog/catalog.xml");
            return adapter.CreateNewProjectRecord("Plant", _user);
        }

        [Fact]
        public void ProjectNamesMustBeGivenNewAndKnown()
        {
            IDBAdapter2 adapter = new DBAdapter2("catalog/catalog.xml");
            adapter.CreateNewProjectRecord("Plant", _user);

            // An empty name throws ArgumentException and a null name throws ArgumentNullException.
            // A second "Plant" throws ProjectAlreadyExistException, and deleting an unknown name
            // throws ProjectNotExistException.
            Assert.Throws<ArgumentException>(() => adapter.CreateNewProjectRecord(string.Empty, _user));
            Assert.Throws<ArgumentNullException>(() => adapter.CreateNewProjectRecord(null, _user));
            Assert.Throws<ProjectAlreadyExistException>(() => adapter.CreateNewProjectRecord("Plant", _user));
            Assert.Throws<ProjectNotExistException>(() => adapter.DeleteProjectRecord("Other"));
            UserInformation[] competitors;
            // "Plant" was only created and never saved to a file, so GetProjectRecord does not
            // find it.
            Assert.Throws<ProjectNotExistException>(() => adapter.GetProjectRecord("Plant", _user, DataAccessModeEnum.Readonly, out competitors));
        }

        [Fact]
        public void ProjectDataIsSavedUnderTheLockAndRaisesTheRecordEvents()
        {
            var record = this.CreateRecord();
            var events = new List<string>();
            record.Events.Locked += (sender, user) => events.Add("locked " + user.UserName);
            record.Events.Unlocked += (sender, user) => events.Add("unlocked " + user.UserName);
            record.Events.DataChanged += (sender, user, data, info) => events.Add("changed " + user.UserName + " " + data + " " + info);

            // Both saves throw DataRecordNotLockedException until the record is locked.
            Assert.Throws<DataRecordNotLockedException>(() => record.SaveEngineeringData(new byte[] { 1 }));
            Assert.Throws<DataRecordNotLockedException>(() => record.SaveCustomAttributes("<a/>"));

            TestHost.Lock(record, _user);
            record.SaveEngineeringData(Encoding.UTF8.GetBytes("data"));
            record.SaveCustomAttributes("<attributes/>");
            record.TriggerDataChangedEvent("what", "why");
            record.Unlock();

            Assert.Equal("data", Encoding.UTF8.GetString(record.LoadEngineeringData()));
            Assert.Equal("<attributes/>", record.LoadCustomAttributes());
            // Each of the two saves raises DataChanged with no data or info text, so its entry
            // ends in two spaces. Only TriggerDataChangedEvent passes its own two strings through.
            Assert.Equal(new[] { "locked alice", "changed alice  ", "changed alice  ", "changed alice what why", "unlocked alice" }, events);
        }

        [Fact]
        public void ALockIsHeldByOneUserAndOnlyALockedRecordUnlocks()
        {
            var record = this.CreateRecord();
            // Unlocking a record that holds no lock throws UnlockRecordException.
            Assert.Throws<UnlockRecordException>(() => record.Unlock());

            TestHost.Lock(record, _user);
            UserInformation lockedBy;
            // A failed Lock returns false and reports, through its out parameter, the same
            // UserInformation instance that holds the lock.
            Assert.False(record.Lock(_other, out lockedBy));
            Assert.Same(_user, lockedBy);
            Assert.True(record.IsLocked);

            record.Unlock();
            Assert.False(record.IsLocked);
            Assert.True(record.Lock(_other, out lockedBy));
            // A successful Lock sets lockedBy to null.
            Assert.Null(lockedBy);
        }

        [Fact]
        public void DtmsAreAddedFoundAndRemovedWithTheirData()
        {
            var table = this.CreateRecord().DTMTable;
            // b is added before a, yet a sits at index 0: the index follows the sorted id, not the
            // order of adding.
            var second = table.Add("b");
            var first = table.Add("a");

            Assert.Same(first, table["a"]);
            Assert.Same(first, table[0]);
            Assert.Same(second, table[1]);
            Assert.Equal(2, table.Count());

            Assert.Throws<DataRecordNotLockedException>(() => first.SaveEngineeringData(new byte[] { 1 }));
            Assert.Throws<DataRecordNotLockedException>(() => first.SaveCustomAttributes("<dtm/>"));
            TestHost.Lock(first, _user);
            first.SaveEngineeringData(new byte[] { 1, 2 });
            first.SaveCustomAttributes("<dtm/>");
            Assert.Equal(new byte[] { 1, 2 }, first.LoadEngineeringData());
            Assert.Equal("<dtm/>", first.LoadCustomAttributes());

            // A locked DTM cannot be removed; after Unlock it can, and b moves down to index 0.
            Assert.Throws<RemoveLockedRecordException>(() => table.RemoveDTM("a"));
            first.Unlock();
            table.RemoveDTM("a");
            Assert.Equal(1, table.Count());
            Assert.Same(second, table[0]);
        }

        [Fact]
        public void TheDtmTableRefusesDuplicateAndUnknownIds()
        {
            var table = this.CreateRecord().DTMTable;
            table.Add("a");

            Assert.Throws<AddDTMRecordException>(() => table.Add("a"));
            // The prefix picks the adapter's own KeyNotFoundException and IndexOutOfRangeException
            // over the System types of the same names. Index 1 is out of range with one entry.
            Assert.Throws<Exceptions.KeyNotFoundException>(() => table["x"]);
            Assert.Throws<Exceptions.IndexOutOfRangeException>(() => table[1]);
            Assert.Throws<RemoveDTMRecordException>(() => table.RemoveDTM("x"));
        }

        [Fact]
        public void InstanceDataKeepsAFormatIdAndKeyedRecordsUnderTheLock()
        {
            var instanceData = this.CreateRecord().DTMTable.Add("dtm").InstanceData;
            var formatId = Guid.NewGuid();

            // Setting FormatId and adding records both need the instance data lock.
            Assert.Throws<DataRecordNotLockedException>(() => instanceData.FormatId = formatId);
            Assert.Throws<DataRecordNotLockedException>(() => instanceData.AddRecord("DTM.xml"));

            TestHost.Lock(instanceData, _user);
            instanceData.FormatId = formatId;
            var record = instanceData.AddRecord("DTM.xml");
            record.WriteData(new byte[] { 7, 8 });
            record.Descriptor = "<descriptor/>";
            instanceData.AddRecord("A.bin");

            Assert.Equal(formatId, instanceData.FormatId);
            Assert.Same(record, instanceData["DTM.xml"]);
            // DTM.xml is at index 1 because A.bin sorts before it, even though DTM.xml was added
            // first.
            Assert.Same(record, instanceData[1]);
            Assert.Equal(new byte[] { 7, 8 }, instanceData["DTM.xml"].ReadData());
            Assert.Equal("<descriptor/>", record.Descriptor);

            Assert.Throws<AddDTMInstanceDataRecordException>(() => instanceData.AddRecord("DTM.xml"));
            Assert.Throws<Exceptions.KeyNotFoundException>(() => instanceData["x"]);
            // A duplicate key, an unknown key, index 2 of two records and removing an unknown key
            // each throw a separate exception.
            Assert.Throws<Exceptions.IndexOutOfRangeException>(() => instanceData[2]);
            Assert.Throws<RemoveDTMInstanceDataRecordException>(() => instanceData.RemoveRecord("x"));

            instanceData.RemoveRecord("DTM.xml");
            Assert.Equal(1, instanceData.Count());
            instanceData.Unlock();
            // Once unlocked, removal is refused and the count stays 1.
            Assert.Throws<DataRecordNotLockedException>(() => instanceData.RemoveRecord("A.bin"));
            Assert.Equal(1, instanceData.Count());
        }

        [Fact]
        public void TopologyNodesAreAddedFoundAndRemovedWithTheirData()
        {
            var table = this.CreateRecord().TopologyTable;
            // n2 is added before n1 but sits at index 1, which again shows sorted order.
            var node = table.Add("n2");
            table.Add("n1");

            Assert.Same(node, table["n2"]);
            Assert.Same(node, table[1]);
            Assert.Throws<AddTopologyRecordException>(() => table.Add("n1"));
            Assert.Throws<Exceptions.KeyNotFoundException>(() => table["x"]);
            Assert.Throws<Exceptions.IndexOutOfRangeException>(() => table[2]);
            Assert.Throws<RemoveTopologyRecordException>(() => table.Remove("x"));

            Assert.Throws<DataRecordNotLockedException>(() => node.SaveEngineeringData(new byte[] { 1 }));
            Assert.Throws<DataRecordNotLockedException>(() => node.SaveCustomAttributes("<node/>"));
            TestHost.Lock(node, _user);
            node.SaveEngineeringData(new byte[] { 3 });
            node.SaveCustomAttributes("<node/>");
            Assert.Equal(new byte[] { 3 }, node.LoadEngineeringData());
            Assert.Equal("<node/>", node.LoadCustomAttributes());

            // As with DTMs, a locked node cannot be removed until it is unlocked.
            Assert.Throws<RemoveLockedRecordException>(() => table.Remove("n2"));
            node.Unlock();
            table.Remove("n2");
            Assert.Equal(1, table.Count());
        }
    }
}
