/*
 * Part of the SQL Server stand-in: one client connection. It reads TDS messages (packets up to the
 * end-of-message flag), answers pre-login without encryption, logs in on the SQLite file named in
 * AttachDbFilename, and then serves SQL batches, sp_executesql calls, transaction requests and
 * attentions until the client closes the connection.
 */
namespace SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Text;

    internal sealed class TdsSession
    {
        private const byte SqlBatchMessage = 0x01;
        private const byte RpcMessage = 0x03;
        private const byte AttentionMessage = 0x06;
        private const byte TransactionManagerMessage = 0x0E;
        private const byte Login7Message = 0x10;
        private const byte PreLoginMessage = 0x12;
        private const ushort ExecuteSqlProcId = 10;

        private readonly TcpClient _client;
        private readonly NetworkStream _stream;
        private int _packetSize = 4096;
        private SqliteBatch _database;
        private long _transactionCount;

        public TdsSession(TcpClient client)
        {
            _client = client;
            _stream = client.GetStream();
        }

        public void Run()
        {
            try
            {
                if (this.Login())
                {
                    this.Serve();
                }
            }
            catch (IOException)
            {
                // The client went away (EndOfStreamException is one too).
            }
            finally
            {
                if (_database != null)
                {
                    _database.Dispose();
                }

                _client.Close();
            }
        }

        /// <summary>
        /// Login takes only the packet size and AttachDbFilename from LOGIN7. The user name and
        /// password are never checked, so any credentials are accepted once the file opens, whereas
        /// SQL Server authenticates each login.
        /// </summary>
        private bool Login()
        {
            byte type;
            this.ReadMessage(out type);
            this.Send(PreLoginResponse());

            var login = new PayloadReader(this.ReadMessage(out type));
            if (type != Login7Message)
            {
                return false;
            }

            var requestedPacketSize = login.IntAt(8);
            if (requestedPacketSize >= 512)
            {
                _packetSize = requestedPacketSize;
            }

            // AttachDbFilename: offset and length in characters at byte 82 of LOGIN7.
            var file = login.UnicodeAt(login.UShortAt(82), login.UShortAt(84));

            var response = new TdsWriter();
            string error;
            _database = SqliteBatch.Open(file, out error);
            if (_database == null)
            {
                response.Error(18456, 14, error);
                response.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
                this.Send(response.ToArray());
                return false;
            }

            response.LoginAck(_packetSize);
            this.Send(response.ToArray());
            return true;
        }

        private void Serve()
        {
            while (true)
            {
                byte type;
                var payload = this.ReadMessage(out type);
                var response = new TdsWriter();
                switch (type)
                {
                    case SqlBatchMessage:
                        var batch = new PayloadReader(payload);
                        batch.SkipAllHeaders();
                        _database.Execute(batch.RestAsUnicode(), new Dictionary<string, object>(), false, response);
                        break;
                    case RpcMessage:
                        this.ExecuteRpc(new PayloadReader(payload), response);
                        break;
                    case TransactionManagerMessage:
                        this.ExecuteTransactionRequest(new PayloadReader(payload), response);
                        break;
                    // Each request is answered in full before the next message is read, so an
                    // attention cancels nothing and only gets a done token with the attention
                    // flag, whereas SQL Server stops the running request.
                    case AttentionMessage:
                        response.Done(TdsWriter.DoneToken, TdsWriter.DoneAttention, 0, 0);
                        break;
                    default:
                        // Other message types, bulk load among them, are refused with error 50000,
                        // while SQL Server serves them.
                        response.Error(50000, 16, "Unsupported TDS message type " + type + ".");
                        response.Done(TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
                        break;
                }

                this.Send(response.ToArray());
            }
        }

        /// <summary>
        /// sp_executesql: the statement, the declarations, then the named values.
        /// </summary>
        private void ExecuteRpc(PayloadReader request, TdsWriter response)
        {
            request.SkipAllHeaders();
            var nameLength = request.UShort();
            var isExecuteSql = nameLength == 0xFFFF
                ? request.UShort() == ExecuteSqlProcId
                : string.Equals(request.Unicode(nameLength), "sp_executesql", StringComparison.OrdinalIgnoreCase);
            request.UShort();

            // Every procedure other than sp_executesql, asked for by name or by its id 10, fails
            // with error 2812, while SQL Server runs any stored procedure the login may execute.
            if (!isExecuteSql)
            {
                response.Error(2812, 16, "Only sp_executesql can be called.");
                response.Done(TdsWriter.DoneProcToken, TdsWriter.DoneError, 0, 0);
                return;
            }

            string statement = null;
            var parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            try
            {
                for (int index = 0; !request.AtEnd; index++)
                {
                    var name = request.Unicode(request.Byte());
                    // The status flags of each parameter are skipped, so output parameters get no
                    // value back, unlike SQL Server, which returns them after the call.
                    request.Byte();
                    var value = request.TypedValue();
                    if (index == 0)
                    {
                        statement = (string)value;
                    }
                    else if (index > 1)
                    {
                        parameters[name] = value;
                    }
                }
            }
            catch (NotSupportedException exception)
            {
                response.Error(50000, 16, exception.Message);
                response.Done(TdsWriter.DoneProcToken, TdsWriter.DoneError, 0, 0);
                return;
            }

            _database.Execute(statement, parameters, true, response);
        }

        private void ExecuteTransactionRequest(PayloadReader request, TdsWriter response)
        {
            request.SkipAllHeaders();
            var requestType = request.UShort();
            var descriptor = BitConverter.GetBytes(_transactionCount);
            string error;
            // Only begin (5), commit (7) and rollback (8) are carried out. Other transaction
            // manager requests, such as saving a transaction point, get an error here, while SQL
            // Server carries them out.
            switch (requestType)
            {
                case 5:
                    error = _database.RunTransactionStatement("BEGIN");
                    if (error == null)
                    {
                        descriptor = BitConverter.GetBytes(++_transactionCount);
                        response.EnvChange(8, w =>
                        {
                            w.BVarByte(descriptor);
                            w.Byte(0);
                        });
                    }

                    break;
                case 7:
                case 8:
                    error = _database.RunTransactionStatement(requestType == 7 ? "COMMIT" : "ROLLBACK");
                    if (error == null)
                    {
                        response.EnvChange((byte)(requestType == 7 ? 9 : 10), w =>
                        {
                            w.Byte(0);
                            w.BVarByte(descriptor);
                        });
                    }

                    break;
                default:
                    error = "Unsupported transaction request " + requestType + ".";
                    break;
            }

            if (error != null)
            {
                response.Error(50000, 16, error);
            }

            response.Done(TdsWriter.DoneToken, error == null ? (ushort)0 : TdsWriter.DoneError, 0, 0);
        }

        /// <summary>
        /// Version, encryption not supported, no instance, no thread id, no MARS.
        /// </summary>
        private static byte[] PreLoginResponse()
        {
            var options = new[]
            {
                new byte[] { 0 }, new byte[] { 10, 50, 0x06, 0x40, 0, 0 },
                new byte[] { 1 }, new byte[] { 2 },
                new byte[] { 2 }, new byte[] { 0 },
                new byte[] { 3 }, new byte[0],
                new byte[] { 4 }, new byte[] { 0 },
            };
            var header = new TdsWriter();
            var data = new TdsWriter();
            var offset = (options.Length / 2 * 5) + 1;
            for (int i = 0; i < options.Length; i += 2)
            {
                header.Byte(options[i][0]);
                header.Bytes(new[] { (byte)(offset >> 8), (byte)offset, (byte)(options[i + 1].Length >> 8), (byte)options[i + 1].Length });
                data.Bytes(options[i + 1]);
                offset += options[i + 1].Length;
            }

            header.Byte(0xFF);
            header.Bytes(data.ToArray());
            return header.ToArray();
        }

        private byte[] ReadMessage(out byte type)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                this.ReadExactly(header);
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                this.ReadExactly(body);
                message.Write(body, 0, body.Length);
                type = header[0];
            }
            while ((header[1] & 0x01) == 0);

            return message.ToArray();
        }

        private void ReadExactly(byte[] buffer)
        {
            for (int read = 0; read < buffer.Length;)
            {
                var count = _stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    throw new EndOfStreamException();
                }

                read += count;
            }
        }

        /// <summary>
        /// Sends a response message as tabular result packets of the session's packet size.
        /// </summary>
        private void Send(byte[] message)
        {
            var chunk = _packetSize - 8;
            byte packetId = 1;
            for (int offset = 0; offset == 0 || offset < message.Length; offset += chunk)
            {
                var length = Math.Min(chunk, message.Length - offset);
                var last = offset + length >= message.Length;
                var packet = new byte[length + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(message, offset, packet, 8, length);
                _stream.Write(packet, 0, packet.Length);
            }
        }

        /// <summary>
        /// Reads the fields of a request message.
        /// </summary>
        private sealed class PayloadReader
        {
            private readonly byte[] _data;
            private int _position;

            public PayloadReader(byte[] data)
            {
                _data = data;
            }

            public bool AtEnd
            {
                get { return _position >= _data.Length; }
            }

            public int IntAt(int offset)
            {
                return BitConverter.ToInt32(_data, offset);
            }

            public int UShortAt(int offset)
            {
                return BitConverter.ToUInt16(_data, offset);
            }

            public string UnicodeAt(int offset, int characters)
            {
                return Encoding.Unicode.GetString(_data, offset, characters * 2);
            }

            /// <summary>
            /// The headers before a batch, call or transaction request start with their total
            /// length.
            /// </summary>
            public void SkipAllHeaders()
            {
                _position += BitConverter.ToInt32(_data, _position);
            }

            public string RestAsUnicode()
            {
                return Encoding.Unicode.GetString(_data, _position, _data.Length - _position);
            }

            public byte Byte()
            {
                return _data[_position++];
            }

            public int UShort()
            {
                _position += 2;
                return BitConverter.ToUInt16(_data, _position - 2);
            }

            public string Unicode(int characters)
            {
                return Encoding.Unicode.GetString(this.Bytes(characters * 2));
            }

            public byte[] Bytes(int count)
            {
                var bytes = new byte[count];
                Array.Copy(_data, _position, bytes, 0, count);
                _position += count;
                return bytes;
            }

            /// <summary>
            /// A parameter's type and value: uniqueidentifier as its 16 bytes, int and bigint as int
            /// and long, nvarchar as string, varbinary as bytes; null as DBNull.
            /// </summary>
            public object TypedValue()
            {
                var type = this.Byte();
                // Only uniqueidentifier, intn, nvarchar and varbinary parameters are read, and any
                // other type makes the call fail with error 50000, whereas SQL Server accepts all
                // of its types.
                switch (type)
                {
                    case 0x24:
                    case 0x26:
                        this.Byte();
                        var length = this.Byte();
                        if (length == 0)
                        {
                            return DBNull.Value;
                        }

                        var bytes = this.Bytes(length);
                        return type == 0x24 ? (object)bytes : length == 4 ? BitConverter.ToInt32(bytes, 0) : BitConverter.ToInt64(bytes, 0);
                    case 0xE7:
                    case 0xA5:
                        var maxLength = this.UShort();
                        if (type == 0xE7)
                        {
                            this.Bytes(5);
                        }

                        var data = maxLength == 0xFFFF ? this.PartiallyLengthPrefixed() : this.ShortLengthPrefixed();
                        if (data == null)
                        {
                            return DBNull.Value;
                        }

                        return type == 0xE7 ? (object)Encoding.Unicode.GetString(data) : data;
                    default:
                        throw new NotSupportedException("Unsupported parameter type 0x" + type.ToString("X2") + ".");
                }
            }

            private byte[] ShortLengthPrefixed()
            {
                var length = this.UShort();
                return length == 0xFFFF ? null : this.Bytes(length);
            }

            private byte[] PartiallyLengthPrefixed()
            {
                var total = BitConverter.ToInt64(this.Bytes(8), 0);
                if (total == -1)
                {
                    return null;
                }

                var value = new MemoryStream();
                for (var chunk = BitConverter.ToInt32(this.Bytes(4), 0); chunk != 0; chunk = BitConverter.ToInt32(this.Bytes(4), 0))
                {
                    value.Write(this.Bytes(chunk), 0, chunk);
                }

                return value.ToArray();
            }
        }
    }
}
