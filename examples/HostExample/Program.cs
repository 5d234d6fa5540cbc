/*
 * Does the FDT container's part for the database adapter, and no more.
 * Usage: HostExample.exe <project file> <project name> <text>
 * Where the file does not exist, it creates the project with <text> as its data and saves it as
 * the file. Where it exists, it prints what the project holds and saves <text> as its new
 * engineering data.
 */
namespace HostExample
{
    using System;
    using System.IO;
    using System.Text;
    using OEMFDTContainer.Runtime;
    using OEMFDTContainer.Runtime.Callbacks;
    using SydaRio.FdtContainer.DbAdapter;

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Exit code 2 is kept for a wrong argument count, apart from the 1 that a failed open,
            // a missing record or any exception gives, and the 0 of success.
            if (args.Length != 3)
            {
                Console.WriteLine("Usage: HostExample.exe <project file> <project name> <text>");
                return 2;
            }

            string file = args[0], projectName = args[1], text = args[2];
            var user = new UserInformation(Environment.UserName);
            // The catalog path is derived from the project file's absolute location, so a relative
            // name such as "a.fdt" run from "C:\p" gives "C:\p\DtmCatalog\catalog.xml".
            var catalogLocation = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(file)), "DtmCatalog", "catalog.xml");
            IDBAdapter2 adapter = new DBAdapter2(catalogLocation);
            try
            {
                // Only the file's existence chooses the path; an existing file that is no project
                // goes to UpdateProject, where a false Open gives exit code 1.
                if (!File.Exists(file))
                {
                    CreateProject(adapter, file, projectName, user, text);
                    return 0;
                }

                return UpdateProject(adapter, file, projectName, user, text) ? 0 : 1;
            }
            catch (Exception exception)
            {
                Console.WriteLine("Error: {0}: {1}", exception.GetType().Name, exception.Message);
                return 1;
            }
            finally
            {
                // Runs on every exit, so the adapter is disposed even after CreateProject or
                // UpdateProject has already closed it.
                adapter.Dispose();
            }
        }

        private static void CreateProject(IDBAdapter2 adapter, string file, string projectName, UserInformation user, string text)
        {
            Console.WriteLine("Creating project '{0}' for user '{1}'", projectName, user.UserName);
            // The record lives only in the adapter until SaveAs below writes the file.
            var record = adapter.CreateNewProjectRecord(projectName, user);
            UserInformation lockedBy;
            Console.WriteLine("Lock: {0}", record.Lock(user, out lockedBy));
            // The same text is stored twice: as UTF-8 bytes of engineering data and as the
            // custom-attribute string.
            record.SaveEngineeringData(Encoding.UTF8.GetBytes(text));
            record.SaveCustomAttributes(text);
            Console.WriteLine("Wrote engineering data and custom attributes: {0}", text);

            // A fresh GUID string as id makes each run's DTM distinct.
            var dtm = record.DTMTable.Add(Guid.NewGuid().ToString());
            // The instance data is locked before its format id is set and its "DTM.xml" entry is
            // written.
            dtm.InstanceData.Lock(user, out lockedBy);
            dtm.InstanceData.FormatId = Guid.NewGuid();
            dtm.InstanceData.AddRecord("DTM.xml").WriteData(Encoding.UTF8.GetBytes(text));
            Console.WriteLine("Added DTM {0} with format id {1} and instance data 'DTM.xml'", dtm.DTMID, dtm.InstanceData.FormatId);

            var node = record.TopologyTable.Add(Guid.NewGuid().ToString());
            Console.WriteLine("Added topology node {0}", node.NodeID);

            // Order matters: SaveAs writes the file, then the record is disposed, then the adapter
            // closed.
            adapter.SaveAs(file);
            Console.WriteLine("Saved as {0}", file);
            record.Dispose();
            adapter.Close();
            Console.WriteLine("Closed");
        }

        private static bool UpdateProject(IDBAdapter2 adapter, string file, string projectName, UserInformation user, string text)
        {
            // The check result is only printed; whether to go on is decided by Open.
            Console.WriteLine("CheckProjectFile: {0}", DBAdapter2.CheckProjectFile(file));
            var opened = adapter.Open(file, DataAccessModeEnum.RW);
            Console.WriteLine("Open: {0}", opened);
            if (!opened)
            {
                return false;
            }

            Console.WriteLine("Projects: {0}", string.Join(", ", adapter.ProjectNames));

            IProjectRecord2 record;
            // A name missing from the file is added as a new record, so the listing below then
            // shows an empty project.
            if (adapter.ProjectNames.Contains(projectName))
            {
                UserInformation[] competitors;
                // A null record, such as one refused to this user, ends the run with exit code 1.
                record = adapter.GetProjectRecord(projectName, user, DataAccessModeEnum.RW, out competitors);
                Console.WriteLine("Opened project '{0}' read/write: {1}", projectName, record != null);
                if (record == null)
                {
                    return false;
                }
            }
            else
            {
                record = adapter.CreateNewProjectRecord(projectName, user);
                Console.WriteLine("Created project '{0}'", projectName);
            }

            Console.WriteLine("Engineering data: {0}", Text(record.LoadEngineeringData()));
            Console.WriteLine("Custom attributes: {0}", record.LoadCustomAttributes());
            // Entries are read by position, from 0 to Count()-1, with Count() asked again on each
            // pass.
            for (int i = 0; i < record.DTMTable.Count(); i++)
            {
                var dtm = record.DTMTable[i];
                Console.WriteLine("DTM {0}, format id {1}", dtm.DTMID, dtm.InstanceData.FormatId);
                for (int j = 0; j < dtm.InstanceData.Count(); j++)
                {
                    var instanceData = dtm.InstanceData[j];
                    Console.WriteLine("  Instance data '{0}': {1}", instanceData.Key, Text(instanceData.ReadData()));
                }
            }

            for (int i = 0; i < record.TopologyTable.Count(); i++)
            {
                Console.WriteLine("Topology node {0}", record.TopologyTable[i].NodeID);
            }

            UserInformation lockedBy;
            // Only the engineering data is replaced; custom attributes, DTMs and topology nodes
            // are left as listed, and Save writes back to the opened file.
            Console.WriteLine("Lock: {0}", record.Lock(user, out lockedBy));
            record.SaveEngineeringData(Encoding.UTF8.GetBytes(text));
            adapter.Save();
            Console.WriteLine("Saved new engineering data: {0}", text);
            record.Dispose();
            adapter.Close();
            Console.WriteLine("Closed");
            return true;
        }

        private static string Text(byte[] data)
        {
            // Null prints as "(none)"; otherwise the bytes are decoded as UTF-8, the encoding used
            // when writing, so 0x68 0x69 gives "hi".
            return data == null ? "(none)" : Encoding.UTF8.GetString(data);
        }
    }
}
