/*
 * Round-trips project files through DBAdapter2: each test builds or changes projects through one
 * adapter, then opens the same file with a fresh adapter from TestHost.NewAdapter to see what
 * actually reached the disk. TestHost.CreateProjectFile seeds files whose projects hold their own
 * name as engineering data, so a read of an untouched project expects its name back. The tests pin
 * down the call order the adapter requires. A record is locked before its data is saved, and
 * disposed before Close or DeleteProjectRecord. A file must be open before Save or FlushProject.
 * ProjectsInFile reads a file through its own read-only adapter, independent of the adapter under
 * test.
 */
namespace SydaRio.FdtContainer.DbAdapter.Tests
{
    using System;
    using System.Data.SqlClient;
    using System.IO;
    using System.Linq;
    using System.Text;
    using FrameSoft.FrameUtil;
    using OEMFDTContainer.Runtime;
    using OEMFDTContainer.Runtime.Callbacks;
    using OEMFDTContainer.Runtime.Callbacks.Exceptions;
    using SydaRio.FdtContainer.DbAdapter.Exceptions;
    using Xunit;

    /// <summary>
    /// Project files through DBAdapter2, each test reading back what was written through a
    /// new adapter on the same file.
    /// </summary>
    public class ProjectFileTests
    {
        /// <summary>
        /// Fixed GUID strings, so the DTM and topology records written in one adapter can be looked
        /// up by the same id in the next.
        /// </summary>
        private const string DtmId = "5a7c7f8e-0c1d-4a55-9d0e-1f1b2c3d4e5f";
        private const string NodeId = "0f0e0d0c-0b0a-4909-8807-060504030201";
        /// <summary>
        /// Second ids give each table an entry that a test can remove while the first one stays
        /// behind.
        /// </summary>
        private const string OtherDtmId = "6b8d8f9f-1d2e-4b66-8e1f-2a2c3d4e5f60";
        private const string OtherNodeId = "1f1e1d1c-1b1a-4919-8817-161514131211";
        private readonly UserInformation _user = new UserInformation("alice");
        /// <summary>
        /// xUnit creates a new class instance for each test, so every test gets its own folder and
        /// the .sdf names below never clash across tests.
        /// </summary>
        private readonly string _folder = TestHost.NewFolder();

        [Fact]
        public void CheckProjectFileTellsAProjectFileFromAMissingOrForeignFile()
        {
            // The file carries the .sdf extension but holds plain text, so CheckProjectFile must
            // look at the content, not just the name.
            var textFile = Path.Combine(_folder, "notes.sdf");
            File.WriteAllText(textFile, "no database here");

            // One file built by TestHost counts as Valid; a path that does not exist and a text
            // file both come back Invalid rather than throwing.
            Assert.Equal(ProjectFileState.Valid, DBAdapter2.CheckProjectFile(TestHost.CreateProjectFile(_folder, "A")));
            Assert.Equal(ProjectFileState.Invalid, DBAdapter2.CheckProjectFile(Path.Combine(_folder, "missing.sdf")));
            Assert.Equal(ProjectFileState.Invalid, DBAdapter2.CheckProjectFile(textFile));
        }

        [Fact]
        public void ANewProjectIsSavedAsANewFileWithItsDtmsAndNodes()
        {
            var path = Path.Combine(_folder, "new.sdf");
            var formatId = Guid.NewGuid();
            // No file is opened first: the project is built in memory and only reaches disk
            // through SaveAs.
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                var record = adapter.CreateNewProjectRecord("Plant", _user);
                // Each level (project, DTM, instance data, node) is locked separately, because
                // each of its saves throws DataRecordNotLockedException without its own lock.
                TestHost.Lock(record, _user);
                record.SaveEngineeringData(Encoding.UTF8.GetBytes("engineering"));
                record.SaveCustomAttributes("<project/>");
                var dtm = record.DTMTable.Add(DtmId);
                TestHost.Lock(dtm, _user);
                dtm.SaveEngineeringData(Encoding.UTF8.GetBytes("dtm data"));
                dtm.SaveCustomAttributes("<dtm/>");
                TestHost.Lock(dtm.InstanceData, _user);
                dtm.InstanceData.FormatId = formatId;
                dtm.InstanceData.AddRecord("DTM.xml").WriteData(Encoding.UTF8.GetBytes("instance"));
                var node = record.TopologyTable.Add(NodeId);
                TestHost.Lock(node, _user);
                node.SaveEngineeringData(Encoding.UTF8.GetBytes("node data"));
                node.SaveCustomAttributes("<node/>");

                // SaveAs runs before the record is disposed. Dispose must still come before Close,
                // which throws ProjectNotClosedException while a record is open.
                adapter.SaveAs(path);
                record.Dispose();
                adapter.Close();
            }

