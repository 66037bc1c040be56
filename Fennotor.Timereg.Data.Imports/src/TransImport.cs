/*
 * Moves staged time-transaction rows from a staging database context into per-year TransMain
 * records, including their invoice, payroll and duty details. A caller sets Connection and calls
 * Setup, which loads the four field layouts and opens the staging context. It then sets Query or
 * calls ReloadData to fill CurrentData, and finally calls Import. Import claims a single lock row
 * in Import_Status, releases a lock left stale for more than five minutes, and runs ImportStep2
 * only if it wins the lock. ImportStep2 checks the year preconditions and prepares two late-bound
 * COM objects. It then walks the rows, reports each outcome through RowImported, and retries once
 * any row whose parent was not yet imported.
 */
using Fennotor.Interop.UniV3.Layouts;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Timereg.Data.UniT;
using Fennotor.Timereg.Data.UniTY;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using TransMain = Fennotor.Timereg.Data.UniTY.TransMain;
using System.Data;

using Fennotor.Common.Utils.Logs;
using Fennotor.Common.Utils;
using Fennotor.Common.Utils.ObjectExtensions;

namespace Fennotor.Timereg.Data.Imports {

    /// <summary>
    /// Holds the state shared across a run: contexts opened from Connection, the CurrentData row
    /// set that ImportStep2 walks, and the field collections that drive validation and copying.
    /// </summary>
    public class TransImport {

        /// <summary>
        /// Used for every command, database connection, layout load, client number and year check,
        /// and for the US value handed to the COM objects. It must be set before Setup, ReloadData
        /// or Import.
        /// </summary>
        public IUniClientConnection Connection { get; set; }

        public Logger Logger { get; set; }

        /// <summary>
        /// Raised once per row outcome, and also with a null row and an exception when taking,
        /// refreshing or releasing the Import_Status lock fails.
        /// </summary>
        public event EventHandler<TransImportRowEventArgs> RowImported;

        /// <summary>
        /// When false, the named-field loop in ImportStep2 skips values for which IsNull is true,
        /// so Save_ByName is not called for them. The constructor sets it to false.
        /// </summary>
        public bool SaveNullValues { get; set; }

        /// <summary>
        /// Both Connect and Setup replace this context. ImportStep2 reloads and saves CurrentData
        /// rows through it, so ReloadData (or setting Query) should run after Setup, keeping the
        /// rows tracked by the current context.
        /// </summary>
        public UniTDbContext UniT { get; protected set; }

        private Func<UniTDbContext, IQueryable<Import_TransMain>> _Query;

        /// <summary>
        /// Assigning a query reloads CurrentData at once, which opens a new context, so Connection
        /// must already be set.
        /// </summary>
        public Func<UniTDbContext, IQueryable<Import_TransMain>> Query {
            get {
                return _Query;
            }
            set {
                _Query = value;
                ReloadData();
            }
        }

        /// <summary>
        /// Rows ordered by EmployeeRef. ImportStep2 works on a copy, so this list itself is never
        /// reordered or trimmed.
        /// </summary>
        public IList<Import_TransMain> CurrentData { get; protected set; }

        protected void OnRowImported(TransImportRowEventArgs e) {
            if (RowImported != null) {
                RowImported(this, e);
            }
        }

        /// <summary>
        /// Each collection is filled by Setup from its own layout. ImportFields drives both
        /// validation methods and the TransMain copier, while the other three only configure their
        /// detail copiers.
        /// </summary>
        protected ImportFieldCollection ImportFields = new ImportFieldCollection();
        protected ImportFieldCollection InvoiceFields = new ImportFieldCollection();
        protected ImportFieldCollection PayrollFields = new ImportFieldCollection();
        protected ImportFieldCollection DutyFields = new ImportFieldCollection();

        /// <summary>
        /// Starts with a fresh Logger and SaveNullValues off. Connection stays unset until
        /// assigned.
        /// </summary>
        public TransImport() {
            Logger = new Logger();
            SaveNullValues = false;
        }

