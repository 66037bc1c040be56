/*
 * Stand-in for the connection part of the Fennotor.Interop.UniV3 library (outside code): the
 * connection to the ERP's databases, here MariaDB instead of SQL Server. Databases are named by
 * prefix (t.., ty.., c.., y.., uniadmin..); the Replacer turns the T-SQL forms the callers use into
 * MariaDB's, and @1, @2... are the positional arguments. Raw SQL runs on one open connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Text.RegularExpressions;
using Fennotor.Common.Utils;
using Fennotor.Common.Utils.ObjectExtensions;
using MySql.Data.Entity;
using MySql.Data.MySqlClient;
using UniHost;

namespace Fennotor.Interop.UniV3.UserConnections
{
    /// <summary>
    /// Runs SQL on MariaDB with the server settings taken from the UserSession. GetCommand opens
    /// one MySqlConnection on first use and reopens it whenever it is not open. It applies the
    /// Replacer's rules in order, with SELECT TOP n becoming a trailing LIMIT n last, and binds
    /// args[i] as @(i+1), with null bound as DBNull. Every query method goes through GetCommand,
    /// while GetDbConnection returns a separate closed connection named by the prefix without its
    /// dots. UpdateOrInsert updates when keyValue is above 0 and COUNT finds that key, and inserts
    /// otherwise; the key is the last parameter of the UPDATE and the last column of an INSERT that
    /// has one.
    /// </summary>
    public interface IUniClientConnection
    {
        /// <summary>The host's session object the connection was made from.</summary>
        object US { get; }
        int ClientNo { get; }
        int ClientYear { get; }
        int UniUserID { get; }
        Replacer Replacer { get; }

        /// <summary>A new, closed connection to the database of the prefix ("t..").</summary>
        DbConnection GetDbConnection(string database);
        MySqlCommand GetCommand(string sql, params object[] args);
        /// <summary>The number of rows matched.</summary>
        int Execute(string sql, params object[] args);
        object GetSQL(string sql, params object[] args);
        T GetSQL<T>(string sql, params object[] args);
        T GetSQLDefault<T>(string sql, T defaultValue, params object[] args);
        /// <summary>The first row by column name, DBNull as null; null when there is no row.</summary>
        IDictionary<string, object> GetDict(string sql, params object[] args);
        IList<T> GetList<T>(string sql, params object[] args);
        DataTable ExecuteDataTable(string sql, params object[] args);
        /// <summary>
        /// Updates the row whose keyField is keyValue, or inserts it (with keyValue when it is
        /// above 0, else with the table's next ID); keys are written as fields. Returns the key.
        /// </summary>
        int UpdateOrInsert(string table, string keyField, int keyValue, IDictionary<string, object> fields, IDictionary<string, object> keys = null);
    }

    public static class ConnectionHelper
    {
        public static IUniClientConnection CreateUniClientConnectionFromUS(UserSession us)
        {
            return new UniClientConnection(us);
        }
    }

    public class Replacer
    {
        static readonly Tuple<Regex, string>[] Rules =
        {
            Rule(@"\b(\w+)\.\.(\w+)", "$1.$2"),
            Rule(@"\bgetdate\(\)", "NOW()"),
            Rule(@"\bISNULL\(", "IFNULL("),
            Rule(@"\bDATEDIFF\(\s*minute\s*,", "TIMESTAMPDIFF(MINUTE,"),
            Rule(@"\bCONVERT\(\s*VARCHAR\(10\)\s*,\s*(.+?)\s*,\s*104\s*\)", "DATE_FORMAT($1,'%d.%m.%Y')"),
            Rule(@"\bCONVERT\(\s*DATETIME\s*,\s*(.+?)\s*,\s*104\s*\)", "STR_TO_DATE($1,'%d.%m.%Y')"),
        };

        static readonly Regex Top = new Regex(@"^(\s*SELECT\s+)TOP\s+(\d+)\s+(.*?);?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        static Tuple<Regex, string> Rule(string pattern, string replacement)
        {
            return Tuple.Create(new Regex(pattern, RegexOptions.IgnoreCase), replacement);
        }

        public string ReplaceString(string sql)
        {
            foreach (var rule in Rules)
                sql = rule.Item1.Replace(sql, rule.Item2);
            return Top.Replace(sql, "$1$3 LIMIT $2");
        }
    }

    public class UniClientConnection : IUniClientConnection
    {
        static UniClientConnection()
        {
            DbConfiguration.SetConfiguration(new MySqlEFConfiguration());
        }

        readonly string connectionString;
        MySqlConnection connection;

        public UniClientConnection(UserSession us)
        {
            US = us;
            ClientNo = us.ClientNo;
            ClientYear = us.Year;
            UniUserID = us.UserID;
            Replacer = new Replacer();
            connectionString = new MySqlConnectionStringBuilder
            {
                Server = us.DbServer,
                Port = (uint)us.DbPort,
                UserID = us.DbUser,
                Password = us.DbPassword,
                CharacterSet = "utf8",
            }.ConnectionString;
        }

        public object US { get; }
        public int ClientNo { get; }
        public int ClientYear { get; }
        public int UniUserID { get; }
        public Replacer Replacer { get; }

        public DbConnection GetDbConnection(string database)
        {
            return new MySqlConnection(connectionString + ";Database=" + database.TrimEnd('.'));
        }

        public MySqlCommand GetCommand(string sql, params object[] args)
        {
            if (connection == null)
                connection = new MySqlConnection(connectionString);
            if (connection.State != ConnectionState.Open)
                connection.Open();
            var command = new MySqlCommand(Replacer.ReplaceString(sql), connection);
            for (int i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@" + (i + 1), args[i] ?? DBNull.Value);
            return command;
        }

        public int Execute(string sql, params object[] args)
        {
            using (var command = GetCommand(sql, args))
                return command.ExecuteNonQuery();
        }

        public object GetSQL(string sql, params object[] args)
        {
            using (var command = GetCommand(sql, args))
                return command.ExecuteScalar();
        }

        public T GetSQL<T>(string sql, params object[] args)
        {
            return GetSQLDefault(sql, default(T), args);
        }

        public T GetSQLDefault<T>(string sql, T defaultValue, params object[] args)
        {
            object value = GetSQL(sql, args);
            return value.IsNull() ? defaultValue : value.To<T>();
        }

        public IDictionary<string, object> GetDict(string sql, params object[] args)
        {
            DataTable table = ExecuteDataTable(sql, args);
            if (table.Rows.Count == 0)
                return null;
            DataRow row = table.Rows[0];
            return table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row.IsNull(c) ? null : row[c]);
        }

        public IList<T> GetList<T>(string sql, params object[] args)
        {
            return ExecuteDataTable(sql, args).Rows.Cast<DataRow>().Select(r => r[0].To<T>()).ToList();
        }

        public DataTable ExecuteDataTable(string sql, params object[] args)
        {
            var table = new DataTable();
            using (var command = GetCommand(sql, args))
            using (var adapter = new MySqlDataAdapter(command))
                adapter.Fill(table);
            return table;
        }

        public int UpdateOrInsert(string table, string keyField, int keyValue, IDictionary<string, object> fields, IDictionary<string, object> keys = null)
        {
            var values = new Dictionary<string, object>(fields);
            values.MergeFrom(keys);
            values.Remove(keyField);
            var names = values.Keys.ToList();
            var args = values.Values.ToList();
            args.Add(keyValue);
            if (keyValue > 0 && GetSQL<int>("SELECT COUNT(*) FROM " + table + " WHERE " + keyField + " = @1", keyValue) > 0)
            {
                if (names.Count > 0)
                    Execute("UPDATE " + table + " SET " + string.Join(", ", names.Select((n, i) => n + " = @" + (i + 1))) + " WHERE " + keyField + " = @" + args.Count, args.ToArray());
                return keyValue;
            }
            if (keyValue > 0)
                names.Add(keyField);
            else
                args.RemoveAt(args.Count - 1);
            Execute("INSERT INTO " + table + " (" + string.Join(", ", names) + ") VALUES (" + string.Join(", ", names.Select((n, i) => "@" + (i + 1))) + ")", args.ToArray());
            return keyValue > 0 ? keyValue : GetSQL<int>("SELECT LAST_INSERT_ID()");
        }
    }
}
