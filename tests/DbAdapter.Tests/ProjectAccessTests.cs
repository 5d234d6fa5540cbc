/*
 * Each test gets its own folder and adapter from the constructor, with project A created and the
 * adapter opened read-write on its file. The test then opens A as alice and bob in different modes
 * and checks which opens give a record. A refused open returns null and fills competitors with the
 * users who already hold the project.
 */
namespace SydaRio.FdtContainer.DbAdapter.Tests
{
    using System;
    using OEMFDTContainer.Runtime;
    using OEMFDTContainer.Runtime.Callbacks;
    using Xunit;

    /// <summary>
    /// The rules for opens of one project beside each other, through DBAdapter2.GetProjectRecord.
    /// </summary>
    public class ProjectAccessTests : IDisposable
    {
        private readonly UserInformation _alice = new UserInformation("alice");
        private readonly UserInformation _bob = new UserInformation("bob");
        private readonly IDBAdapter2 _adapter;

        public ProjectAccessTests()
        {
            var folder = TestHost.NewFolder();
            _adapter = TestHost.NewAdapter(folder);
            _adapter.Open(TestHost.CreateProjectFile(folder, "A"), DataAccessModeEnum.RW);
        }

        public void Dispose()
        {
            _adapter.Dispose();
        }

        [Fact]
        public void ReadOnlyOpensGoBesideEachOther()
        {
            Assert.NotNull(TestHost.Open(_adapter, "A", _alice, DataAccessModeEnum.Readonly));
            Assert.NotNull(TestHost.Open(_adapter, "A", _bob, DataAccessModeEnum.Readonly));
        }

        [Fact]
        public void AReadWriteOpenGoesBesideReadOnlySessions()
        {
            TestHost.Open(_adapter, "A", _alice, DataAccessModeEnum.Readonly);

            var record = TestHost.Open(_adapter, "A", _bob, DataAccessModeEnum.RW);

            Assert.NotNull(record);
            // The read-write record opened beside alice's read-only session must also work: its
            // engineering data is expected to read back as A.
            Assert.Equal("A", TestHost.Text(record.LoadEngineeringData()));
        }

        [Fact]
        public void ASecondReadWriteOpenIsRefusedAlsoForItsHolder()
        {
            TestHost.Open(_adapter, "A", _alice, DataAccessModeEnum.RW);

            UserInformation[] competitors;
            // Alice asking again for read-write while she already holds it is refused, and she is
            // the only competitor returned.
            Assert.Null(_adapter.GetProjectRecord("A", _alice, DataAccessModeEnum.RW, out competitors));
            Assert.Equal(new[] { _alice }, competitors);
        }

        [Fact]
        public void AnyOpenByAnotherUserIsRefusedWhileAReadWriteOneIsOpen()
        {
            TestHost.Open(_adapter, "A", _alice, DataAccessModeEnum.Readonly);
            TestHost.Open(_adapter, "A", _bob, DataAccessModeEnum.RW);

            UserInformation[] competitors;
            // Alice is refused even a read-only open, though she already holds one, and both
            // current holders come back with alice first.
            Assert.Null(_adapter.GetProjectRecord("A", _alice, DataAccessModeEnum.Readonly, out competitors));
            Assert.Equal(new[] { _alice, _bob }, competitors);
            Assert.Null(_adapter.GetProjectRecord("A", _alice, DataAccessModeEnum.RW, out competitors));
        }
    }
}
