// Stand-in for the platform's data access (host): DBUtils runs the SQL of src/ for real on one
// in-process SQLite database, created from schema.sql. Not the product's code; only what src/ calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Kingdee.BOS.Orm.DataEntity;
using Microsoft.Data.Sqlite;

namespace Kingdee.BOS.App.Data
{
    public enum KDDbType { AnsiString, String, Int32 }

    /// <summary>A named parameter; the name may be given with or without its '@'.</summary>
    public class SqlParam
    {
        public SqlParam(string name, KDDbType type, object value)
        {
            Name = name;
            DbType = type;
            Value = value;
        }

        public string Name { get; }
        public KDDbType DbType { get; }
        public object Value { get; }
    }

    /// <summary>
    /// Runs SQL on the host's database: one SQLite database per process, in memory, on one kept-open
    /// connection that every call takes in turn. T-SQL that SQLite lacks is translated first.
    /// </summary>
    public static class DBUtils
    {
        internal static readonly object Sync = new object();
        private static SqliteConnection _connection;

        private static readonly Regex Top = new Regex(@"^\s*select\s+top\s+(\d+)\s+", RegexOptions.IgnoreCase);
        private static readonly Regex GetDate = new Regex(@"\bgetdate\s*\(\s*\)", RegexOptions.IgnoreCase);

