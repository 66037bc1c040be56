/*
 * Drives MessageImport against the reloaded database. Each test queues rows in t..Import_Message,
 * lets Queue build the import with a query for messages whose Status is below 1, collects every
 * RowImported event, and then checks the tables the message handlers write. TypeRef 1 messages
 * carry XML inside a Message element, and the first test shows a TypeRef 2 message imported under
 * Import_Status lock row 2. Import asserts the outcome of the newest message, so most tests need
 * only their data setup and asserts on what the message changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Timereg.Data.Imports;
using Xunit;

namespace Tests
{
    public class MessageImportTests
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from a freshly loaded
        /// database and an empty event list.
        /// </summary>
        readonly IUniClientConnection connection = Db.Reset();
        readonly List<MessageImportRowEventArgs> events = new List<MessageImportRowEventArgs>();

        /// <summary>Queues the messages and loads the pending ones as the program does.</summary>
        MessageImport Queue(int typeRef, params string[] messages)
        {
            foreach (string message in messages)
                connection.Execute("INSERT INTO t..Import_Message (TypeRef, Data) VALUES (@1, @2)", typeRef, message);
            // The filter Status < 1 picks up new (0) and failed (-1) messages and skips imported
            // ones (1), so a message queued earlier in the same test that is still pending is
            // imported again by a later run.
            var import = new MessageImport(connection);
            import.Setup();
            import.Query = t => t.Import_Messages.Where(x => x.Status < 1);
            import.RowImported += (s, e) => events.Add(e);
            return import;
        }

        /// <summary>Imports an XML message (TypeRef 1), which succeeds or fails as ok says.</summary>
        MessageImportRowEventArgs Import(string xml, bool ok = true)
        {
            // events.Last() and ORDER BY ID DESC both look at the newest message; success must
            // mean no exception and Status 1, failure an exception and Status -1.
            Queue(1, "<Message>" + xml + "</Message>").Import();
            var result = events.Last();
            Assert.True(ok == (result.Exception == null), "" + result.Exception);
            Assert.Equal(ok ? 1 : -1, connection.GetSQL<int>("SELECT Status FROM t..Import_Message ORDER BY ID DESC LIMIT 1"));
            return result;
        }

        [Fact]
        public void TestHandlerMessageIsImportedUnderTheLockAndOthersAreLeftAlone()
        {
            var lockDuringImport = new List<object>();
            // A TypeRef 9 message inserted without Queue; the assert at the end shows it is left
            // at Status 0 while the TypeRef 2 message is imported.
            connection.Execute("INSERT INTO t..Import_Message (TypeRef, Data) VALUES (9, 'ingen behandler')");
            var import = Queue(2, "test");
            import.RowImported += (s, e) => lockDuringImport.Add(connection.GetSQL("SELECT UniUserId FROM t..Import_Status WHERE ID = 2 AND Locked = 1"));
            import.Import();

            // The extra handler ran during the import and found Import_Status row 2 locked by
            // UniUserId 1, the session's user.
            Assert.Equal(new object[] { 1 }, lockDuringImport);
            // DATE() strips the time from DateImported so it compares with DateTime.Today.
            Assert.Equal(new object[] { 1, "OK", DateTime.Today }, connection.Row("SELECT Status, ImportStatusMessage, DATE(DateImported) FROM t..Import_Message WHERE TypeRef = 2"));
            Assert.Equal(0, connection.GetSQL<int>("SELECT Status FROM t..Import_Message WHERE TypeRef = 9"));
            // The lock is released once the import ends.
            Assert.Equal(0, connection.GetSQL<int>("SELECT Locked FROM t..Import_Status WHERE ID = 2"));
        }

        [Fact]
        public void LockHeldByAnotherWorkstationIsReportedAndStaleLockIsCleared()
        {
            // A lock held by user 2 on PC-7 and edited just now counts as held: the import reports
            // it through one event with no row and imports nothing.
            connection.Execute("UPDATE t..Import_Status SET Locked = 1, UniUserId = 2, UserPcName = 'PC-7', LastEdit = NOW() WHERE ID = 2");
            Queue(2, "test").Import();
            Assert.Equal("Importer kjører allerede som bruker «Kari Nordmann» på arbeidsstasjon «PC-7».", events.Single().Exception.Message);
            Assert.Null(events.Single().Row);
            Assert.Equal(0, connection.GetSQL<int>("SELECT Status FROM t..Import_Message"));

            events.Clear();
            // Moving LastEdit back 11 minutes makes the same lock stale, so the next run clears it
            // and imports the message left pending above; Queue(2) with no messages adds none.
            connection.Execute("UPDATE t..Import_Status SET LastEdit = NOW() - INTERVAL 11 MINUTE WHERE ID = 2");
            Queue(2).Import();
            Assert.Equal(MessageRowStatus.Imported, events.Single().Status);
        }

        [Fact]
        public void UpdateTableSetsEachColumnWhereItsConditionsHold()
        {
            connection.Execute("INSERT INTO c..ORDRE (Ordrenr, dim1, ms_avsluttet) VALUES (500, 1, NULL), (501, 1, -1)");
            // The table-level Where, with &gt; read as > by the XML parser, picks both orders and
            // sets Tekst on both, apostrophe included; the column-level Where limits dim1 to order
            // 500, whose ms_avsluttet is NULL.
            Import("<UpdateTable Table=\"c..ORDRE\" Where=\"Ordrenr &gt;= 500\"><Column Name=\"Tekst\">O'Brien vei 2</Column>"
                + "<Column Name=\"dim1\" Where=\"ms_avsluttet IS NULL\">7</Column></UpdateTable>");
            Assert.Equal(new object[] { "O'Brien vei 2", 7 }, connection.Row("SELECT Tekst, dim1 FROM c..ORDRE WHERE Ordrenr = 500"));
            Assert.Equal(new object[] { "O'Brien vei 2", 1 }, connection.Row("SELECT Tekst, dim1 FROM c..ORDRE WHERE Ordrenr = 501"));
        }

        [Fact]
        public void OrderCloseClosesTheOrderAndSetsFinishDatesOnlyWhenConfigured()
        {
            connection.Execute("INSERT INTO c..ORDRE (Ordrenr, dim1) VALUES (500, 42), (501, 43)");
            connection.Execute("INSERT INTO t..SC_OrdreHead (uniOrdreNo) VALUES (500), (501)");
            // OrderContract rows match orders through dim1: 42 goes with order 500 and 43 with
            // order 501.
            connection.Execute("INSERT INTO c..OrderContract (Dim1) VALUES (42), (43)");
            // Without the setting, closing order 500 only sets ms_avsluttet to -1; no
            // OrderContract gets a FinishDate.
            Import("<Action Type=\"OrderClose\"><OrderRef>500</OrderRef></Action>");
            Assert.Equal(-1, connection.GetSQL<int>("SELECT ms_avsluttet FROM c..ORDRE WHERE Ordrenr = 500"));
            Assert.Equal(0, connection.GetSQL<int>("SELECT COUNT(*) FROM c..OrderContract WHERE FinishDate IS NOT NULL"));

            // With this setting at '1', closing order 501 also dates its SC_OrdreHead row and the
            // OrderContract whose Dim1 equals the order's dim1, 43; order 500, closed before the
            // setting, keeps no HiddenFinishDate.
            connection.Execute("INSERT INTO t..MSSettings VALUES ('TimeregMobil_SetProjectAndOrderCloseDate', '1')");
            Import("<Action Type=\"OrderClose\"><OrderRef>501</OrderRef></Action>");
            Assert.Equal(new object[] { DateTime.Today, -1 }, connection.Row("SELECT HiddenFinishDate, ms_avsluttet FROM t..SC_OrdreHead, c..ORDRE WHERE uniOrdreNo = 501 AND Ordrenr = 501"));
            Assert.Equal(43, connection.GetSQL<int>("SELECT Dim1 FROM c..OrderContract WHERE FinishDate IS NOT NULL"));
            Assert.Null(connection.Row("SELECT HiddenFinishDate FROM t..SC_OrdreHead WHERE uniOrdreNo = 500")[0]);
        }

        [Fact]
        public void OrderPublishWritesThePublishedInfoToTheOrderHead()
        {
            connection.Execute("INSERT INTO t..SC_OrdreHead (uniOrdreNo) VALUES (500), (501)");
            Import("<Action Type=\"OrderPublish\"><OrderRef>500</OrderRef><OrderStatus>2</OrderStatus><OrderFinishDate>2026-12-20</OrderFinishDate>"
                + "<MainResponsible>Ola</MainResponsible><FinishedOrder>1</FinishedOrder></Action>");
            // SELECT * compares by the table's column order; the null is the second column, which
            // the action leaves unset, and OrderFinishDate is read from the ISO date.
            Assert.Equal(new object[] { 500, null, 2, new DateTime(2026, 12, 20), "Ola", 1 }, connection.Row("SELECT * FROM t..SC_OrdreHead WHERE uniOrdreNo = 500"));
            Assert.Null(connection.Row("SELECT OrderStatus FROM t..SC_OrdreHead WHERE uniOrdreNo = 501")[0]);
        }

        [Fact]
        public void OrderIsSavedWithItsRowsUnderTheNextOrderNumber()
        {
            Import("<Order><Customer>10000</Customer><Text>Service</Text><UserDefined No=\"1\">Hastesak</UserDefined>"
                + "<Row><Article>A1</Article><Quantity>2</Quantity><Price>100</Price></Row>"
                + "<Row><Article>A2</Article><Text>Frakt</Text><Quantity>1</Quantity><Price>50</Price></Row></Order>");
            // No Ordrenr is given, so the order takes 1000, the next number of the loaded order
            // series. Customer and Text fill their columns and UserDefined No 1 fills the last
            // one. Rows are numbered 1 and 2 in document order.
            Assert.Equal(new object[] { 1000, 10000, null, "Service", null, "Hastesak" }, connection.Row("SELECT * FROM c..ORDRE"));
            Assert.Equal(new object[] { "1000/1/A1/2.00/100.00", "1000/2/A2/1.00/50.00" },
                connection.GetList<string>("SELECT CONCAT_WS('/', Ordrenr, Linjenr, Artikkelnr, Antall, Pris) FROM c..ORDRELINJE ORDER BY Linjenr"));
        }

        [Fact]
        public void DimensionIsAddedWithTheNextNumberOrUpdated()
        {
            // Dimension 4 of type 1 already exists, so a new dimension without Ref gets DimTall 5,
            // and Ref 4 renames the existing one instead of adding another.
            connection.Execute("INSERT INTO y..Dimensjon (DimType, DimTall, Navn) VALUES (1, 4, 'Prosjekt A')");
            Import("<Dimension Type=\"1\"><Name>Prosjekt B</Name></Dimension>");
            Import("<Dimension Type=\"1\" Ref=\"4\"><Name>Prosjekt A2</Name></Dimension>");
            Assert.Equal(new object[] { "1/4/Prosjekt A2", "1/5/Prosjekt B" },
                connection.GetList<string>("SELECT CONCAT_WS('/', DimType, DimTall, Navn) FROM y..Dimensjon ORDER BY DimTall"));
        }

        [Fact]
        public void CustomerIsAddedWithItsDetailsAndLaterContactsReplaceTheOldOnes()
        {
            Import("<Customer><Name>Fjord AS</Name><OrgNo>912345678</OrgNo>"
                + "<Address><Street>Kaia 1</Street><Zip>5003</Zip><City>Bergen</City></Address>"
                + "<Phone Type=\"Mobil\"><Number>99999999</Number></Phone><Email><Address>post@fjord.no</Address></Email>"
                + "<Contact><Name>Per</Name><Title>Leder</Title><Phone Type=\"Fast\"><Number>55555555</Number></Phone></Contact></Customer>");
            // The customer gets number 10000 and name link 1. Its name, address, phone and email
            // rows all hang off NameLink 1, and the contact gets FK_Type 0, FK_ID 10000 and its
            // own name and phone rows.
            Assert.Equal(new object[] { 10000, 1, "912345678", null }, connection.Row("SELECT * FROM c..DEBITOR"));
            Assert.Equal(new object[] { "Fjord AS", "Kaia 1", "5003", "Bergen", "Mobil", "99999999", "post@fjord.no" },
                connection.Row("SELECT n.Name, a.Address, a.Zip, a.City, p.Type, p.Number, e.Email FROM c..c_Name n, c..c_Address a, c..c_Phone p, c..c_email e WHERE n.ID = 1 AND a.NameLink = 1 AND p.NameLink = 1 AND e.NameLink = 1"));
            Assert.Equal(new object[] { 0, 10000, "Per", "Leder", "Per", "55555555" },
                connection.Row("SELECT c.FK_Type, c.FK_ID, c.Name, c.Title, n.Name, p.Number FROM c..c_Contacts c, c..c_Name n, c..c_Phone p WHERE n.ID = c.NameLink AND p.NameLink = c.NameLink"));

            // Importing again with Ref 10000 renames name 1 and replaces the contacts: Per and his
            // phone go, Kari comes in, and the customer's own phone and single address stay.
            Import("<Customer Ref=\"10000\"><Name>Fjord Bergen AS</Name><Contact><Name>Kari</Name></Contact></Customer>");
            Assert.Equal("Fjord Bergen AS", connection.GetSQL<string>("SELECT Name FROM c..c_Name WHERE ID = 1"));
            Assert.Equal(new object[] { "Kari", "Kari" }, connection.Row("SELECT c.Name, n.Name FROM c..c_Contacts c JOIN c..c_Name n ON n.ID = c.NameLink"));
            Assert.Equal(new[] { "1" }, connection.GetList<string>("SELECT NameLink FROM c..c_Phone"));
            Assert.Equal(1, connection.GetSQL<int>("SELECT COUNT(*) FROM c..c_Address"));
        }

        [Fact]
        public void UnknownActionFailsTheMessageWithItsName()
        {
            // ok is false, so Import asserts an exception and Status -1.
            var result = Import("<Action Type=\"OrderDelete\"><OrderRef>500</OrderRef></Action>", false);
            Assert.Equal(MessageRowStatus.Failed, result.Status);
            Assert.Equal("Unknown action type 'OrderDelete' encountered.", connection.GetSQL<string>("SELECT ImportStatusMessage FROM t..Import_Message"));
        }
    }
}
