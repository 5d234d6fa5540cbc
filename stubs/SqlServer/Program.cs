/*
 * Stand-in for SQL Server: starts the TDS server of TdsServer.cs on 127.0.0.1.
 * Usage: SqlServer.exe [port]   (1433 when no port is given)
 */
namespace SqlServer
{
    using System;
    using System.Globalization;
    using System.Threading;

    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 1433;
            var server = new TdsServer();
            server.Start(port);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}", server.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
