// Stands in for SQL Server's storage engine: each database is one SQLite file in the data folder,
// attached under its name to one shared SQLite connection; runs translated statements and
// BACKUP DATABASE, and gives every result column a SQL Server type.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    /// <summary>
    /// What one statement gave: rows (when Names is set), a row count, or an error.
    /// </summary>
    internal class Result
    {
        public string[] Names;
        public string[] Types;
        public List<object[]> Rows;
        public long Count = -1;
        public ushort Command;
        public string Error;
        public int Number;
    }

    internal class Storage
    {
        public string FirstDatabase;

        private readonly SqliteConnection Connection;
        private readonly string DataFolder;
        private readonly HashSet<string> Attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly Regex Backup = new Regex("^BACKUP\\s+DATABASE\\s+(\\S+)\\s+TO\\s+DISK\\s*=\\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex CreateDatabase = new Regex("^CREATE\\s+DATABASE\\s+(\\S+)$", RegexOptions.IgnoreCase);
        private static readonly Regex Use = new Regex("^USE\\s+(\\S+)$", RegexOptions.IgnoreCase);

        public Storage(string DataFolder)
        {
            this.DataFolder = DataFolder;
            Directory.CreateDirectory(DataFolder);
            Connection = new SqliteConnection("Data Source=:memory:");
            Connection.Open();
        }

        public void Close()
        {
            lock (Connection)
                Connection.Close();
        }

        /// <summary>
        /// Runs a script whose batches are split by GO; throws on the first error.
        /// </summary>
        public void RunScript(string Script)
        {
            string Database = FirstDatabase ?? "master";
            foreach (string Batch in Translator.SplitScript(Script))
            {
                Result Failed = Execute(Batch, new Dictionary<string, object>(), ref Database).FirstOrDefault(R => R.Error != null);
                if (Failed != null)
                    throw new Exception(Failed.Error + "\n" + Batch.Trim());
            }
        }

        /// <summary>
        /// Runs a batch. Database is the connection's current database (USE changes it). Stops at
        /// the first error, which is the last result.
        /// </summary>
        public List<Result> Execute(string Batch, Dictionary<string, object> Parameters, ref string Database)
        {
            List<Result> Results = new List<Result>();
            lock (Connection)
            {
                try
                {
                    foreach (string Statement in Translator.Split(Batch))
                        Results.Add(Run(Statement, Parameters, ref Database));
                }
                catch (Exception Ex)
                {
                    string Message = Ex.Message.Substring(Ex.Message.IndexOf('\n') + 1).Trim();
                    int Number = Message.Contains("no such table") ? 208 : Message.Contains("no such column") ? 207 : Message.Contains("syntax error") ? 102 : 50000;
                    Results.Add(new Result { Error = Message, Number = Number });
                }
            }
            return Results;
        }

        private Result Run(string Statement, Dictionary<string, object> Parameters, ref string Database)
        {
            Match Match;
            if ((Match = Backup.Match(Statement)).Success)
            {
                string Name = Value(Match.Groups[1].Value, Parameters);
                string FilePath = Value(Match.Groups[2].Value.Trim(), Parameters).Replace('\\', '/');
                Attach(Name);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.Delete(FilePath);
                using (SqliteCommand Command = new SqliteCommand(String.Format("VACUUM \"{0}\" INTO '{1}'", Name, FilePath.Replace("'", "''")), Connection))
                    Command.ExecuteNonQuery();
                return new Result();
            }
            if ((Match = CreateDatabase.Match(Statement)).Success)
            {
                Attach(Value(Match.Groups[1].Value, Parameters));
                return new Result();
            }
            if ((Match = Use.Match(Statement)).Success)
            {
                Database = Value(Match.Groups[1].Value, Parameters);
                Attach(Database);
                return new Result();
            }

            List<string> Databases = new List<string>();
            string Sql = Translator.Translate(Statement, Database, Databases);
            foreach (string Name in Databases)
                Attach(Name);
            using (SqliteCommand Command = new SqliteCommand(Sql, Connection))
            {
                foreach (KeyValuePair<string, object> Parameter in Parameters)
                    if (Regex.IsMatch(Sql, Regex.Escape(Parameter.Key) + "\\b", RegexOptions.IgnoreCase))
                        Command.Parameters.AddWithValue(Parameter.Key, Parameter.Value);
                string Verb = Statement.Split(' ', '\t', '\r', '\n')[0].ToUpperInvariant();
                if (Verb != "SELECT")
                {
                    int Count = Command.ExecuteNonQuery();
                    ushort Code = (ushort)(Verb == "INSERT" ? 0xC3 : Verb == "DELETE" ? 0xC4 : Verb == "UPDATE" ? 0xC5 : 0);
                    return new Result { Count = Code == 0 ? -1 : Count, Command = Code };
                }
                using (SqliteDataReader Reader = Command.ExecuteReader())
                {
                    Result Result = new Result { Command = 0xC1, Rows = new List<object[]>() };
                    Result.Names = Enumerable.Range(0, Reader.FieldCount).Select(Reader.GetName).ToArray();
                    while (Reader.Read())
                        Result.Rows.Add(Enumerable.Range(0, Reader.FieldCount).Select(Reader.GetValue).ToArray());
                    Result.Types = Enumerable.Range(0, Reader.FieldCount).Select(i => TypeOf(Reader.GetDataTypeName(i), Result.Rows.Select(Row => Row[i]))).ToArray();
                    foreach (object[] Row in Result.Rows)
                        for (int i = 0; i < Row.Length; i++)
                            Row[i] = ConvertTo(Result.Types[i], Row[i]);
                    Result.Count = Result.Rows.Count;
                    return Result;
                }
            }
        }

        /// <summary>
        /// A parameter's value, or the name itself without N'', quotes and brackets.
        /// </summary>
        private static string Value(string Text, Dictionary<string, object> Parameters)
        {
            if (Text.StartsWith("@"))
                return Convert.ToString(Parameters[Text]);
            return Regex.Replace(Text, "^N?'(.*)'$|^\\[(.*)\\]$", "$1$2", RegexOptions.Singleline).Replace("''", "'");
        }

        private void Attach(string Name)
        {
            if (Attached.Contains(Name))
                return;
            // No fsync per statement: this is a stand-in, and tests run many small writes.
            using (SqliteCommand Command = new SqliteCommand(String.Format("ATTACH DATABASE '{0}' AS \"{1}\"; PRAGMA \"{1}\".synchronous = OFF", Path.Combine(DataFolder, Name + ".db").Replace("'", "''"), Name), Connection))
                Command.ExecuteNonQuery();
            Attached.Add(Name);
            FirstDatabase = FirstDatabase ?? Name;
        }

        /// <summary>
        /// The SQL Server type of a column: its declared type, or for a computed column the type of
        /// its values.
        /// </summary>
        private static string TypeOf(string Declared, IEnumerable<object> Values)
        {
            string Type = Declared.Split('(')[0].Trim().ToUpperInvariant();
            switch (Type)
            {
                case "BIT":
                    return "bit";
                case "TINYINT":
                    return "tinyint";
                case "SMALLINT":
                    return "smallint";
                case "INT":
                case "INTEGER":
                    return "int";
                case "BIGINT":
                    return "bigint";
                case "DATETIME":
                case "SMALLDATETIME":
                case "DATE":
                    return "datetime";
                case "FLOAT":
                case "REAL":
                case "MONEY":
                case "DECIMAL":
                case "NUMERIC":
                    return "float";
                case "":
                    break;
                default:
                    return "nvarchar";
            }
            List<object> Set = Values.Where(V => !(V is DBNull)).ToList();
            if (Set.Count == 0 || Set.Any(V => V is string))
                return "nvarchar";
            if (Set.Any(V => V is double))
                return "float";
            return Set.All(V => Convert.ToInt64(V) >= Int32.MinValue && Convert.ToInt64(V) <= Int32.MaxValue) ? "int" : "bigint";
        }

        private static object ConvertTo(string Type, object Value)
        {
            if (Value is DBNull)
                return Value;
            switch (Type)
            {
                case "bit":
                    return Value is string ? (string)Value == "1" || ((string)Value).Equals("True", StringComparison.OrdinalIgnoreCase) : Convert.ToBoolean(Value);
                case "tinyint":
                    return Convert.ToByte(Value);
                case "smallint":
                    return Convert.ToInt16(Value);
                case "int":
                    return Convert.ToInt32(Value);
                case "bigint":
                    return Convert.ToInt64(Value);
                case "datetime":
                    return Convert.ToDateTime(Value, CultureInfo.InvariantCulture);
                case "float":
                    return Convert.ToDouble(Value, CultureInfo.InvariantCulture);
                default:
                    return Value is byte[] ? BitConverter.ToString((byte[])Value) : Convert.ToString(Value, CultureInfo.InvariantCulture);
            }
        }
    }
}
