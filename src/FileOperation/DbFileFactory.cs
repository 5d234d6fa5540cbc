/*
 * Picks the project database handler for a path: a path on a fixed local drive gets a LocalDbFile,
 * and any other path, including UNC, unparsable or rootless ones, gets a RemoteDbFile.
 */
using System;
using System.Linq;
using System.IO;

namespace SydaRio.FdtContainer.DbAdapter.FileOperation
{
    internal static class DbFileFactory
    {
        public static IDbFile CreateDbFileOperation(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                if (path == null)
                {
                    throw new ArgumentNullException("path");
                }
                throw new ArgumentException("path");
            }
            return IsInLocalDrive(path) ? (IDbFile)new LocalDbFile(path) : new RemoteDbFile(path);
        }

        private static bool IsInLocalDrive(string path)
        {
            Uri uri;
            try
            {
                // A relative path makes the Uri constructor throw, so it counts as not local.
                uri = new Uri(path);
            }
            catch (Exception)
            {
                return false;
            }
            if (uri.IsUnc)
            {
                return false;
            }
            string driveName = Path.GetPathRoot(path);
            if (string.IsNullOrEmpty(driveName))
            {
                return false;
            }
            // For C:\data\p.db the root C:\ matches a drive Name C:\ ignoring case, but only a
            // Fixed drive counts, so a network or removable letter leads to RemoteDbFile.
            return DriveInfo.GetDrives().Any(d => DriveMatch(d, driveName));
        }

        private static bool DriveMatch(DriveInfo info, string name)
        {
            return info.DriveType == DriveType.Fixed && string.Compare(name, info.Name, StringComparison.CurrentCultureIgnoreCase) == 0;
        }
    }
}
