/*
 * Lazily starts one TdsServer per process and publishes its connection string through the
 * environment variable named by OptionManager.ConnectionStringVariable. It then hands out a fresh
 * temporary folder per call. Adapters keep their catalog under that folder, and project files are
 * saved there. NewFolder should run before NewAdapter or CreateProjectFile, since it is what
 * starts the server and sets the variable.
 */
namespace SydaRio.FdtContainer.DbAdapter.Tests
{
    using System;
    using System.IO;
    using System.Text;
    using FrameSoft.FrameUtil;
    using OEMFDTContainer.Runtime;
    using OEMFDTContainer.Runtime.Callbacks;
    using SqlServer;

    /// <summary>
    /// Does the host's part for the tests: starts the SQL Server stand-in once on a free port,
    /// points the option store at it, and makes folders, adapters and project files.
    /// </summary>
    internal static class TestHost
    {
        /// <summary>
        /// Guards the check-and-start of _server so parallel tests create only one server; nothing
        /// here ever stops it.
        /// </summary>
        private static readonly object StartLock = new object();
        private static TdsServer _server;

        public static string NewFolder()
        {
            lock (StartLock)
            {
                if (_server == null)
                {
                    _server = new TdsServer();
                    // Port 0 lets the operating system choose a free port, which Port then reports
                    // for the connection string.
                    _server.Start(0);
                    Environment.SetEnvironmentVariable(OptionManager.ConnectionStringVariable, "Data Source=127.0.0.1," + _server.Port + ";User ID=fdt;Password=fdt;Pooling=false");
                }
            }

            // The "N" format gives 32 hex digits without hyphens, so each call gets a distinct
            // folder.
            var folder = Path.Combine(Path.GetTempPath(), "dbadapter-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static IDBAdapter2 NewAdapter(string folder)
        {
            return new DBAdapter2(Path.Combine(folder, "catalog", "catalog.xml"));
        }

        /// <summary>
        /// A project file holding the named projects, each with its name as engineering data.
        /// </summary>
        public static string CreateProjectFile(string folder, params string[] projectNames)
        {
            var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".sdf");
            var user = new UserInformation("creator");
            using (var adapter = NewAdapter(folder))
            {
                foreach (var name in projectNames)
                {
                    // Each record is locked for the creator before its engineering data is saved,
                    // then disposed before the next name.
                    var record = adapter.CreateNewProjectRecord(name, user);
                    Lock(record, user);
                    record.SaveEngineeringData(Encoding.UTF8.GetBytes(name));
                    record.Dispose();
                }

                // Writes all the projects created above into the new .sdf file before the adapter
                // is closed.
                adapter.SaveAs(path);
                adapter.Close();
            }

            return path;
        }

        public static IProjectRecord2 Open(IDBAdapter2 adapter, string name, UserInformation user, DataAccessModeEnum mode)
        {
            UserInformation[] competitors;
            // The competitors output is discarded.
            return adapter.GetProjectRecord(name, user, mode, out competitors);
        }

        public static void Lock(IDBRecord2 record, UserInformation user)
        {
            UserInformation lockedBy;
            record.Lock(user, out lockedBy);
        }

        public static string Text(byte[] data)
        {
            // A null array yields null instead of throwing.
            return data == null ? null : Encoding.UTF8.GetString(data);
        }
    }
}