        public TransImport(IUniClientConnection connection) : this() {
            Connection = connection;
        }

        /// <summary>
        /// Loads the named layout's "latData" rows as ImportField objects. The collection is
        /// cleared first, so a second call replaces its fields rather than appending to them.
        /// </summary>
        protected void Layout2Fields(ImportFieldCollection importFieldCollection, string layoutName) {
            UniLayout layout = UniLayout.Load(Connection, layoutName, "latData");

            importFieldCollection.Clear();

            foreach (var field in layout.ToObject<ImportField>()) {
                importFieldCollection.Add(field);
            }
        }

        /// <summary>
        /// Opens a fresh staging context and loads either the caller's Query or every
        /// Import_TransMain row. Both are ordered by EmployeeRef and materialized with ToList, so
        /// later changes in the database are not seen until the next reload.
        /// </summary>
        public void ReloadData() {
            Connect();

            if (Query != null) {
                CurrentData = Query(UniT).OrderBy(x => x.EmployeeRef).ToList();
            }
            else {
                CurrentData = UniT.Import_TransMain.OrderBy(x => x.EmployeeRef).ToList();
            }
        }

        /// <summary>
        /// Builds a new staging context over the connection obtained for "t.." and drops the
        /// previous one.
        /// </summary>
        private void Connect() {
            UniT = new UniTDbContext(Connection.GetDbConnection("t.."));
        }

        /// <summary>
        /// Loads the four layouts before Connect, so field definitions are in place before any data
        /// is read.
        /// </summary>
        public void Setup() {
            Layout2Fields(ImportFields, "TimTransImport");
            Layout2Fields(InvoiceFields, "TimTransImportInvoice");
            Layout2Fields(PayrollFields, "TimTransImportPayroll");
            Layout2Fields(DutyFields, "TimTransImportDuty");
            Connect();
        }

        /// <summary>
        /// Takes the Import_Status row with ID=1 as a mutual-exclusion lock across workstations,
        /// and runs ImportStep2 only while holding it.
        /// </summary>
        public void Import() {
            Boolean bImportIsLocked = false;

            try {
                // Frees a lock whose LastEdit is more than five minutes old. ImportStep2 refreshes
                // LastEdit after each row, so a lock is only freed here when its holder has gone
                // quiet for that long.
                Connection.Execute("UPDATE t..Import_Status SET Locked=0,UniUserId=NULL,UserPcName=NULL,LastEdit=getdate() WHERE ID=1 and ISNULL(Locked,0)=1 and DATEDIFF(minute,LastEdit,getdate())>5;");
                if (Connection.GetSQL<short>("SELECT ISNULL(Locked,0) FROM t..Import_Status WHERE ID = 1;") == 0) {
                    // The WHERE clause repeats the unlocked test. If another workstation locks
                    // between the check and this update, zero rows change and the attempt is
                    // reported as failed instead of taking the lock. Single quotes in the machine
                    // name are doubled for the SQL literal.
                    if (Connection.Execute("UPDATE t..Import_Status SET Locked=1,UniUserId='" + Connection.UniUserID.ToString() + "',UserPcName='" + Environment.MachineName.Replace("'", "''") + "',LastEdit=getdate() WHERE ID=1 and ISNULL(Locked,0)=0;") > 0) {
                        bImportIsLocked = true;
                    } else {
                        OnRowImported(new TransImportRowEventArgs(null, TransRowStatus.None, new Exception("Import_Status (1) change (lock) failed.")));
                        bImportIsLocked = false;
                    }
                } else {
                    // The lock is held elsewhere, so the holder's user name and workstation are
                    // looked up and reported. A null UniUserId becomes 0 for the lookup, and a
                    // null UserPcName is shown as 0.
                    IDictionary<string, object> dict = Connection.GetDict("SELECT * FROM t..Import_Status WHERE ID=1;");
                    var sUserName = Connection.GetSQL<string>("select Name from uniadmin..adm_User where ID=" + (dict["UniUserId"] as Int32? ?? 0).ToString() + ";");
                    OnRowImported(new TransImportRowEventArgs(null, TransRowStatus.None, new Exception("Importer kjører allerede som bruker «" + sUserName + "» på arbeidsstasjon «" + (dict["UserPcName"] ?? 0) + "».")));
                    bImportIsLocked = false;
                }
            }
            catch (Exception ex) {
                // Any error while checking or taking the lock is only reported, and
                // bImportIsLocked stays false, so no import runs.
                OnRowImported(new TransImportRowEventArgs(null, TransRowStatus.None, ex));
            }
            // The finally clears the lock even when ImportStep2 throws, for example on a year-end
            // check. The exception then still reaches the caller.
            if (bImportIsLocked) {
                try {
                    ImportStep2();
                }
                finally {
                    Connection.Execute("UPDATE t..Import_Status SET Locked=0,LastEdit=getdate(),UniUserId=NULL,UserPcName=NULL WHERE ID=1;");
                }
            }
        }


