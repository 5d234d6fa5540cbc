/*
 * Stand-in for the container's option store (FrameSoft.FrameUtil). It holds the one option the
 * database adapter reads: the SQL Server connection string, taken from the environment variable
 * FRAMEUTIL_CONNECTION_STRING, or else pointing at the SQL Server stand-in on this machine.
 */
namespace FrameSoft.FrameUtil
{
    using System;

    public class OptionManager
    {
        /// <summary>
        /// The name of the environment variable that holds the connection string.
        /// </summary>
        public const string ConnectionStringVariable = "FRAMEUTIL_CONNECTION_STRING";

        /// <summary>
        /// Not pooled: a pooled session would keep a project file open after it is closed.
        /// </summary>
        private const string DefaultConnectionString = "Data Source=127.0.0.1,1433;User ID=fdt;Password=fdt;Pooling=false";

        private static readonly OptionManager Instance = new OptionManager();

        public static OptionManager GetInstance()
        {
            return Instance;
        }

        public string ConnectionString
        {
            get
            {
                return Environment.GetEnvironmentVariable(ConnectionStringVariable) ?? DefaultConnectionString;
            }
        }
    }
}
