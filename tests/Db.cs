/*
 * Gives each test a database freshly reloaded by the stubs/unidb script and a connection to it
 * from a default UserSession, plus a helper that reads a query's single row with DBNull turned
 * into null. Tests run one at a time because they all share that one database.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Fennotor.Interop.UniV3.UserConnections;
using UniHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The MariaDB stand-in, emptied and loaded again by stubs/unidb for each test.</summary>
    static class Db
    {
        public static IUniClientConnection Reset()
        {
            string root = Directory.GetCurrentDirectory();
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            using (var load = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, "stubs", "unidb") + " load") { UseShellExecute = false }))
            {
                load.WaitForExit();
                Assert.Equal(0, load.ExitCode);
            }
            return ConnectionHelper.CreateUniClientConnectionFromUS(new UserSession());
        }

        /// <summary>The values of the query's one row, DBNull as null.</summary>
        public static object[] Row(this IUniClientConnection connection, string sql, params object[] args)
        {
            // Single makes the assertion fail when the query returns no row or more than one.
            return connection.ExecuteDataTable(sql, args).Rows.Cast<DataRow>().Single().ItemArray.Select(v => v is DBNull ? null : v).ToArray();
        }
    }
}
