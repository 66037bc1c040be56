using System.Linq;
using Fennotor.Timereg.Data.Imports;
using Xunit;

namespace Tests
{
    public class TransImportTests
    {
        [Fact]
        public void SetupAndQueryLoadRowsOrderedByEmployee()
        {
            var connection = Db.Reset();
            connection.Execute("INSERT INTO t..Import_TransMain (EmployeeRef, TransDate, Hours) VALUES (3, '2026-12-01', 7.5), (1, '2026-12-01', 2), (2, '2026-12-02', 1)");
            var import = new TransImport(connection);
            import.Setup();
            import.Query = t => ((System.Data.Entity.Infrastructure.IObjectContextAdapter)t).ObjectContext.CreateQuery<Fennotor.Timereg.Data.UniT.Import_TransMain>("SELECT VALUE itm FROM Import_TransMain AS itm WHERE itm.EmployeeRef > 1");
            Assert.Equal(new int?[] { 2, 3 }, import.CurrentData.Select(x => x.EmployeeRef));
        }
    }
}
