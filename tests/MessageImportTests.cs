using System.Collections.Generic;
using System.Data;
using System.Linq;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Timereg.Data.Imports;
using Xunit;

namespace Tests
{
    public class MessageImportTests
    {
        readonly IUniClientConnection connection = Db.Reset();
        readonly List<MessageImportRowEventArgs> events = new List<MessageImportRowEventArgs>();

        /// <summary>Queues the messages and loads the pending ones as the program does.</summary>
        MessageImport Queue(int typeRef, params string[] messages)
        {
            foreach (string message in messages)
                connection.Execute("INSERT INTO t..Import_Message (TypeRef, Data) VALUES (@1, @2)", typeRef, message);
            var import = new MessageImport(connection);
            import.Setup();
            import.Query = t => t.Import_Messages.Where(x => x.Status < 1);
            import.RowImported += (s, e) => events.Add(e);
            return import;
        }

        DataRow Row(string sql)
        {
            return connection.ExecuteDataTable(sql).Rows.Cast<DataRow>().Single();
        }

        [Fact]
        public void TestHandlerMessageIsImportedUnderTheLockAndOthersAreLeftAlone()
        {
            var lockDuringImport = new List<object>();
            connection.Execute("INSERT INTO t..Import_Message (TypeRef, Data) VALUES (9, 'ingen behandler')");
            var import = Queue(2, "test");
            import.RowImported += (s, e) => lockDuringImport.Add(connection.GetSQL("SELECT UniUserId FROM t..Import_Status WHERE ID = 2 AND Locked = 1"));
            import.Import();

            Assert.Equal(new object[] { 1 }, lockDuringImport);
            var imported = Row("SELECT * FROM t..Import_Message WHERE TypeRef = 2");
            Assert.Equal(1, imported["Status"]);
            Assert.Equal("OK", imported["ImportStatusMessage"]);
            Assert.False(imported.IsNull("DateImported"));
            Assert.Equal(0, Row("SELECT * FROM t..Import_Message WHERE TypeRef = 9")["Status"]);
            Assert.Equal(0, connection.GetSQL<int>("SELECT Locked FROM t..Import_Status WHERE ID = 2"));
        }

        [Fact]
        public void LockHeldByAnotherWorkstationIsReportedAndStaleLockIsCleared()
        {
            connection.Execute("UPDATE t..Import_Status SET Locked = 1, UniUserId = 2, UserPcName = 'PC-7', LastEdit = NOW() WHERE ID = 2");
            Queue(2, "test").Import();
            Assert.Equal("Importer kjører allerede som bruker «Kari Nordmann» på arbeidsstasjon «PC-7».", events.Single().Exception.Message);
            Assert.Null(events.Single().Row);
            Assert.Equal(0, Row("SELECT Status FROM t..Import_Message")["Status"]);

            events.Clear();
            connection.Execute("UPDATE t..Import_Status SET LastEdit = NOW() - INTERVAL 11 MINUTE WHERE ID = 2");
            Queue(2).Import();
            Assert.Equal(MessageRowStatus.Imported, events.Single().Status);
        }
    }
}
