// Stand-in for the outside data-file library: reads the suite's .shn tables (see make_shn.py).
using System;
using System.Data;
using System.IO;
using System.Reflection;
using System.Text;

namespace SHN
{
    /// <summary>
    /// The file's type byte: Legacy tables hold single-byte text and are read with Read(), Quest
    /// tables are read with ReadQuest().
    /// </summary>
    public class SHNType
    {
        public const byte Legacy = 0xF7;
        public const byte Quest = 0xD9;
    }

    public class SHNFile
    {
        public byte Type;
        public Encoding SHNEncoding = Encoding.GetEncoding("ISO-8859-1");
        public DataTable Table = new DataTable();

        private byte[] Data;

        /// <summary>
        /// Reads the type byte and decrypts the rest with Decrypt(byte[], int, int). A relative
        /// path is taken from the program's folder.
        /// </summary>
        public SHNFile(string FilePath, MethodInfo Decrypt)
        {
            byte[] File = System.IO.File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FilePath));
            Type = File[0];
            Data = new byte[File.Length - 1];
            Buffer.BlockCopy(File, 1, Data, 0, Data.Length);
            Decrypt.Invoke(null, new object[] { Data, 0, Data.Length });
            Table.TableName = Path.GetFileNameWithoutExtension(FilePath);
        }

        /// <summary>
        /// Fills Table: the first line names the columns as Name:Type, each further line is a row,
        /// fields separated by tabs.
        /// </summary>
        public void Read()
        {
            string[] Lines = SHNEncoding.GetString(Data).Replace("\r", "").Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string Column in Lines[0].Split('\t'))
            {
                string[] NameType = Column.Split(':');
                Table.Columns.Add(NameType[0], System.Type.GetType("System." + NameType[1], true));
            }
            for (int I = 1; I < Lines.Length; I++)
            {
                string[] Fields = Lines[I].Split('\t');
                DataRow Row = Table.NewRow();
                for (int C = 0; C < Table.Columns.Count; C++)
                {
                    Row[C] = Convert.ChangeType(C < Fields.Length ? Fields[C] : string.Empty, Table.Columns[C].DataType);
                }
                Table.Rows.Add(Row);
            }
        }

        /// <summary>
        /// Quest-type tables have the same layout in this stand-in.
        /// </summary>
        public void ReadQuest()
        {
            Read();
        }

        public void DisallowRowChanges()
        {
            foreach (DataColumn Column in Table.Columns)
            {
                Column.ReadOnly = true;
            }
        }
    }
}
