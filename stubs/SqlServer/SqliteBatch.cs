/*
 * Part of the SQL Server stand-in: the SQLite database of one session. It rewrites only the T-SQL
 * that SQLite does not take (TOP (n), CONVERT(Int,SCOPE_IDENTITY()), statements split at a blank
 * line), runs each statement with the values as parameters, and writes the results as TDS tokens:
 * typed columns, rows and the true row counts.
 */
namespace SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Mono.Data.Sqlite;

    internal sealed class SqliteBatch : IDisposable
    {
        private static readonly Regex BlankLine = new Regex(@"\r?\n[ \t]*\r?\n");
        private static readonly Regex Top = new Regex(@"^\s*SELECT\s+TOP\s*\(\s*(\d+)\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex ScopeIdentity = new Regex(@"CONVERT\s*\(\s*Int\s*,\s*SCOPE_IDENTITY\s*\(\s*\)\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex ParameterName = new Regex(@"@\w+");

        private readonly SqliteConnection _connection;

        private SqliteBatch(SqliteConnection connection)
        {
            _connection = connection;
        }

        /// <summary>
        /// Opens the SQLite file of a login; a missing file or one that is no database gives null
        /// and the reason.
        /// </summary>
        public static SqliteBatch Open(string file, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(file) || !File.Exists(file) || new FileInfo(file).Length == 0)
            {
                error = "Cannot open database file '" + file + "': it does not exist.";
                return null;
            }

            var connection = new SqliteConnection("Data Source=" + file);
            try
            {
                connection.Open();
                using (var command = new SqliteCommand("SELECT count(*) FROM sqlite_master", connection))
                {
                    command.ExecuteScalar();
                }

                return new SqliteBatch(connection);
            }
            catch (SqliteException exception)
            {
                connection.Dispose();
                error = "Cannot open database file '" + file + "': " + exception.Message;
                return null;
            }
        }

        /// <summary>
        /// Runs a transaction statement and gives the error message where it fails.
        /// </summary>
        public string RunTransactionStatement(string statement)
        {
            try
            {
                using (var command = new SqliteCommand(statement, _connection))
                {
                    command.ExecuteNonQuery();
                }

                return null;
            }
            catch (SqliteException exception)
            {
                return exception.Message;
            }
        }

        /// <summary>
        /// Runs the statements of a batch or of an sp_executesql call and writes their results; a
        /// failing statement ends the batch with an error.
        /// </summary>
        public void Execute(string sql, IDictionary<string, object> parameters, bool inProcedure, TdsWriter response)
        {
            var statements = BlankLine.Split(sql).Where(s => s.Trim().Length > 0).ToList();
            var doneToken = inProcedure ? TdsWriter.DoneInProcToken : TdsWriter.DoneToken;
            for (int i = 0; i < statements.Count; i++)
            {
                try
                {
                    // A result is written whole or not at all.
                    long rowCount;
                    var result = new TdsWriter();
                    var command = this.ExecuteStatement(Translate(statements[i]), parameters, result, out rowCount);
                    response.Bytes(result.ToArray());
                    var more = inProcedure || i < statements.Count - 1 ? TdsWriter.DoneMore : (ushort)0;
                    response.Done(doneToken, (ushort)(more | TdsWriter.DoneCount), command, rowCount);
                }
                catch (Exception exception)
                {
                    response.Error(50000, 16, exception.Message);
                    response.Done(inProcedure ? TdsWriter.DoneProcToken : TdsWriter.DoneToken, TdsWriter.DoneError, 0, 0);
                    return;
                }
            }

            if (inProcedure)
            {
                response.Done(TdsWriter.DoneProcToken, 0, 0, 0);
            }
            else if (statements.Count == 0)
            {
                response.Done(TdsWriter.DoneToken, 0, 0, 0);
            }
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        /// <summary>
        /// SELECT TOP (n) becomes a LIMIT at the end; the identity of the last insert is SQLite's
        /// last row id.
        /// </summary>
        private static string Translate(string statement)
        {
            statement = ScopeIdentity.Replace(statement, "last_insert_rowid()");
            var top = Top.Match(statement);
            if (top.Success)
            {
                statement = "SELECT" + statement.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
            }

            return statement;
        }

        private static TdsColumnType ColumnType(string declaredType, IEnumerable<object> values)
        {
            declaredType = (declaredType ?? string.Empty).ToLowerInvariant();
            if (declaredType.StartsWith("uniqueidentifier", StringComparison.Ordinal))
            {
                return TdsColumnType.Guid;
            }

            if (declaredType == "int" || declaredType == "integer")
            {
                return TdsColumnType.Int;
            }

            if (declaredType.Contains("char") || declaredType.Contains("text"))
            {
                return TdsColumnType.NVarChar;
            }

            if (declaredType.Contains("binary") || declaredType.Contains("blob"))
            {
                return TdsColumnType.VarBinary;
            }

            // An expression: the type of its values, int where the integers fit.
            var present = values.Where(v => !(v is DBNull)).ToList();
            if (present.All(v => v is long || v is int))
            {
                return present.All(v => Convert.ToInt64(v) >= int.MinValue && Convert.ToInt64(v) <= int.MaxValue) ? TdsColumnType.Int : TdsColumnType.BigInt;
            }

            if (present.All(v => v is double))
            {
                return TdsColumnType.Float;
            }

            return present.All(v => v is byte[]) ? TdsColumnType.VarBinary : TdsColumnType.NVarChar;
        }

        private static ushort CommandCode(string statement)
        {
            switch (statement.TrimStart().Split(' ', '\r', '\n', '\t')[0].ToUpperInvariant())
            {
                case "SELECT":
                    return 0xC1;
                case "INSERT":
                    return 0xC3;
                case "DELETE":
                    return 0xC4;
                case "UPDATE":
                    return 0xC5;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Writes a statement's result set, if it has one, and gives its command code and row count.
        /// </summary>
        private ushort ExecuteStatement(string statement, IDictionary<string, object> parameters, TdsWriter response, out long rowCount)
        {
            using (var command = new SqliteCommand(statement, _connection))
            {
                foreach (Match name in ParameterName.Matches(statement))
                {
                    object value;
                    if (!command.Parameters.Contains(name.Value) && parameters.TryGetValue(name.Value, out value))
                    {
                        command.Parameters.Add(new SqliteParameter(name.Value, value));
                    }
                }

                using (var reader = command.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        reader.Close();
                        rowCount = Math.Max(reader.RecordsAffected, 0);
                        return CommandCode(statement);
                    }

                    var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
                    var rows = new List<object[]>();
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        reader.GetValues(row);
                        rows.Add(row);
                    }

                    var types = Enumerable.Range(0, reader.FieldCount).Select(i => ColumnType(reader.GetDataTypeName(i), rows.Select(r => r[i]))).ToList();
                    response.ColumnMetadata(names, types);
                    foreach (var row in rows)
                    {
                        response.Row(row, types);
                    }

                    rowCount = rows.Count;
                    return 0xC1;
                }
            }
        }
    }
}