        /// <summary>
        /// Returns the max year of a customer number.
        /// </summary>
        private int GetMaxYearOfCustomer(int inClientRef) {
            // MAX over no matching clients yields one row holding NULL, which does not parse as an
            // int, so int.Parse throws. ImportStep2 catches that and treats it as a mismatch.
            string strSQL = "SELECT MAX(ac.year) maxyear FROM uniadmin..adm_Client ac WHERE ac.number = " + inClientRef.ToString() + ";";
            string result = "0";
            DataTable dt = Connection.ExecuteDataTable(strSQL);
            if (dt != null && dt.Rows.Count > 0) {
                result = dt.Rows[0]["maxyear"].ToString();
            }

            // The value stays "0" when no table or no row comes back.
            return int.Parse(result);
        }

        /// <summary>
        /// Runs the whole import while Import holds the lock. It throws BTimYearEndException or
        /// BTimReg3SetupException before touching any row when a precondition fails.
        /// </summary>
        private void ImportStep2() {

            // Flushes changes already pending on the staging context before any row is claimed.
            UniT.SaveChanges();

            string strAction = "SELECT MAX(ac.year) maxyear FROM uniadmin..adm_Client ac WHERE ac.number = " + Connection.ClientNo.ToString() + ";";
            bool ok = false;
            string state = "";

            int iYear = Connection.ClientYear;

            try {
                int iMaxOfCustomerYear = GetMaxYearOfCustomer(Connection.ClientNo);
                // The connected year must equal the client's highest year. If the connection is
                // one year behind, ok stays false and the import is refused. A failed lookup also
                // refuses, and its details are appended through state.
                if (iMaxOfCustomerYear == iYear) {
                    ok = true;
                }
            }
            catch (Exception ex) {
                state = strAction + "|" + iYear.ToString() + "|" + ex.ToString();
                ok = false;
            }
            if (ok != true) {
                throw new BTimYearEndException("Import deaktivert fordi inneværende års  tilkobling er annerledes, enn maks året av klienten. " + state);
            }

            bool bYearEnded = false;
            strAction = "";

            try {
                // Refuses import when the year is marked as ended. A failed read is treated as not
                // ended, and its text is carried in strAction but only shown if the flag was set.
                if (Connection.GetSQL<int>("SELECT TOP 1 ABS(ISNULL(s.IsYearEnded,0)) IsYearEnded FROM ty..System s;") == 1) {
                    bYearEnded = true;
                }
            }
            catch (Exception ex) {
                strAction = ex.ToString();
                bYearEnded = false;
            }
            if (bYearEnded) {
                throw new BTimYearEndException("Import deaktivert fordi inneværende år er avsluttet. " + strAction);
            }

            bool bHasImportedData = false;
            strAction = "";

            try {
                // HasImportedData must be 1. A failed read counts as not set up, so the import is
                // refused with the error text attached.
                if (Connection.GetSQL<int>("SELECT TOP 1 ABS(ISNULL(s.HasImportedData,0)) HasImportedData FROM ty..System s;") == 1) {
                    bHasImportedData = true;
                }
            }
            catch (Exception ex) {
                strAction = ex.ToString();
                bHasImportedData = false;
            }
            if (bHasImportedData != true) {
                throw new BTimYearEndException("Import deaktivert fordi inneværende år ikke er satt opp og har ikke importert data. Trenger for å fullføre Timereg Oppsett. " + strAction);
            }

            // Late-bound COM object that saves named fields and can delete a TransMain record by
            // ID. RunningImport is set before Setup, and a false return from Setup aborts with its
            // m_error text.
            dynamic BTimReg3 = Microsoft.VisualBasic.Interaction.CreateObject("BTimReg3Lib.BTimReg3");
            BTimReg3.us = Connection.US;
            BTimReg3.RunningImport=true;
            if (!BTimReg3.Setup()) {
                throw new BTimReg3SetupException(BTimReg3.m_error);
            }

            // Second COM object, used only to create approval group archives for rows that carry
            // an ApprovalUserAgent.
            dynamic BTimApproval = Microsoft.VisualBasic.Interaction.CreateObject("BTimApprovalLib.BTimApproval");
            BTimApproval.us = Connection.US;
            if (!BTimApproval.Setup("TimApproval")) {
                throw new BTimReg3SetupException("BTimApprovalLib: " + BTimApproval.m_error);
            }

            // One copier per table, each mapping staging properties to target properties according
            // to its layout's fields.
            var oTm = new ImportObjectCopier<Import_TransMain, TransMain>(ImportFields);
            var oTmi = new ImportObjectCopier<Import_TransInvoice, Data.UniTY.TransInvoice>(InvoiceFields);
            var oTmp = new ImportObjectCopier<Import_TransPayroll, Data.UniTY.TransPayroll>(PayrollFields);
            var oId = new ImportObjectCopier<Import_Duty, Duty>(DutyFields);

            var rows = new List<Import_TransMain>(CurrentData);

            // At most two passes. Rows deferred in the first pass because their parent had no
            // TransMainRef are retried once. Rows still deferred after the second pass keep Status
            // None.
            for (int iRunning = 0; iRunning < 2 && rows.Count > 0; iRunning++) {

                var tmpRows = new List<Import_TransMain>();

                foreach (var itm in rows) {
                    try {
                        // Claims the row in a 30-second transaction after reloading it from the
                        // database, so a status set by another process is seen. Processing or
                        // Imported rows are skipped; continue leaves the scope without Complete.
                        // Any other status is set to Processing and committed.
                        using (var tc = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromSeconds(30))) {
                            UniT.Entry(itm).Reload();
                            switch (itm.Status ?? 0) {
                                case (int)TransRowStatus.Processing:
                                case (int)TransRowStatus.Imported:
                                    continue;
                                default:
                                    itm.Status = (int)TransRowStatus.Processing;
                                    UniT.SaveChanges();
                                    tc.Complete();
                                    break;
                            }
                        }
                    }
                    catch (Exception ex) {
                        // Failure while claiming is recorded on the entity only. No SaveChanges
                        // runs on this path before moving on.
                        itm.Status = (int)TransRowStatus.Failed;
                        itm.ImportStatusMessage = ex.ToString();
                        continue;
                    }

                    // A row failing any field check is marked Failed and saved, and is not retried
                    // in the second pass.
                    if (ValidateRow(itm) == false) {
                        itm.Status = (int)TransRowStatus.Failed;
                        itm.ImportStatusMessage = "Ugyldige verdier";
                        UniT.SaveChanges();
                        continue;
                    }

                    // Every payroll line needs a positive GridColRef that exists in Payroll. A
                    // null GridColRef makes the cast throw, which also counts as bad. One bad line
                    // fails the whole row.
                    if (itm.Import_TransPayroll.Count > 0) {
                        bool bGridcolRefIsOk = true;
                        foreach (var itmp in itm.Import_TransPayroll) {
                            try {
                                int iGridcolRef = 0;
                                try {
                                    iGridcolRef = (int)itmp.GridColRef;
                                    if (iGridcolRef > 0) {
                                        if (Connection.GetSQL<int>("SELECT count(ID) it FROM t..Payroll WHERE ID = " + iGridcolRef.ToString() + ";") == 0) {
                                            bGridcolRefIsOk = false;
                                        }
                                    }
                                    else {
                                        bGridcolRefIsOk = false;
                                    }
                                }
                                catch {
                                    iGridcolRef = 0;
                                    bGridcolRefIsOk = false;
                                }
                            }
                            catch {
                                bGridcolRefIsOk = false;
                            }
                        }
                        if (bGridcolRefIsOk == false) {
                            itm.Status = (int)TransRowStatus.Failed;
                            itm.ImportStatusMessage = "Feil med lønnsdetaljer (gridcolref 0)";
                            UniT.SaveChanges();
                            continue;
                        }
                    }

                    // Stays None and is the status passed to RowImported for this row, regardless
                    // of the Status stored on itm.
                    var status = TransRowStatus.None;


                    var iTransMainRef = 0;
                    // A child row needs its parent's TransMainRef as ParentRef. Because rows are
                    // ordered by EmployeeRef, a child can come before its parent. Such a row is
                    // reset to None and queued in tmpRows for the next pass.
                    if ((itm.Import_ParentRef ?? 0) != 0) {
                        var parent = UniT.Import_TransMain.Where(x => x.ID == itm.Import_ParentRef).FirstOrDefault();
                        if (parent != null) {
                            UniT.Entry(parent).Reload();
                        }
                        if (parent != null && (parent.TransMainRef ?? 0) != 0) {
                            iTransMainRef = parent.TransMainRef ?? 0;
                        }
                        else {
                            itm.Status = (int)TransRowStatus.None;
                            itm.ImportStatusMessage = "Parent not imported yet.";
                            UniT.SaveChanges();
                            tmpRows.Add(itm);
                            continue;
                        }
                    }

                    // A separate year context per row, disposed when the row is done.
                    using (var uytdc = new UniTYDbContext(Connection.GetDbConnection("ty.."))) {

                        // A non-null TransMainRef from an earlier import makes this a re-import of
                        // an existing record.
                        var c = uytdc.TransMain.Where(xtm => xtm.ID == itm.TransMainRef).FirstOrDefault();
                        if (c != null) {
                            try {
                                int groupArchiveRef = 0;
                                int groupInvoiceRef = 0;
                                int groupPayrollRef = 0;

                                // A positive archive, invoice or payroll group reference means the
                                // existing record is already grouped, and the row is marked
                                // GroupsLocked. A null reference throws on the cast and counts as
                                // 0.
                                bool bGroupRefExists = false;
                                try {
                                    groupArchiveRef = (int)c.GroupArchiveRef;
                                    if (groupArchiveRef > 0) {
                                        bGroupRefExists = true;
                                    }
                                }
                                catch {
                                    groupArchiveRef = 0;
                                }
                                try {
                                    groupInvoiceRef = (int)c.GroupInvoiceRef;
                                    if (groupInvoiceRef > 0) {
                                        bGroupRefExists = true;
                                    }
                                }
                                catch {
                                    groupInvoiceRef = 0;
                                }
                                try {
                                    groupPayrollRef = (int)c.GroupPayrollRef;
                                    if (groupPayrollRef > 0) {
                                        bGroupRefExists = true;
                                    }
                                }
                                catch {
                                    groupPayrollRef = 0;
                                }

                                if (bGroupRefExists == true) {
                                    itm.Status = (int)TransRowStatus.GroupsLocked;
                                    itm.ImportStatusMessage = "Timelinjen er allerede importert, og kan ikke reimporteres for den er godkjent/fakturert/utlønnet.";
                                    UniT.SaveChanges();
                                    continue;
                                }
                            }
                            catch (Exception ex) {
                                itm.Status = (int)TransRowStatus.Failed;
                                itm.ImportStatusMessage = ex.ToString();
                                continue;
                            }
                        }

                        // Creates the record with ID = current maximum + 1 under a table lock
                        // inside a transaction, with up to three attempts. The exception filter
                        // increments attempts, so the first two failures fall to the bare catch
                        // and loop again. The third marks the row Failed and skips it. On an empty
                        // table, DefaultIfEmpty(0) gives ID 1.
                        if (c == null) {
                            int attempts = 0;
                            do {
                                try {
                                    using (var tc = new TransactionScope(TransactionScopeOption.Required, TimeSpan.FromSeconds(30))) {
                                        c = uytdc.TransMain.Create();
                                        using (var tableLock = new Common.Utils.Data.TableLock(uytdc, "TransMain")) {
                                            c.ID = uytdc.TransMain.Select(xtm => xtm.ID).DefaultIfEmpty(0).Max() + 1;
                                            uytdc.TransMain.Add(c);
                                            uytdc.SaveChanges();
                                        }
                                        tc.Complete();
                                    }
                                    break;
                                } catch (Exception ex) when (++attempts == 3) {
                                    itm.Status = (int)TransRowStatus.Failed;
                                    itm.ImportStatusMessage = ex.ToString();
                                    UniT.SaveChanges();
                                    c = null;
                                    break;
                                } catch {
                                }
                            } while (true);
                            if (c == null) {
                                continue;
                            }
                        }

                        // Copies mapped fields, sets the parent link and registration time, then
                        // saves and reloads so database-side values are present. The new ID is
                        // written back to the staging row and saved, so a later run finds it as a
                        // re-import.
                        oTm.Copy(itm, c);
                        c.ParentRef = iTransMainRef;
                        c.RegDateAndTime = DateTime.Now;
                        uytdc.SaveChanges();
                        uytdc.Entry(c).Reload();
                        itm.TransMainRef = c.ID;
                        try {
                            UniT.SaveChanges();
                        } catch (Exception ex) {
                            itm.Status = (int)TransRowStatus.Failed;
                            itm.ImportStatusMessage = ex.ToString();
                            continue;
                        }
                        try {
                            // Save any field with a "SaveName"
                            foreach (var field in oTm.SaveNameFields) {
                                var pi = oTm.FieldToSourcePI[field];
                                var value = pi.GetValue(itm, null);
                                if (SaveNullValues || !value.IsNull()) {
                                    bool isDateTimeField = false;
                                    int saveResult = BTimReg3.Save_ByName(field.SaveName, c.ID, value, isDateTimeField);
                                    if (saveResult == 0) {
                                        throw new BTimReg3SaveException(field.SaveName, BTimReg3.m_error);
                                    }
                                }
                            }

                            // Save invoice detail
                            if (itm.Import_TransInvoice.Count > 0) {
                                // Existing invoice lines are removed and replaced by the staged
                                // ones. Each new ID is the database maximum + 1, so SaveChanges
                                // runs after every line; otherwise the next Max query would not
                                // see the line just added. The ID is also written back to the
                                // staging line.
                                if (c.TransInvoice.Count > 0) {
                                    // Delete existing
                                    Data.UniTY.TransInvoice[] tis = c.TransInvoice.ToArray();
                                    foreach (var ti in tis) {
                                        uytdc.TransInvoice.Remove(ti);
                                    }
                                }
                                foreach (var src in itm.Import_TransInvoice) {
                                    var dst = uytdc.TransInvoice.Create();
                                    dst.ID = uytdc.TransInvoice.Select(x => x.ID).DefaultIfEmpty(0).Max() + 1;
                                    src.TransInvoiceRef = dst.ID;
                                    oTmi.Copy(src, dst);
                                    c.TransInvoice.Add(dst);
                                    uytdc.SaveChanges();
                                }
                            }

                            // Save payroll detail
                            if (itm.Import_TransPayroll.Count > 0) {

                                // Payroll lines are replaced the same way as invoice lines, with
                                // the same per-line save so each maximum-based ID is unique, and
                                // each new ID written back to TransPayrollRef.
                                if (c.TransPayroll.Count > 0) {
                                    // Delete existing
                                    Data.UniTY.TransPayroll[] tps = c.TransPayroll.ToArray();
                                    foreach (var tp in tps) {
                                        uytdc.TransPayroll.Remove(tp);
                                    }
                                }

                                foreach (var src in itm.Import_TransPayroll) {
                                    var dst = uytdc.TransPayroll.Create();
                                    dst.ID = uytdc.TransPayroll.Select(x => x.ID).DefaultIfEmpty(0).Max() + 1;
                                    src.TransPayrollRef = dst.ID;
                                    oTmp.Copy(src, dst);
                                    c.TransPayroll.Add(dst);
                                    uytdc.SaveChanges();
                                }
                            }

                            // Locate or Create Duty
                            if (itm.Import_Duty != null) {
                                var id = itm.Import_Duty;
                                if (id.DutyRef == null) {
                                    var inId = UniT.Import_Duty.Where(x => x.ImportExternalID == id.ImportExternalID && x.DutyRef != null).FirstOrDefault();
                                    if (inId != null) {
                                        UniT.Import_Duty.Remove(id);
                                        id = inId;
                                        itm.Import_Duty = id;
                                    }
                                    if (id.DutyRef == null) {
                                        var d = new Duty();
                                        d.ID = UniT.Duty.Select(x => x.ID).DefaultIfEmpty(0).Max() + 1;
                                        oId.Copy(id, d);
                                        this.UniT.Duty.Add(d);
                                        id.DutyRef = d.ID;
                                    }
                                }
                                c.DutyRef = id.DutyRef;
                            }

                            // Creates an approval group archive for the record. A false return
                            // from SaveGroupArchive throws BTimApprovalSaveException.
                            if (itm.ApprovalUserAgent != null) {
                                int groupRef = BTimApproval.CreateGroupArchive();
                                if (!BTimApproval.SaveGroupArchive(
                                    groupRef,
                                    c.ID,
                                    itm.ApprovalUserAgent,
                                    itm.ApprovalUserName
                                )) {
                                    throw new BTimApprovalSaveException(BTimApproval.m_error);
                                }
                            }

                            itm.Status = (int)TransRowStatus.Imported;
                            itm.ImportStatusMessage = "OK";
                            
                            uytdc.SaveChanges();
                            UniT.SaveChanges();
                            // Refreshing LastEdit after each row keeps another workstation's
                            // Import from treating this lock as stale after five minutes.
                            if (Connection.Execute("UPDATE t..Import_Status SET LastEdit=getdate() WHERE ID=1;") <= 0) {
                                OnRowImported(new TransImportRowEventArgs(null, TransRowStatus.None, new Exception("Import_Status (1) date change failed.")));
                            }
                            OnRowImported(new TransImportRowEventArgs(itm, status, null));
                        } catch (TransImportException ex) {
                            Logger.Add(LogEntryType.Warning, ex.Message, ex);
                            BTimReg3.Delete_ByIx(c.ID);
                            itm.Status = (int)TransRowStatus.Failed;
                            itm.TransMainRef = null;
                            itm.ImportStatusMessage = ex.Message;
                            if (Connection.Execute("UPDATE t..Import_Status SET LastEdit=getdate() WHERE ID=1;") <= 0) {
                                OnRowImported(new TransImportRowEventArgs(null, TransRowStatus.None, new Exception("Import_Status (1) date change failed.")));
                            }
                            OnRowImported(new TransImportRowEventArgs(itm, status, ex));
                        } finally {
                            uytdc.SaveChanges();
                            UniT.SaveChanges();
                        }
                    }
                }
                // Only rows deferred for a missing parent go into the next pass.
                rows = tmpRows;
            }
            // Clears the lock at the end of the passes. Import's finally issues the same update
            // again afterwards.
            if (Connection.Execute("UPDATE t..Import_Status SET Locked=0,LastEdit=getdate(),UniUserId=NULL,UserPcName=NULL WHERE ID=1;") <= 0) {
                OnRowImported(new TransImportRowEventArgs(null, TransRowStatus.None, new Exception("Import_Status (1) change (unlock) failed.")));
            }
        }



