/*
 * Part of the SQL Server stand-in: writes the tokens of a TDS response message (little-endian
 * integers, UCS-2 strings) into memory, to be sent as packets by TdsSession.
 */
namespace SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Text;

    /// <summary>
    /// The column types the stand-in sends back.
    /// </summary>
    internal enum TdsColumnType
    {
        Guid,
        Int,
        BigInt,
        Float,
        NVarChar,
        VarBinary,
    }

    internal sealed class TdsWriter
    {
        public const byte DoneToken = 0xFD;
        public const byte DoneProcToken = 0xFE;
        public const byte DoneInProcToken = 0xFF;
        public const ushort DoneMore = 0x01;
        public const ushort DoneError = 0x02;
        public const ushort DoneCount = 0x10;
        public const ushort DoneAttention = 0x20;

        /// <summary>
        /// SQL_Latin1_General_CP1_CI_AS.
        /// </summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream _stream = new MemoryStream();

        public byte[] ToArray()
        {
            return _stream.ToArray();
        }

        public void Byte(byte value)
        {
            _stream.WriteByte(value);
        }

        public void Bytes(byte[] value)
        {
            _stream.Write(value, 0, value.Length);
        }

        public void UShort(int value)
        {
            this.Bytes(BitConverter.GetBytes((ushort)value));
        }

        public void Int(int value)
        {
            this.Bytes(BitConverter.GetBytes(value));
        }

        public void Long(long value)
        {
            this.Bytes(BitConverter.GetBytes(value));
        }

        /// <summary>
        /// A string with its length in characters in one byte.
        /// </summary>
        public void BVarChar(string value)
        {
            this.Byte((byte)value.Length);
            this.Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// A string with its length in characters in two bytes.
        /// </summary>
        public void UsVarChar(string value)
        {
            this.UShort(value.Length);
            this.Bytes(Encoding.Unicode.GetBytes(value));
        }

        /// <summary>
        /// Bytes with their length in one byte.
        /// </summary>
        public void BVarByte(byte[] value)
        {
            this.Byte((byte)value.Length);
            this.Bytes(value);
        }

        /// <summary>
        /// A token whose body starts with its own length in two bytes.
        /// </summary>
        public void LengthPrefixed(byte token, Action<TdsWriter> body)
        {
            var inner = new TdsWriter();
            body(inner);
            var bytes = inner.ToArray();
            this.Byte(token);
            this.UShort(bytes.Length);
            this.Bytes(bytes);
        }

        public void EnvChange(byte type, Action<TdsWriter> values)
        {
            this.LengthPrefixed(0xE3, w =>
            {
                w.Byte(type);
                values(w);
            });
        }

        /// <summary>
        /// The answer to a login: database, collation, login acknowledgement with a SQL Server
        /// 2008 R2 version, packet size.
        /// </summary>
        public void LoginAck(int packetSize)
        {
            // The database is always reported as master whatever the login named, and the
            // collation is always the fixed one above, while SQL Server reports the login's
            // database and the server's collation.
            this.EnvChange(1, w =>
            {
                w.BVarChar("master");
                w.BVarChar(string.Empty);
            });
            this.EnvChange(7, w =>
            {
                w.BVarByte(Collation);
                w.Byte(0);
            });
            this.LengthPrefixed(0xAD, w =>
            {
                w.Byte(1);
                w.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
                w.BVarChar("SQL Server stand-in");
                w.Bytes(new byte[] { 10, 50, 0x06, 0x40 });
            });
            this.EnvChange(4, w =>
            {
                w.BVarChar(packetSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
                w.BVarChar(packetSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
            });
            this.Done(DoneToken, 0, 0, 0);
        }

        public void Error(int number, byte severity, string message)
        {
            this.LengthPrefixed(0xAA, w =>
            {
                w.Int(number);
                w.Byte(1);
                w.Byte(severity);
                w.UsVarChar(message);
                w.BVarChar("SqlServerStandIn");
                w.BVarChar(string.Empty);
                w.Int(1);
            });
        }

        public void Done(byte token, ushort status, ushort command, long rowCount)
        {
            this.Byte(token);
            this.UShort(status);
            this.UShort(command);
            this.Long(rowCount);
        }

        public void ColumnMetadata(IList<string> names, IList<TdsColumnType> types)
        {
            this.Byte(0x81);
            this.UShort(names.Count);
            for (int i = 0; i < names.Count; i++)
            {
                this.Int(0);
                // nullable
                this.UShort(0x0001);
                // nvarchar and varbinary columns are always described as max types with user type
                // 0, whatever width the column has, while SQL Server reports each column's
                // declared width.
                switch (types[i])
                {
                    case TdsColumnType.Guid:
                        this.Bytes(new byte[] { 0x24, 16 });
                        break;
                    case TdsColumnType.Int:
                        this.Bytes(new byte[] { 0x26, 4 });
                        break;
                    case TdsColumnType.BigInt:
                        this.Bytes(new byte[] { 0x26, 8 });
                        break;
                    case TdsColumnType.Float:
                        this.Bytes(new byte[] { 0x6D, 8 });
                        break;
                    case TdsColumnType.NVarChar:
                        this.Bytes(new byte[] { 0xE7, 0xFF, 0xFF });
                        this.Bytes(Collation);
                        break;
                    case TdsColumnType.VarBinary:
                        this.Bytes(new byte[] { 0xA5, 0xFF, 0xFF });
                        break;
                }

                this.BVarChar(names[i]);
            }
        }

        /// <summary>
        /// One row; each value is DBNull or what SQLite gave for a column of that type.
        /// </summary>
        public void Row(IList<object> values, IList<TdsColumnType> types)
        {
            this.Byte(0xD1);
            for (int i = 0; i < values.Count; i++)
            {
                var value = values[i];
                var isNull = value == null || value is DBNull;
                switch (types[i])
                {
                    case TdsColumnType.Guid:
                        this.NullableFixed(isNull ? null : ToGuidBytes(value));
                        break;
                    case TdsColumnType.Int:
                        this.NullableFixed(isNull ? null : BitConverter.GetBytes(Convert.ToInt32(value)));
                        break;
                    case TdsColumnType.BigInt:
                        this.NullableFixed(isNull ? null : BitConverter.GetBytes(Convert.ToInt64(value)));
                        break;
                    case TdsColumnType.Float:
                        this.NullableFixed(isNull ? null : BitConverter.GetBytes(Convert.ToDouble(value)));
                        break;
                    case TdsColumnType.NVarChar:
                        this.PartiallyLengthPrefixed(isNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(value)));
                        break;
                    case TdsColumnType.VarBinary:
                        this.PartiallyLengthPrefixed(isNull ? null : (value as byte[] ?? ToGuidBytes(value)));
                        break;
                }
            }
        }

        private static byte[] ToGuidBytes(object value)
        {
            if (value is Guid)
            {
                return ((Guid)value).ToByteArray();
            }

            var bytes = value as byte[];
            return bytes ?? new Guid(Convert.ToString(value)).ToByteArray();
        }

        private void NullableFixed(byte[] value)
        {
            if (value == null)
            {
                this.Byte(0);
                return;
            }

            this.BVarByte(value);
        }

        /// <summary>
        /// A max-sized value: its total length, one chunk and the terminator; null is all ones.
        /// </summary>
        private void PartiallyLengthPrefixed(byte[] value)
        {
            if (value == null)
            {
                this.Long(-1);
                return;
            }

            this.Long(value.Length);
            if (value.Length > 0)
            {
                this.Int(value.Length);
                this.Bytes(value);
            }

            this.Int(0);
        }
    }
}
