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
    }

    internal class Storage
    {
        private readonly SqliteConnection Connection;
        private readonly string DataFolder;
        private readonly HashSet<string> Attached = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static readonly Regex Backup = new Regex("^BACKUP\\s+DATABASE\\s+(\\S+)\\s+TO\\s+DISK\\s*=\\s*(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex CreateDatabase = new Regex("^CREATE\\s+DATABASE\\s+(\\S+)$", RegexOptions.IgnoreCase);

        public Storage(string DataFolder)
        {
            this.DataFolder = DataFolder;
            Directory.CreateDirectory(DataFolder);
            Connection = new SqliteConnection("Data Source=:memory:");
            Connection.Open();
        }

        /// <summary>
        /// Runs a script whose batches are split by GO; throws on the first error.
        /// </summary>
        public void RunScript(string Script)
        {
            foreach (string Batch in Translator.SplitScript(Script))
            {
                Result Failed = Execute(Batch, new Dictionary<string, object>()).FirstOrDefault(Result => Result.Error != null);
                if (Failed != null)
                    throw new Exception(Failed.Error + "\n" + Batch.Trim());
            }
        }

        /// <summary>
        /// Runs a batch. Stops at the first error, which is the last result.
        /// </summary>
        public List<Result> Execute(string Batch, Dictionary<string, object> Parameters)
        {
            List<Result> Results = new List<Result>();
            lock (Connection)
            {
                try
                {
                    foreach (string Statement in Translator.Split(Batch))
                        Results.Add(Run(Statement, Parameters));
                }
                catch (Exception Ex)
                {
                    Results.Add(new Result { Error = Ex.Message.Substring(Ex.Message.IndexOf('\n') + 1).Trim() });
                }
            }
            return Results;
        }

        private Result Run(string Statement, Dictionary<string, object> Parameters)
        {
            Match Match;
            if ((Match = Backup.Match(Statement)).Success)
            {
                string Name = Value(Match.Groups[1].Value, Parameters);
                string FilePath = Value(Match.Groups[2].Value.Trim(), Parameters).Replace('\\', '/');
                Attach(Name);
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                File.Delete(FilePath);
                // Writes a SQLite copy, not a backup that SQL Server's RESTORE could read.
                using (SqliteCommand Command = new SqliteCommand(String.Format("VACUUM \"{0}\" INTO @FilePath", Name), Connection))
                {
                    Command.Parameters.AddWithValue("@FilePath", FilePath);
                    Command.ExecuteNonQuery();
                }
                return new Result();
            }
            // Only attaches, so an existing name is no error; SQL Server refuses to create a
            // database that exists.
            if ((Match = CreateDatabase.Match(Statement)).Success)
            {
                Attach(Value(Match.Groups[1].Value, Parameters));
                return new Result();
            }

            List<string> Databases = new List<string>();
            string Sql = Translator.Translate(Statement, Databases);
            // Databases named in a statement are attached on first use, and SQLite creates a
            // missing file empty; SQL Server would report that the database does not exist.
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
                    Result.Types = Enumerable.Range(0, Reader.FieldCount).Select(Column => TypeOf(Reader.GetDataTypeName(Column), Result.Rows.Select(Row => Row[Column]))).ToArray();
                    foreach (object[] Row in Result.Rows)
                        for (int i = 0; i < Row.Length; i++)
                            Row[i] = ConvertTo(Result.Types[i], Row[i]);
                    Result.Count = Result.Rows.Count;
                    return Result;
                }
            }
        }

        /// <summary>
        /// A parameter's value, or the name itself.
        /// </summary>
        private static string Value(string Text, Dictionary<string, object> Parameters)
        {
            return Text.StartsWith("@") ? Convert.ToString(Parameters[Text]) : Text;
        }

        private void Attach(string Name)
        {
            if (Attached.Contains(Name))
                return;
            using (SqliteCommand Command = new SqliteCommand(String.Format("ATTACH DATABASE @FilePath AS \"{0}\"", Name), Connection))
            {
                Command.Parameters.AddWithValue("@FilePath", Path.Combine(DataFolder, Name + ".db"));
                Command.ExecuteNonQuery();
            }
            Attached.Add(Name);
        }

        /// <summary>
        /// The SQL Server type of a column: its declared type, or for a computed column (the suite
        /// computes only integers: COUNT, SUM, MAX, ISNULL) int or bigint by its values.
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
                case "INT":
                case "INTEGER":
                    return "int";
                case "BIGINT":
                    return "bigint";
                case "DATETIME":
                    return "datetime";
                case "":
                    break;
                default:
                    // Any other declared type, float or binary included, is reported as nvarchar
                    // and its values are turned into strings; SQL Server reports each column's own
                    // type.
                    return "nvarchar";
            }
            return Values.Where(Value => !(Value is DBNull)).All(Value => Convert.ToInt64(Value) >= Int32.MinValue && Convert.ToInt64(Value) <= Int32.MaxValue) ? "int" : "bigint";
        }

        private static object ConvertTo(string Type, object Value)
        {
            if (Value is DBNull)
                return Value;
            switch (Type)
            {
                case "bit":
                    return Convert.ToBoolean(Value);
                case "tinyint":
                    return Convert.ToByte(Value);
                case "int":
                    return Convert.ToInt32(Value);
                case "bigint":
                    return Convert.ToInt64(Value);
                case "datetime":
                    return Convert.ToDateTime(Value, CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(Value, CultureInfo.InvariantCulture);
            }
        }
    }
}