            using (var adapter = TestHost.NewAdapter(_folder))
            {
                // Open returns true on success, and ProjectNames then lists the projects stored in
                // the file.
                Assert.True(adapter.Open(path, DataAccessModeEnum.RW));
                Assert.Equal(new[] { "Plant" }, adapter.ProjectNames);
                var record = TestHost.Open(adapter, "Plant", _user, DataAccessModeEnum.RW);
                Assert.Equal("engineering", TestHost.Text(record.LoadEngineeringData()));
                Assert.Equal("<project/>", record.LoadCustomAttributes());
                // Every value is checked through a second adapter, so a pass means it came from
                // the file and not from the first adapter's memory.
                var dtm = record.DTMTable[DtmId];
                Assert.Equal("dtm data", TestHost.Text(dtm.LoadEngineeringData()));
                Assert.Equal("<dtm/>", dtm.LoadCustomAttributes());
                Assert.Equal(formatId, dtm.InstanceData.FormatId);
                Assert.Equal("instance", TestHost.Text(dtm.InstanceData["DTM.xml"].ReadData()));
                var node = record.TopologyTable[NodeId];
                Assert.Equal("node data", TestHost.Text(node.LoadEngineeringData()));
                Assert.Equal("<node/>", node.LoadCustomAttributes());
                record.Dispose();
            }
        }