        public static int Execute(Context ctx, string strSQL, IEnumerable<SqlParam> paramList)
        {
            lock (Sync)
            {
                using (var cmd = CreateCommand(strSQL, paramList))
                {
                    return cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>The first column of the first row; the default when there is no row or it is null.</summary>
        public static T ExecuteScalar<T>(Context ctx, string strSQL, T defaultValue, params SqlParam[] paramList)
        {
            object value;
            lock (Sync)
            {
                using (var cmd = CreateCommand(strSQL, paramList))
                {
                    value = cmd.ExecuteScalar();
                }
            }
            if (value == null || value == DBNull.Value) return defaultValue;
            if (value is T) return (T)value;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The rows of a query, each a DynamicObject whose properties are the result columns (SQL NULL
        /// stays DBNull). Rows take the given type when there is one (columns it lacks are left out),
        /// else an open type. The stand-in runs on its own connection: a transaction is not used.
        /// </summary>
        public static DynamicObjectCollection ExecuteDynamicObject(Context ctx, string strSQL, DynamicObjectType type, IDbTransaction transaction, CommandType cmdtype, params SqlParam[] paramList)
        {
            if (cmdtype != CommandType.Text) throw new NotSupportedException("The host's database runs SQL text only, not " + cmdtype);
            var rowType = type ?? DynamicObjectType.Open("QueryRow");
            var rows = new DynamicObjectCollection(rowType);
            lock (Sync)
            {
                using (var cmd = CreateCommand(strSQL, paramList))
                using (var reader = cmd.ExecuteReader())
                {
                    var columns = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                    if (type == null)
                    {
                        foreach (var column in columns) rowType.RegisterSimpleProperty(column, typeof(object));
                    }
                    while (reader.Read())
                    {
                        var row = new DynamicObject(rowType);
                        for (int i = 0; i < columns.Length; i++)
                        {
                            if (rowType.Properties.Contains(columns[i])) row[columns[i]] = reader.GetValue(i);
                        }
                        rows.Add(row);
                    }
                }
            }
            return rows;
        }

        /// <summary>T-SQL that SQLite lacks: "select top N ..." becomes "select ... LIMIT N"; GETDATE() the local time.</summary>
        internal static string Translate(string sql)
        {
            var text = GetDate.Replace(sql, "datetime('now','localtime')");
            var top = Top.Match(text);
            if (top.Success)
            {
                text = "SELECT " + text.Substring(top.Length).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            }
            return text;
        }

        private static SqliteCommand CreateCommand(string sql, IEnumerable<SqlParam> paramList)
        {
            var cmd = Connection.CreateCommand();
            cmd.CommandText = Translate(sql);
            foreach (var p in paramList ?? Enumerable.Empty<SqlParam>())
            {
                cmd.Parameters.AddWithValue("@" + p.Name.TrimStart('@', ':', '$'), ToDbValue(p));
            }
            return cmd;
        }

        private static object ToDbValue(SqlParam p)
        {
            if (p.Value == null || p.Value == DBNull.Value) return DBNull.Value;
            if (p.DbType == KDDbType.Int32) return Convert.ToInt32(p.Value, CultureInfo.InvariantCulture);
            if (p.Value is bool) return (bool)p.Value ? "1" : "0";
            if (p.Value is DateTime) return ((DateTime)p.Value).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
            return Convert.ToString(p.Value, CultureInfo.InvariantCulture);
        }

        private static SqliteConnection Connection
        {
            get
            {
                lock (Sync)
                {
                    if (_connection == null) _connection = Open();
                    return _connection;
                }
            }
        }

        /// <summary>A named shared-cache in-memory database for this process, with the tables of schema.sql.</summary>
        private static SqliteConnection Open()
        {
            string folder = Path.GetDirectoryName(typeof(DBUtils).Assembly.Location);
            if (string.IsNullOrEmpty(folder)) folder = AppContext.BaseDirectory;
            string schemaFile = Path.Combine(folder, "schema.sql");
            if (!File.Exists(schemaFile)) throw new FileNotFoundException("The host's database schema is not next to the host assembly", schemaFile);

            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = "host-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N"),
                Mode = SqliteOpenMode.Memory,
                Cache = SqliteCacheMode.Shared
            };
            var connection = new SqliteConnection(builder.ToString());
            connection.Open();
            using (var cmd = connection.CreateCommand())
            {
                cmd.CommandText = File.ReadAllText(schemaFile);
                cmd.ExecuteNonQuery();
            }
            return connection;
        }
    }
}

namespace Host
{
    using Kingdee.BOS.App.Data;

    /// <summary>The host's stores write the rows that the SQL of src/ reads through this.</summary>
    public static class Database
    {
        private static readonly Regex Name = new Regex(@"^[A-Za-z_][A-Za-z0-9_]*$");

        /// <summary>Runs a statement (translated as DBUtils does); returns the rows changed.</summary>
        public static int Execute(string sql, params SqlParam[] ps)
        {
            return DBUtils.Execute(null, sql, ps);
        }

        /// <summary>
        /// Updates the row whose keyColumn holds the key in values, or inserts the row when there is
        /// none. Values go in as text (bool as 1/0); the columns' types in schema.sql convert them.
        /// </summary>
        public static void Upsert(string table, string keyColumn, IDictionary<string, object> values)
        {
            var columns = values.Keys.ToList();
            foreach (var name in columns.Concat(new[] { table, keyColumn }))
            {
                if (!Name.IsMatch(name)) throw new ArgumentException("Not a table or column name: " + name);
            }
            if (!values.ContainsKey(keyColumn)) throw new ArgumentException("The values hold no " + keyColumn);

            var ps = columns.Select(c => new SqlParam(c, KDDbType.String, values[c])).ToArray();
            var where = " WHERE " + keyColumn + " = @" + keyColumn;
            var sets = columns.Where(c => c != keyColumn).Select(c => c + " = @" + c).ToList();
            lock (DBUtils.Sync)
            {
                bool found = sets.Count == 0
                    ? DBUtils.ExecuteScalar<int>(null, "SELECT COUNT(*) FROM " + table + where, 0, ps) > 0
                    : Execute("UPDATE " + table + " SET " + string.Join(", ", sets) + where, ps) > 0;
                if (!found)
                {
                    Execute("INSERT INTO " + table + " (" + string.Join(", ", columns) + ") VALUES (" + string.Join(", ", columns.Select(c => "@" + c)) + ")", ps);
                }
            }
        }
    }
}