        public bool ValidateCell(string columnName, Import_TransMain importTransMain) {

            if (!ImportFields.Contains(columnName)) {
                return true;
            }

            var importField = ImportFields[columnName];

            if (importField.ValidateQuery.Length < 1) {
                return true;
            }

            var pi = typeof(Import_TransMain).GetProperty(columnName);
            var value = pi.GetValue(importTransMain, null);

            if (value.IsNull()) {
                return importField.AllowNull;
            }

            object result = null;

            using (var cmd = Connection.GetCommand(importField.ValidateQuery)) {
                foreach (var fld in ImportFields) {
                    // Fields without a matching Import_TransMain property are left out of the
                    // parameters.
                    var fpi = typeof(Import_TransMain).GetProperty(fld.Name);
                    if (fpi == null) continue;
                    var fvalue = fpi.GetValue(importTransMain, null);
                    cmd.Parameters.AddWithValue("@" + fpi.Name, fvalue ?? DBNull.Value);
                }
                result = cmd.ExecuteScalar();
                if (result == null) return false;
            }

            if (int.Parse(result.ToString()) != 0) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checks all fields in one query, one column per field. For fields Hours with a query and
        /// Note without, the text becomes "SELECT ISNULL((query), 0) AS Hours, ISNULL((1), 0) AS
        /// Note". A null value with AllowNull set adds no column, and a null value without it fails
        /// at once.
        /// </summary>
        public bool ValidateRow(Import_TransMain importTransMain) {

            var exprs = new List<string>();

            using (var cmd = Connection.GetCommand("")) {
                foreach (var field in ImportFields) {
                    var pi = typeof(Import_TransMain).GetProperty(field.Name);
                    var value = pi.GetValue(importTransMain, null);
                    if (value == null) {
                        if (field.AllowNull) continue;
                        return false;
                    }
                    cmd.Parameters.AddWithValue("@" + pi.Name, value ?? DBNull.Value);
                    exprs.Add(string.Format("ISNULL(({0}), 0) AS {1}", field.ValidateQuery.Length > 0 ? field.ValidateQuery : "1", field.Name));
                }
                // The assembled SELECT is passed through Connection.Replacer before it runs.
                // Columns that evaluate to NULL become 0 through the ISNULL wrapper.
                cmd.CommandText = Connection.Replacer.ReplaceString(string.Format("SELECT {0}", string.Join(", ", exprs)));
                var dr = cmd.ExecuteReader();
                try {
                    // No result row is treated as invalid. Each column is read as an int, and any
                    // 0 fails the row.
                    if (!dr.Read()) return false;
                    for (int i = 0; i < dr.FieldCount; i++) {
                        if (dr.GetInt32(i) == 0) return false;
                    }
                } finally {
                    dr.Dispose();
                }
            }

            return true;
        }

        /// <summary>
        /// Stops at the first invalid row, and returns true when CurrentData is empty.
        /// </summary>
        public bool Validate() {
            foreach (var itm in CurrentData) {
                if (ValidateRow(itm) == false) return false;
            }
            return true;
        }
    }
}
