/*
 * Drives TransImport, which copies queued t..Import_TransMain rows and their invoice, payroll,
 * duty and approval rows into the year's ty.. transaction tables. Load adds order 500, inserts the
 * rows, and sets Query to an Entity SQL query whose optional where text filters itm. The tests
 * then check validation, the Import_Status lock row 1, the year checks, and the status, message
 * and TransMainRef written back to each import row. Status 1 marks an imported row and -1 a failed
 * one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Threading.Tasks;
using Fennotor.Common.Utils.Logs;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Timereg.Data.Imports;
using Fennotor.Timereg.Data.UniT;
using Xunit;

namespace Tests
{
    public class TransImportTests
    {
        readonly IUniClientConnection connection = Db.Reset();
        readonly List<TransImportRowEventArgs> events = new List<TransImportRowEventArgs>();

        /// <summary>Queues transactions (EmployeeRef, TransDate, Hours, OrderRef, Text, Import_ParentRef) and loads them as the program does.</summary>
        TransImport Load(string rows, string where = "")
        {
            // Order 500 must exist for OrderRef 500 to validate; 999 in the validation test names
            // no order.
            connection.Execute("INSERT INTO c..ORDRE (Ordrenr) VALUES (500)");
            if (rows.Length > 0)
                connection.Execute("INSERT INTO t..Import_TransMain (EmployeeRef, TransDate, Hours, OrderRef, Text, Import_ParentRef) VALUES " + rows);
            // The where text is appended to the Entity SQL, so it must start with a space and use
            // the alias itm.
            var import = new TransImport(connection);
            import.Setup();
            import.Query = t => ((IObjectContextAdapter)t).ObjectContext.CreateQuery<Import_TransMain>("SELECT VALUE itm FROM Import_TransMain AS itm" + where);
            import.RowImported += (s, e) => events.Add(e);
            return import;
        }

        [Fact]
        public void QueryLoadsTheSelectedRowsOrderedByEmployee()
        {
            var import = Load("(3, '2026-12-01', 7.5, NULL, NULL, NULL), (1, '2026-12-01', 2, NULL, NULL, NULL), (2, '2026-12-02', 1, NULL, NULL, NULL)", " WHERE itm.EmployeeRef > 1");
            // The where drops employee 1, and CurrentData comes back as 2 then 3, although 3 was
            // inserted first.
            Assert.Equal(new int?[] { 2, 3 }, import.CurrentData.Select(x => x.EmployeeRef));
        }

        [Fact]
        public void ValidationFollowsAllowNullAndValidateQuery()
        {
            // Row 1 is valid. Row 2 fails on its 30 hours. Row 3's null OrderRef is a valid cell,
            // but the row still fails, as its EmployeeRef is null. Row 4's OrderRef 999 names no
            // order. Validate fails while any loaded row fails and passes once Query keeps only
            // row 1.
            var import = Load("(1, '2026-12-01', 7.5, 500, NULL, NULL), (2, '2026-12-01', 30, 500, NULL, NULL), (NULL, '2026-12-01', 2, NULL, NULL, NULL), (4, '2026-12-01', 2, 999, NULL, NULL)");
            var rows = import.CurrentData.OrderBy(x => x.ID).ToArray();
            Assert.True(import.ValidateRow(rows[0]));
            Assert.True(import.ValidateCell("Hours", rows[0]) && import.ValidateCell("OrderRef", rows[0]));
            Assert.False(import.ValidateCell("Hours", rows[1]));
            Assert.False(import.ValidateRow(rows[1]));
            Assert.True(import.ValidateCell("OrderRef", rows[2]));
            Assert.False(import.ValidateRow(rows[2]));
            Assert.False(import.ValidateCell("OrderRef", rows[3]));
            Assert.False(import.ValidateRow(rows[3]));
            Assert.True(import.ValidateCell("Status", rows[3]));
            Assert.False(import.Validate());
            import.Query = t => t.Import_TransMain.Where(x => x.ID == 1);
            Assert.True(import.Validate());
        }

        [Fact]
        public void GoodRowsAreImportedWithDetailsDutyAndApproval()
        {
            var import = Load("(3, '2026-12-01', 7.5, 500, 'Montering', NULL), (4, '2026-12-02', 2, NULL, NULL, NULL)");
            // Two duties share ImportExternalID D1; the UPDATE below links import row 1 to duty 1
            // and row 2 to duty 2, and gives both rows the same approval.
            connection.Execute("INSERT INTO t..Import_Duty (ImportExternalID, Name) VALUES ('D1', 'Vakt'), ('D1', 'Vakt')");
            connection.Execute("UPDATE t..Import_TransMain SET Import_DutyRef = ID, ApprovalUserAgent = 'mobil', ApprovalUserName = 'Kari'");
            connection.Execute("INSERT INTO t..Import_TransInvoice (Import_TransMainRef, ArticleRef, Quantity, Price) VALUES (1, 'A1', 2, 100), (1, 'A2', 1, 50)");
            connection.Execute("INSERT INTO t..Import_TransPayroll (Import_TransMainRef, GridColRef, Quantity) VALUES (1, 2, 7.5)");
            import.Import();

            // Row 1 becomes TransMain 1 with its order, text, duty and group archive. Its two
            // invoice lines and its payroll line are copied, and each Import_TransInvoice row gets
            // the ID of its copy.
            Assert.Equal(new object[] { 1, "OK", 1 }, connection.Row("SELECT Status, ImportStatusMessage, TransMainRef FROM t..Import_TransMain WHERE ID = 1"));
            Assert.Equal(new object[] { 1, 0, 3, new DateTime(2026, 12, 1), 7.5m, 500, "Montering", 1, 1 },
                connection.Row("SELECT ID, ParentRef, EmployeeRef, TransDate, Hours, OrderRef, Text, DutyRef, GroupArchiveRef FROM ty..TransMain WHERE ID = 1"));
            Assert.Equal(new[] { "1/A1/2.00/100.00", "1/A2/1.00/50.00" }, connection.GetList<string>("SELECT CONCAT_WS('/', TransMainRef, ArticleRef, Quantity, Price) FROM ty..TransInvoice ORDER BY ID"));
            Assert.Equal(new object[] { 1, 2, 7.5m }, connection.Row("SELECT TransMainRef, GridColRef, Quantity FROM ty..TransPayroll"));
            Assert.Equal(new[] { 1, 2 }, connection.GetList<int>("SELECT TransInvoiceRef FROM t..Import_TransInvoice ORDER BY ID"));
            Assert.Equal(new object[] { "mobil", "Kari" }, connection.Row("SELECT UserAgent, UserName FROM ty..GroupArchive WHERE ID = 1"));
            // The second row's duty has the first one's ImportExternalID: it takes that duty, and its own import row goes
            Assert.Equal(new object[] { 2, 1, 1 }, connection.Row("SELECT TransMainRef, DutyRef, Import_DutyRef FROM ty..TransMain tm, t..Import_TransMain itm WHERE itm.ID = 2 AND tm.ID = 2"));
            // Both transactions share one t..Duty row.
            Assert.Equal(new object[] { 1, "Vakt" }, connection.Row("SELECT * FROM t..Duty"));
            Assert.Equal(1, connection.GetSQL<int>("SELECT COUNT(*) FROM t..Import_Duty"));
            // Rows are imported in ID order, and lock row 1 is free again afterwards.
            Assert.Equal(new[] { 1, 2 }, events.Select(e => e.Row.ID));
            Assert.Equal(0, connection.GetSQL<int>("SELECT Locked FROM t..Import_Status WHERE ID = 1"));
        }

        [Fact]
        public void LockIsTakenHeldLockReportedAndStaleLockCleared()
        {
            var import = Load("(1, '2026-12-01', 2, NULL, NULL, NULL)");
            // A lock edited 4 minutes ago still counts as held: the import is refused with one
            // event and the row stays at Status 0.
            connection.Execute("UPDATE t..Import_Status SET Locked = 1, UniUserId = 2, UserPcName = 'PC-7', LastEdit = NOW() - INTERVAL 4 MINUTE WHERE ID = 1");
            import.Import();
            Assert.Equal("Importer kjører allerede som bruker «Kari Nordmann» på arbeidsstasjon «PC-7».", events.Single().Exception.Message);
            Assert.Equal(0, connection.GetSQL<int>("SELECT Status FROM t..Import_TransMain"));

            events.Clear();
            var lockDuringImport = new List<object>();
            import.RowImported += (s, e) => lockDuringImport.Add(connection.GetSQL("SELECT UniUserId FROM t..Import_Status WHERE ID = 1 AND Locked = 1"));
            // At 6 minutes the lock is stale, so it is cleared and held by this session while the
            // row imports.
            connection.Execute("UPDATE t..Import_Status SET LastEdit = NOW() - INTERVAL 6 MINUTE WHERE ID = 1");
            import.Import();
            Assert.Equal(1, events.Single().Row.Status);
            Assert.Equal(new object[] { 1 }, lockDuringImport);
            Assert.Equal(0, connection.GetSQL<int>("SELECT Locked FROM t..Import_Status WHERE ID = 1"));
        }

        [Fact]
        public void YearChecksStopTheImport()
        {
            // Each statement sets up one year condition: a 2027 row in adm_Client for client 1,
            // IsYearEnded 1, or HasImportedData 0. Each one makes Import throw
            // BTimYearEndException, leaving the lock free and no transaction.
            foreach (string sql in new[] {
                "INSERT INTO uniadmin..adm_Client VALUES (1, 2027)",
                "UPDATE ty..System SET IsYearEnded = 1",
                "UPDATE ty..System SET HasImportedData = 0" })
            {
                // The reload rebuilds the same database, so the connection field keeps working;
                // the returned connection is not used.
                Db.Reset();
                var import = Load("(1, '2026-12-01', 2, NULL, NULL, NULL)");
                connection.Execute(sql);
                Assert.Throws<BTimYearEndException>(() => import.Import());
                Assert.Equal(0, connection.GetSQL<int>("SELECT Locked FROM t..Import_Status WHERE ID = 1"));
                Assert.Equal(0, connection.GetSQL<int>("SELECT COUNT(*) FROM ty..TransMain"));
            }
        }

        [Fact]
        public void RowsAreRefusedDeferredUpdatedOrRolledBack()
        {
            // 1 child of 3, 2 invalid, 3 parent, 4 bad payroll column, 5 approved earlier, 6 imported earlier
            var import = Load("(1, '2026-12-01', 2, NULL, NULL, 3), (2, '2026-12-01', 30, NULL, NULL, NULL), (3, '2026-12-01', 4, NULL, NULL, NULL),"
                + " (4, '2026-12-01', 2, NULL, NULL, NULL), (5, '2026-12-01', 2, NULL, NULL, NULL), (6, '2026-12-01', 8, NULL, NULL, NULL)");
            // A payroll line with GridColRef 9 for row 4, which makes that row fail, as the assert
            // on its message shows.
            connection.Execute("INSERT INTO t..Import_TransPayroll (Import_TransMainRef, GridColRef) VALUES (4, 9)");
            // TransMain 10 has GroupInvoiceRef 1, and TransMain 11 has 2 hours and an OLD invoice
            // line; the UPDATE below links row 5 to 10 and row 6 to 11.
            connection.Execute("INSERT INTO ty..TransMain (ID, Hours, GroupInvoiceRef) VALUES (10, 2, 1), (11, 1, NULL)");
            connection.Execute("INSERT INTO ty..TransInvoice (ID, TransMainRef, ArticleRef) VALUES (1, 11, 'OLD')");
            connection.Execute("INSERT INTO t..Import_TransInvoice (Import_TransMainRef, ArticleRef) VALUES (6, 'NEW')");
            connection.Execute("UPDATE t..Import_TransMain SET TransMainRef = ID + 5 WHERE ID IN (5, 6)");
            import.Import();

            var rows = connection.ExecuteDataTable("SELECT ID, Status, ImportStatusMessage, TransMainRef FROM t..Import_TransMain ORDER BY ID").Rows;
            // Row 3, the parent, got TransMain 12, and its child, row 1, got TransMain 13 with
            // ParentRef 12.
            Assert.Equal(new object[] { 1, 1, "OK", 13 }, rows[0].ItemArray);
            Assert.Equal(new object[] { 2, -1, "Ugyldige verdier" }, rows[1].ItemArray.Take(3));
            Assert.Equal(new object[] { 3, 1, "OK", 12 }, rows[2].ItemArray);
            Assert.Equal(new object[] { 4, -1, "Feil med lønnsdetaljer (gridcolref 0)" }, rows[3].ItemArray.Take(3));
            // Row 5 keeps its link to 10 and gets Status -3; its message is not checked.
            Assert.Equal(new object[] { 5, -3, 10 }, new[] { rows[4][0], rows[4][1], rows[4][3] });
            // Row 6 updates TransMain 11 in place: its hours become 8 and its invoice lines are
            // replaced by the NEW one.
            Assert.Equal(new object[] { 6, 1, "OK", 11 }, rows[5].ItemArray);
            Assert.Equal(new object[] { 12, 8m }, connection.Row("SELECT c.ParentRef, u.Hours FROM ty..TransMain c, ty..TransMain u WHERE c.ID = 13 AND u.ID = 11"));
            Assert.Equal(new[] { "11/NEW" }, connection.GetList<string>("SELECT CONCAT_WS('/', TransMainRef, ArticleRef) FROM ty..TransInvoice"));
            // Only 12 and 13 were added; the failed rows 2 and 4 left no transaction.
            Assert.Equal(new[] { 10, 11, 12, 13 }, connection.GetList<int>("SELECT ID FROM ty..TransMain ORDER BY ID"));
        }

        [Fact]
        public async Task TransactionThatCannotBeCreatedFailsItsRowAndTheImportEnds()
        {
            // A NOT NULL column with no default makes every TransMain insert fail.
            connection.Execute("ALTER TABLE ty..TransMain ADD Required INT NOT NULL");
            var import = Load("(1, '2026-12-01', 2, NULL, NULL, NULL)");
            var importing = Task.Run(() => import.Import());
            // The 60-second race makes the test fail rather than hang if Import does not return
            // after the failure.
            Assert.Same(importing, await Task.WhenAny(importing, Task.Delay(TimeSpan.FromSeconds(60))));
            await importing;
            var row = connection.Row("SELECT Status, ImportStatusMessage FROM t..Import_TransMain");
            Assert.Equal(-1, row[0]);
            // The row's message names the column that could not be filled.
            Assert.Contains("'Required'", (string)row[1]);
        }

        [Fact]
        public void FailedSaveMarksTheRowAndDeletesItsTransaction()
        {
            // Editing the TimTransImport layout so that Text is paired with Tekst makes saving
            // that field fail; the message asserted below names 'Tekst'.
            connection.Execute("UPDATE uniadmin..adm_Layout SET Content = REPLACE(Content, 'Text||Text', 'Text||Tekst') WHERE Name = 'TimTransImport'");
            var import = Load("(1, '2026-12-01', 2, NULL, 'Montering', NULL)");
            import.Import();
            var row = connection.Row("SELECT Status, ImportStatusMessage, TransMainRef FROM t..Import_TransMain");
            Assert.Equal(-1, row[0]);
            Assert.StartsWith("BTimReg3Lib - Noe gikk galt ved lagring av felt 'Tekst': ", (string)row[1]);
            // The failed save leaves no link and no TransMain row, so the created transaction is
            // gone, and exactly one warning is logged.
            Assert.Null(row[2]);
            Assert.Equal(0, connection.GetSQL<int>("SELECT COUNT(*) FROM ty..TransMain"));
            Assert.Equal(-1, (int)events.Single().Row.Status);
            Assert.Equal(LogEntryType.Warning, import.Logger.Entries.Single().Type);
        }
    }
}
