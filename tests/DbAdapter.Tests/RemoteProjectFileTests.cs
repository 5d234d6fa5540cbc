/*
 * Saves, checks, reopens and rewrites a project file given by a relative path, so the adapter has
 * to round-trip the file through its local copy.
 */
namespace SydaRio.FdtContainer.DbAdapter.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using OEMFDTContainer.Runtime;
    using Xunit;

    /// <summary>
    /// Project files off the local drive: a relative path is not on a local fixed drive, so the
    /// adapter works on a local copy and writes it back on every save.
    /// </summary>
    public class RemoteProjectFileTests
    {
        [Fact]
        public void AFileOffTheLocalDriveIsCreatedSavedAndReopenedWithItsData()
        {
            var folder = TestHost.NewFolder();
            // The relative name resolves against the current directory, not the test folder, so
            // the finally block deletes it by the same relative path.
            var relativePath = "remote-" + Guid.NewGuid().ToString("N") + ".sdf";
            var user = new UserInformation("alice");
            try
            {
                using (var adapter = TestHost.NewAdapter(folder))
                {
                    var record = adapter.CreateNewProjectRecord("A", user);
                    TestHost.Lock(record, user);
                    record.SaveEngineeringData(Encoding.UTF8.GetBytes("first"));
                    record.Dispose();
                    adapter.SaveAs(relativePath);
                    adapter.Close();
                }

                // CheckProjectFile accepts the relative path and finds the file valid.
                Assert.Equal(ProjectFileState.Valid, DBAdapter2.CheckProjectFile(relativePath));
                using (var adapter = TestHost.NewAdapter(folder))
                {
                    Assert.True(adapter.Open(relativePath, DataAccessModeEnum.RW));
                    // The adapter holds the file while it works on its local copy.
                    Assert.Throws<IOException>(() => new FileStream(relativePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite));
                    var record = TestHost.Open(adapter, "A", user, DataAccessModeEnum.RW);
                    Assert.Equal("first", TestHost.Text(record.LoadEngineeringData()));
                    TestHost.Lock(record, user);
                    record.SaveEngineeringData(Encoding.UTF8.GetBytes("second"));
                    // Save has to write the local copy back to the relative path; the third
                    // adapter reads "second" from it.
                    adapter.Save();
                    record.Dispose();
                    adapter.Close();
                }

                using (var adapter = TestHost.NewAdapter(folder))
                {
                    adapter.Open(relativePath, DataAccessModeEnum.Readonly);
                    Assert.Equal("second", TestHost.Text(TestHost.Open(adapter, "A", user, DataAccessModeEnum.Readonly).LoadEngineeringData()));
                }
            }
            finally
            {
                // The file is outside the test folder, so it is removed here even when an assert
                // fails.
                File.Delete(relativePath);
            }
        }
    }
}
