/*
 * Stand-ins for the order, number series and client-database parts of the
 * Fennotor.Interop.UniV3 library (outside code), on the ERP's tables in the c database.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using Fennotor.Common.Utils.ObjectExtensions;
using Fennotor.Interop.UniV3.Data.UniV3;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Interop.UniV3.Data.UniV3
{
    /// <summary>A number series: a row (Modul, Type, Serie) of an NrSerie table holding the next number.</summary>
    public class NumberSeries
    {
        readonly IUniClientConnection Connection;
        readonly string Table;
        readonly int[] Key;

        public NumberSeries(IUniClientConnection connection, string table, int modul, int type, int serie)
        {
            Connection = connection;
            Table = table;
            Key = new[] { modul, type, serie };
        }

        /// <summary>Takes the next number in one statement; -1 when the series is missing.</summary>
        public int GetNext()
        {
            if (Connection.Execute("UPDATE " + Table + " SET NextNo = LAST_INSERT_ID(NextNo) + 1 WHERE Modul = @1 AND Type = @2 AND Serie = @3", Key[0], Key[1], Key[2]) != 1)
                return -1;
            return Connection.GetSQL<int>("SELECT LAST_INSERT_ID()");
        }
    }
}

namespace Fennotor.Interop.UniV3.Orders
{
    /// <summary>An order: its head (c..ORDRE) and its rows (c..ORDRELINJE).</summary>
    public class UniOrder
    {
        readonly IUniClientConnection Connection;

        public IDictionary<string, object> Header { get; } = new Dictionary<string, object>();
        public DataTable Rows { get; }

        public UniOrder(IUniClientConnection connection)
        {
            Connection = connection;
            Rows = connection.ExecuteDataTable("SELECT * FROM c..ORDRELINJE WHERE 1 = 0");
        }

        /// <summary>Saves the head, numbered from the order series when it has no Ordrenr, and adds the rows.</summary>
        public bool Save()
        {
            object number;
            int orderNo = Header.TryGetValue("Ordrenr", out number) ? number.To<int>() : new NumberSeries(Connection, "c..NrSerie", 3, 1, 1).GetNext();
            if (orderNo <= 0 || Connection.UpdateOrInsert("c..ORDRE", "Ordrenr", orderNo, Header) <= 0)
                return false;
            int line = Connection.GetSQL<int>("SELECT MAX(Linjenr) FROM c..ORDRELINJE WHERE Ordrenr = @1", orderNo);
            foreach (DataRow row in Rows.Rows)
            {
                row["Ordrenr"] = orderNo;
                row["Linjenr"] = ++line;
                var fields = Rows.Columns.Cast<DataColumn>().Where(c => !row.IsNull(c)).ToDictionary(c => c.ColumnName, c => row[c]);
                if (Connection.UpdateOrInsert("c..ORDRELINJE", "ID", -1, fields) <= 0)
                    return false;
            }
            return true;
        }
    }
}

namespace Fennotor.Interop.UniV3.Data.UniC
{
    public class UniCDbContext : DbContext
    {
        static UniCDbContext()
        {
            Database.SetInitializer<UniCDbContext>(null);
        }

        public UniCDbContext(DbConnection connection) : base(connection, true)
        {
        }

        public virtual DbSet<ORDRE> ORDRE { get; set; }
    }

    [Table("ORDRE")]
    public class ORDRE
    {
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public int Ordrenr { get; set; }
        public int? dim1 { get; set; }
        public int? ms_avsluttet { get; set; }
    }
}
