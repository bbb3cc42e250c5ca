// Stand-in for the Jet OLE DB 4.0 provider, which Mono does not implement: it reads tables with
// mdbtools' mdb-json and answers, as Jet would, the one query form AccessJetReader sends:
// SELECT T.C AS Alias, ... FROM T1 INNER JOIN T2 ON T1.C = T2.C [ORDER BY T.C]
// It does not check the database password.
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace System.Data.OleDb
{
    public class OleDbConnectionStringBuilder : DbConnectionStringBuilder
    {
        /// <summary>
        /// Provider and DataSource have only setters in this stub, whereas the real builder also
        /// exposes getters that read the same keys.
        /// </summary>
        public string Provider
        {
            set
            {
                this["Provider"] = value;
            }
        }

        public string DataSource
        {
            set
            {
                this["Data Source"] = value;
            }
        }
    }

    public class OleDbConnection : ComponentModel.Component
    {
        public readonly string DataSource;

        public OleDbConnection(string connectionString)
        {
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder();
            builder.ConnectionString = connectionString;
            DataSource = Convert.ToString(builder["Data Source"]);
        }

        /// <summary>
        /// This stub does nothing here, so it cannot fail on a missing or unreadable file. The real
        /// OleDbConnection.Open opens a provider connection and throws when it cannot. Here a bad
        /// Data Source surfaces only later, when ExecuteReader runs mdb-json.
        /// </summary>
        public void Open()
        {
        }
    }

    public class OleDbCommand : ComponentModel.Component
    {
        static readonly Regex Query = new Regex(@"^SELECT (.+) FROM (\w+) INNER JOIN (\w+) ON (\w+\.\w+) = (\w+\.\w+)(?: ORDER BY (\w+\.\w+))?$", RegexOptions.IgnoreCase);
        static readonly Regex Column = new Regex(@"^(\w+\.\w+) AS (\w+)$", RegexOptions.IgnoreCase);

        readonly string commandText;
        readonly OleDbConnection connection;

        public OleDbCommand(string commandText, OleDbConnection connection)
        {
            this.commandText = commandText;
            this.connection = connection;
        }

        public OleDbDataReader ExecuteReader()
        {
            Match query = Query.Match(commandText);
            List<Match> columns = query.Groups[1].Value.Split(',').Select(part => Column.Match(part.Trim())).ToList();
            if (!query.Success || columns.Any(column => !column.Success))
            {
                throw new InvalidOperationException("Query not supported by the Jet stand-in: " + commandText);
            }

            List<Dictionary<string, object>> rightRows = ReadTable(query.Groups[3].Value);
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            foreach (Dictionary<string, object> leftRow in ReadTable(query.Groups[2].Value))
            {
                foreach (Dictionary<string, object> rightRow in rightRows)
                {
                    Dictionary<string, object> row = new Dictionary<string, object>(leftRow, StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, object> pair in rightRow)
                    {
                        row[pair.Key] = pair.Value;
                    }
                    object left = ValueOf(row, query.Groups[4].Value);
                    object right = ValueOf(row, query.Groups[5].Value);
                    if (left != null && right != null && CompareValues(left, right) == 0)
                    {
                        rows.Add(row);
                    }
                }
            }
            if (query.Groups[6].Success)
            {
                rows = rows.OrderBy(row => ValueOf(row, query.Groups[6].Value), Comparer<object>.Create(CompareValues)).ToList();
            }

            return new OleDbDataReader(columns.Select(column => column.Groups[2].Value).ToArray(), rows.Select(row => columns.Select(column => ValueOf(row, column.Groups[1].Value)).ToArray()).ToList());
        }

        // Rows are keyed "Table.Column", ignoring case as Jet does; mdb-json leaves out nulls.
        List<Dictionary<string, object>> ReadTable(string table)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo("mdb-json", "\"" + connection.DataSource + "\" \"" + table + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.StandardOutputEncoding = Encoding.UTF8;
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            JavaScriptSerializer serializer = new JavaScriptSerializer();
            using (Process process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd().Trim();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException(error.Length > 0 ? error : "mdb-json cannot read table " + table + " of " + connection.DataSource + ".");
                }
                foreach (string line in output.Split(new char[] { '\n' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)serializer.DeserializeObject(line))
                    {
                        row[table + "." + pair.Key] = pair.Value;
                    }
                    rows.Add(row);
                }
            }
            return rows;
        }

        static object ValueOf(Dictionary<string, object> row, string column)
        {
            object value;
            return row.TryGetValue(column, out value) ? value : null;
        }

        // Null sorts first; text compares ignoring case, as in Jet; numbers by value.
        static int CompareValues(object left, object right)
        {
            if (left == null || right == null)
            {
                return (left == null ? 0 : 1) - (right == null ? 0 : 1);
            }
            if (left is string || right is string)
            {
                return StringComparer.OrdinalIgnoreCase.Compare(Convert.ToString(left), Convert.ToString(right));
            }
            return Convert.ToDecimal(left).CompareTo(Convert.ToDecimal(right));
        }
    }

    public class OleDbDataReader : IDisposable
    {
        readonly string[] names;
        readonly List<object[]> rows;
        int position = -1;

        public OleDbDataReader(string[] names, List<object[]> rows)
        {
            this.names = names;
            this.rows = rows;
        }

        public int FieldCount
        {
            get
            {
                return names.Length;
            }
        }

        public bool Read()
        {
            position++;
            return position < rows.Count;
        }

        public string GetName(int i)
        {
            return names[i];
        }

        public bool IsDBNull(int i)
        {
            return rows[position][i] == null;
        }

        public object GetValue(int i)
        {
            return rows[position][i] ?? DBNull.Value;
        }

        /// <summary>
        /// This stub leaves Dispose empty and keeps answering afterwards. Dispose on the real
        /// OleDbDataReader closes the reader, so later calls such as Read throw.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
