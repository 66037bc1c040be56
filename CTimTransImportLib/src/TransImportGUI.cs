/*
 * The import dialog that TransImportGUICOM opens: the transactions and the messages that its
 * imports have loaded, invalid cells marked, a button for each import, and a list of what the
 * imports report, errors included.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Timereg.Data.Imports;
using Fennotor.Timereg.Data.UniT;

namespace Fennotor.Timereg.UserInterfaces.Imports
{
    /// <summary>
    /// Shows the loaded transactions and messages in two read-only grids, with a button for each
    /// import and a list that collects what the imports report. TransImport and MessageImport must
    /// be assigned, and Setup called, before the form is used, because Setup subscribes to their
    /// row events and binds the grids. A button click runs that import, then reloads its data and
    /// rebinds both grids. Whenever a grid finishes binding, columns that are not strings or value
    /// types are hidden, and on TransGrid each cell is checked by TransImport.ValidateCell and
    /// tinted if invalid.
    /// </summary>
    public class TransImportGUI : Form
    {
        public IUniClientConnection Connection { get; protected set; }
        public TransImport TransImport { get; set; }
        public MessageImport MessageImport { get; set; }

        readonly DataGridView TransGrid = new DataGridView { Name = "TransGrid" };
        readonly DataGridView MessageGrid = new DataGridView { Name = "MessageGrid" };
        readonly ListBox Log = new ListBox { Name = "Log" };

        public TransImportGUI(IUniClientConnection connection)
        {
            Connection = connection;
            Text = "Import fra Timereg";
            Size = new Size(1000, 700);
            var transButton = new Button { Name = "ImportTransButton", Text = "Importer timer", AutoSize = true };
            var messageButton = new Button { Name = "ImportMessagesButton", Text = "Importer meldinger", AutoSize = true };
            // The lambdas read the properties when the button is clicked, so the imports can be
            // assigned after construction.
            transButton.Click += (s, e) => Run(TransImport.Import, TransImport.ReloadData);
            messageButton.Click += (s, e) => Run(MessageImport.Import, MessageImport.ReloadData);

            var panel = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
            AddRow(panel, TransGrid, 45);
            AddRow(panel, transButton, 0);
            AddRow(panel, MessageGrid, 30);
            AddRow(panel, messageButton, 0);
            AddRow(panel, Log, 25);
            Controls.Add(panel);

            foreach (var grid in new[] { TransGrid, MessageGrid })
            {
                grid.ReadOnly = true;
                grid.AllowUserToAddRows = false;
                grid.DataBindingComplete += (s, e) => ShowPlainColumns((DataGridView)s);
            }
            // This handler is added after the one in the loop, so TransGrid hides its columns
            // before its cells are marked.
            TransGrid.DataBindingComplete += (s, e) => MarkInvalidCells();
        }

        /// <summary>A row of the panel; percent 0 sizes it to the control.</summary>
        static void AddRow(TableLayoutPanel panel, Control control, float percent)
        {
            // The percent rows are 45, 30 and 25, which share the height between the grids and the
            // list. Rows with 0 shrink to fit their button.
            panel.RowStyles.Add(percent > 0 ? new RowStyle(SizeType.Percent, percent) : new RowStyle(SizeType.AutoSize));
            // A button that is not docked keeps its AutoSize width instead of stretching across
            // the row.
            control.Dock = percent > 0 ? DockStyle.Fill : DockStyle.None;
            panel.Controls.Add(control);
        }

        public void Setup()
        {
            // Calling Setup a second time would add a second handler, so each row would be logged
            // twice.
            TransImport.RowImported += (s, e) => Report(e.Row == null ? null : "Timer " + e.Row.ID + " (status " + e.Row.Status + ")", e.Row?.ImportStatusMessage, e.Exception);
            MessageImport.RowImported += (s, e) => Report(e.Row == null ? null : "Melding " + e.Row.ID + " (status " + e.Row.Status + ")", e.Row?.ImportStatusMessage, e.Exception);
            Bind();
        }

        void Bind()
        {
            TransGrid.DataSource = TransImport.CurrentData;
            MessageGrid.DataSource = MessageImport.CurrentData;
        }

        void Run(Action import, Action reload)
        {
            try
            {
                import();
            }
            catch (Exception ex)
            {
                // Reload and rebind still run after a failed import, so the grids show whatever
                // the import left behind.
                Report("Feil", null, ex);
            }
            reload();
            Bind();
        }

        /// <summary>A line of the list: what it is about, if anything, and the exception's message or else the message.</summary>
        void Report(string subject, string message, Exception exception)
        {
            // For example, subject "Timer 5 (status 2)", message "ok" and no exception give "Timer
            // 5 (status 2): ok". With a null subject, only the text is added.
            string text = exception != null ? exception.Message : message;
            Log.Items.Add(subject == null ? text : subject + ": " + text);
        }

        /// <summary>Details, duties and exceptions are no columns.</summary>
        static void ShowPlainColumns(DataGridView grid)
        {
            foreach (DataGridViewColumn column in grid.Columns)
                column.Visible = column.ValueType == typeof(string) || column.ValueType.IsValueType;
        }

        void MarkInvalidCells()
        {
            foreach (DataGridViewRow row in TransGrid.Rows)
                foreach (DataGridViewCell cell in row.Cells)
                {
                    bool valid = TransImport.ValidateCell(TransGrid.Columns[cell.ColumnIndex].DataPropertyName, (Import_TransMain)row.DataBoundItem);
                    // Color.Empty falls back to the grid's default style, which clears the tint
                    // from an earlier binding.
                    cell.Style.BackColor = valid ? Color.Empty : Color.LightCoral;
                    cell.ToolTipText = valid ? "" : "Ugyldig verdi";
                }
        }
    }
}
