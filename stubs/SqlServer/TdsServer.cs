/*
 * Stand-in for SQL Server. A TDS 7.4 server on 127.0.0.1 that answers the requests of a SqlClient
 * connection (pre-login, login, SQL batches, sp_executesql calls and transaction requests) and
 * hands each statement to SQLite through Mono.Data.Sqlite. The database of a session is the SQLite
 * file that its login names in AttachDbFilename; a login whose file is missing or is no database
 * is refused. Nothing is encrypted.
 */
namespace SqlServer
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    /// <summary>
    /// Accepts TDS connections and serves each one on a thread of its own.
    /// </summary>
    public sealed class TdsServer : IDisposable
    {
        private TcpListener _listener;

        /// <summary>
        /// The port the server listens on, known once it is started.
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Starts listening on 127.0.0.1; port 0 takes a free port.
        /// </summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            this.Port = ((IPEndPoint)_listener.LocalEndpoint).Port;

            var acceptThread = new Thread(this.AcceptLoop) { IsBackground = true, Name = "TDS accept" };
            acceptThread.Start();
        }

        public void Dispose()
        {
            if (_listener != null)
            {
                _listener.Stop();
                _listener = null;
            }
        }

        private void AcceptLoop()
        {
            var listener = _listener;
            while (true)
            {
                TcpClient client;
                try
                {
                    client = listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }

                var sessionThread = new Thread(() => new TdsSession(client).Run()) { IsBackground = true, Name = "TDS session" };
                sessionThread.Start();
            }
        }
    }
}
