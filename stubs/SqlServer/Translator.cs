// Stands in for SQL Server's T-SQL language: splits scripts and batches into statements and turns the
// T-SQL the suite sends into SQLite's dialect (Db..table, TOP n, INT IDENTITY(1,1) PRIMARY KEY,
// GETDATE(), ISNULL, 'True'/'False').
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer
{
    internal static class Translator
    {
        // Keywords that start a new statement when a batch has no ';' between its statements.
        private static readonly string[] StatementWords = { "CREATE", "INSERT", "UPDATE", "DELETE", "BACKUP", "SELECT" };

        private static readonly Regex Qualified = new Regex("\\b([A-Za-z_][A-Za-z0-9_]*)\\.\\.");
        private static readonly Regex Top = new Regex("\\bTOP\\s+(\\d+)", RegexOptions.IgnoreCase);
        private static readonly Regex Identity = new Regex("\\bINT\\s+IDENTITY\\(1,1\\)\\s+PRIMARY\\s+KEY", RegexOptions.IgnoreCase);
        private static readonly Regex GetDate = new Regex("\\bGETDATE\\s*\\(\\s*\\)", RegexOptions.IgnoreCase);
        private static readonly Regex IsNull = new Regex("\\bISNULL\\s*\\(", RegexOptions.IgnoreCase);

        /// <summary>
        /// Splits a script into batches at lines that hold only GO.
        /// </summary>
        public static string[] SplitScript(string Script)
        {
            return Regex.Split(Script, "^\\s*GO\\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Splits a batch into statements at ';' and before a statement keyword outside brackets and
        /// strings; drops -- comments.
        /// </summary>
        public static List<string> Split(string Batch)
        {
            List<string> Statements = new List<string>();
            StringBuilder Current = new StringBuilder();
            int Depth = 0;
            for (int i = 0; i < Batch.Length; i++)
            {
                char C = Batch[i];
                if (C == '\'')
                {
                    int End = LiteralEnd(Batch, i);
                    Current.Append(Batch, i, End - i + 1);
                    i = End;
                    continue;
                }
                if (C == '-' && i + 1 < Batch.Length && Batch[i + 1] == '-')
                {
                    while (i < Batch.Length && Batch[i] != '\n')
                        i++;
                    Current.Append('\n');
                    continue;
                }
                if (C == '(')
                    Depth++;
                if (C == ')')
                    Depth--;
                if (Depth == 0 && C == ';')
                {
                    Add(Statements, Current);
                    continue;
                }
                if (Depth == 0 && Char.IsLetter(C) && (i == 0 || !IsWordChar(Batch[i - 1])))
                {
                    int WordEnd = i;
                    while (WordEnd < Batch.Length && IsWordChar(Batch[WordEnd]))
                        WordEnd++;
                    string Word = Batch.Substring(i, WordEnd - i).ToUpperInvariant();
                    if (StatementWords.Contains(Word))
                        Add(Statements, Current);
                    Current.Append(Batch, i, Word.Length);
                    i += Word.Length - 1;
                    continue;
                }
                Current.Append(C);
            }
            Add(Statements, Current);
            return Statements;
        }

        private static bool IsWordChar(char C)
        {
            return Char.IsLetterOrDigit(C) || C == '_' || C == '@' || C == '#';
        }

        private static void Add(List<string> Statements, StringBuilder Current)
        {
            if (Current.ToString().Trim().Length > 0)
                Statements.Add(Current.ToString().Trim());
            Current.Clear();
        }

        /// <summary>
        /// Turns one T-SQL statement into SQLite. Every database the statement names is added to
        /// Databases.
        /// </summary>
        public static string Translate(string Statement, List<string> Databases)
        {
            // Code and string literals alternate: even parts are code, odd parts are literals.
            List<string> Parts = new List<string>();
            int Start = 0;
            for (int i = 0; i < Statement.Length; i++)
            {
                if (Statement[i] != '\'')
                    continue;
                int End = LiteralEnd(Statement, i);
                Parts.Add(Statement.Substring(Start, i - Start));
                Parts.Add(Statement.Substring(i, End - i + 1));
                i = End;
                Start = End + 1;
            }
            Parts.Add(Statement.Substring(Start));

            string Limit = null;
            for (int i = 0; i < Parts.Count; i += 2)
            {
                string Code = Parts[i];
                Code = Qualified.Replace(Code, Database => { Databases.Add(Database.Groups[1].Value); return "\"" + Database.Groups[1].Value + "\"."; });
                Code = Top.Replace(Code, Count => { Limit = Count.Groups[1].Value; return ""; });
                Code = Identity.Replace(Code, "INTEGER PRIMARY KEY AUTOINCREMENT");
                Code = GetDate.Replace(Code, "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))");
                Parts[i] = IsNull.Replace(Code, "IFNULL(");
                // Bit literals: 'True'/'False' are 1/0.
                if (i + 1 < Parts.Count && Regex.IsMatch(Parts[i + 1], "^'(True|False)'$", RegexOptions.IgnoreCase))
                    Parts[i + 1] = Parts[i + 1].Equals("'True'", StringComparison.OrdinalIgnoreCase) ? "1" : "0";
            }
            return String.Concat(Parts) + (Limit == null ? "" : " LIMIT " + Limit);
        }

        private static int LiteralEnd(string Text, int Start)
        {
            int End = Text.IndexOf('\'', Start + 1);
            return End < 0 ? Text.Length - 1 : End;
        }
    }
}