        [Fact]
        public void OpenListsTheProjectsAndRefusesReadWriteModeAndEmptyNames()
        {
            // The projects are created in the order B, A, so the names are sorted before comparing
            // and the test does not rely on any listing order.
            var path = TestHost.CreateProjectFile(_folder, "B", "A");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                // Of the two read-write enum members, only RW is accepted by Open; ReadWrite
                // throws ArgumentException. An empty path throws ArgumentException, and a null
                // path throws ArgumentNullException.
                Assert.Throws<ArgumentException>(() => adapter.Open(path, DataAccessModeEnum.ReadWrite));
                Assert.Throws<ArgumentException>(() => adapter.Open(string.Empty, DataAccessModeEnum.RW));
                Assert.Throws<ArgumentNullException>(() => adapter.Open(null, DataAccessModeEnum.RW));

                Assert.True(adapter.Open(path, DataAccessModeEnum.Readonly));
                Assert.Equal(new[] { "A", "B" }, adapter.ProjectNames.OrderBy(n => n));
            }
        }

        [Fact]
        public void OpeningAFileThatIsNoDatabaseFails()
        {
            var textFile = Path.Combine(_folder, "notes.sdf");
            File.WriteAllText(textFile, "no database here");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                // A file that is not a database makes Open return false instead of throwing.
                Assert.False(adapter.Open(textFile, DataAccessModeEnum.RW));
            }
        }

        [Fact]
        public void AProjectIsOpenedWithItsDataAndAnUnknownNameThrows()
        {
            var path = TestHost.CreateProjectFile(_folder, "A");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.RW);
                var record = TestHost.Open(adapter, "A", _user, DataAccessModeEnum.RW);
                // A project seeded by CreateProjectFile holds its name as engineering data, so
                // project A reads back "A".
                Assert.Equal("A", TestHost.Text(record.LoadEngineeringData()));
                // An unknown project name throws ProjectNotExistException, whatever access mode is
                // asked for.
                Assert.Throws<ProjectNotExistException>(() => TestHost.Open(adapter, "missing", _user, DataAccessModeEnum.Readonly));
                record.Dispose();
            }
        }

        [Fact]
        public void AReadOnlyFileRefusesAReadWriteOpen()
        {
            var path = TestHost.CreateProjectFile(_folder, "A");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                // After an Open in ReadOnly mode, TestHost.Open returns null for a read-write
                // request for the project, while a Readonly request still gets the data.
                adapter.Open(path, DataAccessModeEnum.ReadOnly);
                Assert.Null(TestHost.Open(adapter, "A", _user, DataAccessModeEnum.RW));
                Assert.Equal("A", TestHost.Text(TestHost.Open(adapter, "A", _user, DataAccessModeEnum.Readonly).LoadEngineeringData()));
            }
        }

        [Fact]
        public void SaveWritesEveryChangedProjectWithItsRemovals()
        {
            var path = Path.Combine(_folder, "save.sdf");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                var record = adapter.CreateNewProjectRecord("A", _user);
                // The second DTM, second instance data key and second node are written only so the
                // next adapter can remove them and the test can check that exactly one of each is
                // left.
                var dtm = record.DTMTable.Add(DtmId);
                record.DTMTable.Add(OtherDtmId);
                TestHost.Lock(dtm.InstanceData, _user);
                dtm.InstanceData.AddRecord("k1").WriteData(new byte[] { 1 });
                dtm.InstanceData.AddRecord("k2").WriteData(new byte[] { 2 });
                // The instance data lock is released, and the record is disposed before project B
                // is created, so nothing is left open when SaveAs and Close run.
                dtm.InstanceData.Unlock();
                record.TopologyTable.Add(NodeId);
                record.TopologyTable.Add(OtherNodeId);
                record.Dispose();
                // B is created and disposed at once, so it is saved empty and the next adapter has
                // a second project to change.
                adapter.CreateNewProjectRecord("B", _user).Dispose();
                adapter.SaveAs(path);
                adapter.Close();
            }

            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.RW);
                var a = TestHost.Open(adapter, "A", _user, DataAccessModeEnum.RW);
                var b = TestHost.Open(adapter, "B", _user, DataAccessModeEnum.RW);
                // The DTM is removed without a lock: only a locked record is refused removal
                // (RemoveLockedRecordException).
                a.DTMTable.RemoveDTM(OtherDtmId);
                var instanceData = a.DTMTable[DtmId].InstanceData;
                // Removing or rewriting instance data records needs the instance data lock, just
                // as adding them did.
                TestHost.Lock(instanceData, _user);
                instanceData.RemoveRecord("k2");
                instanceData["k1"].WriteData(new byte[] { 9 });
                a.TopologyTable.Remove(OtherNodeId);
                TestHost.Lock(b, _user);
                b.SaveEngineeringData(new byte[] { 5 });

                // A single Save has to write both changed projects, including the removed DTM, key
                // and node in A; the reads after reopening check all of it.
                adapter.Save();
                a.Dispose();
                b.Dispose();
            }

            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.RW);
                var a = TestHost.Open(adapter, "A", _user, DataAccessModeEnum.RW);
                Assert.Equal(1, a.DTMTable.Count());
                // Instance data is walked by index from 0 to Count, so the key list would also
                // show a k2 row that was left behind.
                Assert.Equal(new[] { "k1" }, Enumerable.Range(0, a.DTMTable[DtmId].InstanceData.Count()).Select(i => a.DTMTable[DtmId].InstanceData[i].Key));
                Assert.Equal(new byte[] { 9 }, a.DTMTable[DtmId].InstanceData["k1"].ReadData());
                Assert.Equal(NodeId, a.TopologyTable[0].NodeID);
                Assert.Equal(1, a.TopologyTable.Count());
                // B's new engineering data, the single byte 5, proves that the same Save also
                // wrote the second project.
                Assert.Equal(new byte[] { 5 }, TestHost.Open(adapter, "B", _user, DataAccessModeEnum.RW).LoadEngineeringData());
            }
        }

        [Fact]
        public void FlushProjectWritesOneProjectAndBothSavesNeedAnOpenFile()
        {
            var path = TestHost.CreateProjectFile(_folder, "A", "B");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                // Before any file is open, both Save and FlushProject throw
                // ProjectFileNotOpenedException.
                Assert.Throws<ProjectFileNotOpenedException>(() => adapter.Save());
                Assert.Throws<ProjectFileNotOpenedException>(() => adapter.FlushProject("A"));

                adapter.Open(path, DataAccessModeEnum.RW);
                // Both projects are changed and left open, but only A is flushed, so any change
                // that reaches B can only come from something other than FlushProject("A").
                foreach (var name in new[] { "A", "B" })
                {
                    var record = TestHost.Open(adapter, name, _user, DataAccessModeEnum.RW);
                    TestHost.Lock(record, _user);
                    record.SaveEngineeringData(Encoding.UTF8.GetBytes("changed"));
                }

                adapter.FlushProject("A");
            }

            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.Readonly);
                Assert.Equal("changed", TestHost.Text(TestHost.Open(adapter, "A", _user, DataAccessModeEnum.Readonly).LoadEngineeringData()));
                // B still reads "B": its change was never saved and is lost when the adapter is
                // disposed.
                Assert.Equal("B", TestHost.Text(TestHost.Open(adapter, "B", _user, DataAccessModeEnum.Readonly).LoadEngineeringData()));
            }
        }

        [Fact]
        public void SaveAsWritesEveryProjectIntoTheNewFileAndLeavesTheOldOne()
        {
            var path = TestHost.CreateProjectFile(_folder, "A", "B");
            var other = Path.Combine(_folder, "other.sdf");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.RW);
                var a = TestHost.Open(adapter, "A", _user, DataAccessModeEnum.RW);
                TestHost.Lock(a, _user);
                a.SaveEngineeringData(Encoding.UTF8.GetBytes("changed"));
                // SaveAs is called while A is still open and locked, and it writes A's unsaved
                // change together with B, which was never opened.
                adapter.SaveAs(other);
                a.Dispose();
                adapter.Close();
            }

            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(other, DataAccessModeEnum.Readonly);
                Assert.Equal("changed", TestHost.Text(TestHost.Open(adapter, "A", _user, DataAccessModeEnum.Readonly).LoadEngineeringData()));
                Assert.Equal("B", TestHost.Text(TestHost.Open(adapter, "B", _user, DataAccessModeEnum.Readonly).LoadEngineeringData()));
            }

            using (var adapter = TestHost.NewAdapter(_folder))
            {
                // The source file still holds A's seeded data, so SaveAs wrote only to the new
                // path.
                adapter.Open(path, DataAccessModeEnum.Readonly);
                Assert.Equal("A", TestHost.Text(TestHost.Open(adapter, "A", _user, DataAccessModeEnum.Readonly).LoadEngineeringData()));
            }
        }

        [Fact]
        public void AProjectThatFailsToLoadForSaveAsIsNeverSavedHalfLoaded()
        {
            var path = Path.Combine(_folder, "damaged.sdf");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                var record = adapter.CreateNewProjectRecord("A", _user);
                var dtm = record.DTMTable.Add(DtmId);
                TestHost.Lock(dtm.InstanceData, _user);
                dtm.InstanceData.AddRecord("k1").WriteData(new byte[] { 1 });
                record.Dispose();
                adapter.SaveAs(path);
                adapter.Close();
            }

            // A second instance data row under the same key makes the project's load fail halfway.
            using (var connection = new SqlConnection(new SqlConnectionStringBuilder(OptionManager.GetInstance().ConnectionString) { AttachDBFilename = path }.ConnectionString))
            {
                connection.Open();
                // The statement copies each existing row with the same Id, Key and Descriptor and
                // a new GUID in the last column. The file holds one row, k1, so afterwards it
                // holds two k1 rows for one DTM.
                var command = new SqlCommand("INSERT INTO tblFdt2_DTMInstanceDataTable SELECT [Id], [Key], [Descriptor], @index FROM tblFdt2_DTMInstanceDataTable", connection);
                command.Parameters.AddWithValue("@index", Guid.NewGuid());
                command.ExecuteNonQuery();
            }

            var other = Path.Combine(_folder, "other.sdf");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.RW);
                // SaveAs has to load every project, and A's load fails on the duplicate key. The
                // second call must throw again, showing that the first failure left no partly
                // loaded A behind for a retry to write to the new file.
                Assert.ThrowsAny<ArgumentException>(() => adapter.SaveAs(other));
                Assert.ThrowsAny<ArgumentException>(() => adapter.SaveAs(other));
            }
        }

        [Fact]
        public void ADeletedProjectLeavesTheFileAtTheNextSaveAndItsNameIsFreeAtOnce()
        {
            var path = TestHost.CreateProjectFile(_folder, "A", "B");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.RW);
                var a = TestHost.Open(adapter, "A", _user, DataAccessModeEnum.RW);
                // A project cannot be deleted while it is open; it must be disposed first.
                Assert.Throws<ProjectNotClosedException>(() => adapter.DeleteProjectRecord("A"));
                a.Dispose();

                adapter.DeleteProjectRecord("A");
                // After the delete, ProjectNames drops A at once, but the file still holds A until
                // the next save.
                Assert.Equal(new[] { "B" }, adapter.ProjectNames);
                Assert.Equal(new[] { "A", "B" }, ProjectsInFile(path));

                // The name A can be used again straight away, before the delete is saved.
                var recreated = adapter.CreateNewProjectRecord("A", _user);
                TestHost.Lock(recreated, _user);
                recreated.SaveEngineeringData(Encoding.UTF8.GetBytes("new A"));
                recreated.Dispose();
                // This Save writes the delete of the old A and the new A in one go, so the file
                // ends up holding the new data under the same name.
                adapter.Save();

                adapter.DeleteProjectRecord("B");
                // FlushProject on a project that is deleted but not yet saved writes that delete,
                // so B is gone from the file when the adapter closes.
                adapter.FlushProject("B");
            }

            Assert.Equal(new[] { "A" }, ProjectsInFile(path));
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.Readonly);
                Assert.Equal("new A", TestHost.Text(TestHost.Open(adapter, "A", _user, DataAccessModeEnum.Readonly).LoadEngineeringData()));
            }
        }

        [Fact]
        public void ADeleteLeftUnsavedAtCloseDoesNotReachTheNextFile()
        {
            var path = TestHost.CreateProjectFile(_folder, "A");
            var copy = Path.Combine(_folder, "copy.sdf");
            File.Copy(path, copy);
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.RW);
                adapter.DeleteProjectRecord("A");
                // Close drops the pending delete of A without writing it, so the file at path
                // keeps A.
                adapter.Close();

                adapter.Open(copy, DataAccessModeEnum.RW);
                // The Save after reopening on the copy must not carry the old delete over, so the
                // copy keeps A too.
                adapter.Save();
            }

            Assert.Equal(new[] { "A" }, ProjectsInFile(path));
            Assert.Equal(new[] { "A" }, ProjectsInFile(copy));
        }

        [Fact]
        public void ANeverSavedProjectIsDiscardedAtOnceWhenDeleted()
        {
            var path = TestHost.CreateProjectFile(_folder, "A");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.RW);
                var created = adapter.CreateNewProjectRecord("C", _user);
                // Even a project that was never saved is refused deletion while it is open.
                Assert.Throws<ProjectNotClosedException>(() => adapter.DeleteProjectRecord("C"));
                created.Dispose();

                // A deleted project that never reached the file is just dropped. The Save after it
                // has nothing to remove, and the file still lists only A.
                adapter.DeleteProjectRecord("C");
                adapter.Save();
                Assert.Equal(new[] { "A" }, adapter.ProjectNames);
            }

            Assert.Equal(new[] { "A" }, ProjectsInFile(path));
        }

        [Fact]
        public void AProjectCreatedInAnOpenFileIsWrittenByTheNextSaveAndCanBeOpenedThen()
        {
            var path = TestHost.CreateProjectFile(_folder, "A");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.RW);
                var created = adapter.CreateNewProjectRecord("C", _user);
                TestHost.Lock(created, _user);
                created.SaveEngineeringData(Encoding.UTF8.GetBytes("C"));
                created.Dispose();
                // Save writes the new project C into the open file. Before that, GetProjectRecord
                // does not find a project that was only created.
                adapter.Save();

                var reopened = TestHost.Open(adapter, "C", _user, DataAccessModeEnum.RW);
                Assert.Equal("C", TestHost.Text(reopened.LoadEngineeringData()));
                reopened.Dispose();
            }

            Assert.Equal(new[] { "A", "C" }, ProjectsInFile(path));
        }

        [Fact]
        public void CloseIsRefusedWhileAProjectIsOpenThenReleasesTheFile()
        {
            var path = TestHost.CreateProjectFile(_folder, "A");
            // No using block here: the test needs the adapter after Close, so it disposes it by
            // hand at the end.
            var adapter = TestHost.NewAdapter(_folder);
            adapter.Open(path, DataAccessModeEnum.RW);
            var record = TestHost.Open(adapter, "A", _user, DataAccessModeEnum.RW);

            // Close throws ProjectNotClosedException while a record is open, and the record must
            // be disposed before the file can be closed.
            Assert.Throws<ProjectNotClosedException>(() => adapter.Close());
            record.Dispose();
            adapter.Close();

            // After Close the adapter lists no projects and refuses Save, as it does before any
            // Open; the file on disk keeps A.
            Assert.Empty(adapter.ProjectNames);
            Assert.Throws<ProjectFileNotOpenedException>(() => adapter.Save());
            adapter.Dispose();
            Assert.Equal(new[] { "A" }, ProjectsInFile(path));
        }

        [Fact]
        public void TheBulkDataPathMustBeAbsoluteAndEachRecordGetsItsOwnFolder()
        {
            var path = TestHost.CreateProjectFile(_folder, "A");
            var bulk = Path.Combine(_folder, "bulk");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                // A relative BulkDataPath throws ArgumentException. The absolute path is set
                // before Open, and each record's BulkDataRootPath is that path joined with its
                // ProjectID.
                Assert.Throws<ArgumentException>(() => adapter.BulkDataPath = "relative/bulk");
                adapter.BulkDataPath = bulk;
                adapter.Open(path, DataAccessModeEnum.RW);

                var record = TestHost.Open(adapter, "A", _user, DataAccessModeEnum.RW);
                Assert.Equal(Path.Combine(bulk, record.ProjectID), record.BulkDataRootPath);
                record.Dispose();
            }
        }

        [Fact]
        public void LargeEngineeringDataAndCustomAttributesComeBackWhole()
        {
            // The byte cast wraps every 256, so the 20000 bytes cycle through 0 to 255 (index 300
            // gives 44). The attributes are 9000 x's plus the a tags, 9007 characters in all; both
            // are compared whole after the reopen.
            var data = Enumerable.Range(0, 20000).Select(i => (byte)i).ToArray();
            var attributes = "<a>" + new string('x', 9000) + "</a>";
            var path = Path.Combine(_folder, "large.sdf");
            using (var adapter = TestHost.NewAdapter(_folder))
            {
                var record = adapter.CreateNewProjectRecord("A", _user);
                TestHost.Lock(record, _user);
                record.SaveEngineeringData(data);
                record.SaveCustomAttributes(attributes);
                record.Dispose();
                adapter.SaveAs(path);
                adapter.Close();
            }

            using (var adapter = TestHost.NewAdapter(_folder))
            {
                adapter.Open(path, DataAccessModeEnum.Readonly);
                var record = TestHost.Open(adapter, "A", _user, DataAccessModeEnum.Readonly);
                Assert.Equal(data, record.LoadEngineeringData());
                Assert.Equal(attributes, record.LoadCustomAttributes());
            }
        }

        /// <summary>
        /// Opens the file read-only in a fresh adapter in the file's own folder and returns the
        /// project names sorted. The using block disposes that adapter before the caller goes on.
        /// </summary>
        private static string[] ProjectsInFile(string path)
        {
            using (var adapter = TestHost.NewAdapter(Path.GetDirectoryName(path)))
            {
                adapter.Open(path, DataAccessModeEnum.Readonly);
                return adapter.ProjectNames.OrderBy(n => n).ToArray();
            }
        }
    }
}
