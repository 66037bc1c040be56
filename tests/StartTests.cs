/*
 * Runs the component as the host would. Activate without a session returns false; with a session
 * and a filter it returns true after the import dialog has been shown. An Application.Idle handler
 * works the dialog while it is open: it reads both grids, presses the two import buttons, reads
 * the log, and closes the form. Exceptions inside the handler are kept in failure and asserted
 * after Activate returns.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CTimTransImportLib;
using UniHost;
using Xunit;

namespace Tests
{
    /// <summary>The start as the host does it: TransImportGUICOM with a session, Activate, and the dialog's buttons.</summary>
    public class StartTests
    {
        [Fact]
        public void ActivateOpensTheDialogWithPendingRowsAndItsButtonsImportThem()
        {
            var connection = Db.Reset();
            connection.Execute("INSERT INTO c..ORDRE (Ordrenr) VALUES (500)");
            // Row 2's 30 hours make it invalid, so its Hours cell is LightCoral. Row 3 falls
            // outside the EmployeeRef <= 2 filter passed to Activate, so it is neither listed nor
            // imported.
            connection.Execute("INSERT INTO t..Import_TransMain (EmployeeRef, TransDate, Hours, OrderRef) VALUES (1, '2026-12-14', 7.5, 500), (2, '2026-12-14', 30, 500), (3, '2026-12-14', 1, 500)");
            // Only the message with Status 0 is listed.
            connection.Execute("INSERT INTO t..Import_Message (TypeRef, Data, Status) VALUES (2, 'test', 0), (2, 'test', 1)");
            string[] before = null, after = null, log = null;
            Color invalidHours = Color.Empty;
            Exception failure = null;
            EventHandler opened = null;
            opened = (s, e) =>
            {
                // The handler unsubscribes first, so it runs only once, on the first idle while
                // the form is open.
                Application.Idle -= opened;
                var form = Application.OpenForms.Cast<Form>().Single();
                try
                {
                    Func<string, Control> find = name => form.Controls.Find(name, true).Single();
                    Func<string[]> rows = () => new[] { "TransGrid", "MessageGrid" }.SelectMany(g => ((DataGridView)find(g)).Rows.Cast<DataGridViewRow>()
                        .Select(r => g + " " + r.Cells["ID"].Value + " " + r.Cells["Status"].Value)).ToArray();
                    before = rows();
                    invalidHours = ((DataGridView)find("TransGrid")).Rows[1].Cells["Hours"].Style.BackColor;
                    ((Button)find("ImportTransButton")).PerformClick();
                    ((Button)find("ImportMessagesButton")).PerformClick();
                    after = rows();
                    log = ((ListBox)find("Log")).Items.Cast<string>().ToArray();
                }
                catch (Exception ex)
                {
                    failure = ex;
                }
                form.Close();
            };
            // Subscribed before TransImportGUICOM exists: Mono's WinForms asks for its optional UI Automation
            // bridge when it starts, and in the test host the component's assembly resolver shows a box for it.
            Application.Idle += opened;
            ITransImportGUICOM com = new TransImportGUICOM();
            Assert.False(com.Activate(""));
            com.us = new UserSession();

            Assert.True(com.Activate("itm.EmployeeRef <= 2"));

            Assert.Null(failure);
            Assert.Equal(new[] { "TransGrid 1 0", "TransGrid 2 0", "MessageGrid 1 0" }, before);
            Assert.Equal(Color.LightCoral, invalidHours);
            // After the buttons are pressed, the imported message leaves MessageGrid while both
            // transaction rows stay, now at 1 and -1.
            Assert.Equal(new[] { "TransGrid 1 1", "TransGrid 2 -1" }, after);
            Assert.Equal(new[] { "Timer 1 (status 1): OK", "Melding 1 (status 1): OK" }, log);
            Assert.Equal(0, connection.GetSQL<int>("SELECT Status FROM t..Import_TransMain WHERE ID = 3"));
        }
    }
}
