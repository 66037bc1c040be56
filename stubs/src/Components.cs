/*
 * Stand-ins for the ERP's business components that the imports create by ProgID (COM on the
 * ERP's machines; Interaction.CreateObject finds these classes by name under Mono). Each opens
 * its own connection from the host's session object and does its work on the ERP's tables.
 */
using System;
using System.Runtime.InteropServices;
using Fennotor.Interop.UniV3.UserConnections;
using UniHost;

namespace BTimReg3Lib
{
    /// <summary>Time registration: saves single fields of a transaction and deletes transactions.</summary>
    [ProgId("BTimReg3Lib.BTimReg3")]
    public class BTimReg3
    {
        IUniClientConnection Connection;

        public object us { set { Connection = ConnectionHelper.CreateUniClientConnectionFromUS((UserSession)value); } }
        public bool RunningImport { get; set; }
        public string m_error { get; set; } = "";

        public bool Setup()
        {
            try
            {
                Connection.GetSQL("SELECT 1");
                return true;
            }
            catch (Exception ex)
            {
                m_error = ex.Message;
                return false;
            }
        }

        /// <summary>Writes value to the column name of the transaction; 0 and m_error when it fails.</summary>
        public int Save_ByName(string name, int transMainId, object value, bool isDateTime)
        {
            try
            {
                if (Connection.Execute("UPDATE ty..TransMain SET " + name + " = @1 WHERE ID = @2", isDateTime ? Convert.ToDateTime(value) : value, transMainId) > 0)
                    return 1;
                m_error = "Transaksjon " + transMainId + " finnes ikke.";
            }
            catch (Exception ex)
            {
                m_error = ex.Message;
            }
            return 0;
        }

        /// <summary>Deletes the transaction and its invoice and payroll rows.</summary>
        public bool Delete_ByIx(int transMainId)
        {
            Connection.Execute("DELETE FROM ty..TransInvoice WHERE TransMainRef = @1", transMainId);
            Connection.Execute("DELETE FROM ty..TransPayroll WHERE TransMainRef = @1", transMainId);
            return Connection.Execute("DELETE FROM ty..TransMain WHERE ID = @1", transMainId) > 0;
        }
    }
}

namespace BTimApprovalLib
{
    /// <summary>Approval: groups of approved transactions (ty..GroupArchive).</summary>
    [ProgId("BTimApprovalLib.BTimApproval")]
    public class BTimApproval
    {
        IUniClientConnection Connection;

        public object us { set { Connection = ConnectionHelper.CreateUniClientConnectionFromUS((UserSession)value); } }
        public string m_error { get; set; } = "";

        public bool Setup(string name)
        {
            try
            {
                Connection.GetSQL("SELECT COUNT(*) FROM ty..GroupArchive");
                return true;
            }
            catch (Exception ex)
            {
                m_error = ex.Message;
                return false;
            }
        }

        /// <summary>A new, empty approval group; its ID.</summary>
        public int CreateGroupArchive()
        {
            Connection.Execute("INSERT INTO ty..GroupArchive (Created) VALUES (getdate())");
            return Connection.GetSQL<int>("SELECT LAST_INSERT_ID()");
        }

        /// <summary>Puts the transaction into the group, approved by the user; false and m_error when it fails.</summary>
        public bool SaveGroupArchive(int groupRef, int transMainId, string userAgent, string userName)
        {
            if (Connection.Execute("UPDATE ty..GroupArchive SET UserAgent = @1, UserName = @2 WHERE ID = @3", userAgent, userName, groupRef) == 0
                || Connection.Execute("UPDATE ty..TransMain SET GroupArchiveRef = @1 WHERE ID = @2", groupRef, transMainId) == 0)
            {
                m_error = "Godkjenningsgruppe " + groupRef + " eller transaksjon " + transMainId + " finnes ikke.";
                return false;
            }
            return true;
        }
    }
}

namespace uf_KundekortLib
{
    /// <summary>The customer card of customer CurrentID.</summary>
    [ProgId("uf_KundekortLib.uf_Kundekort")]
    public class uf_Kundekort
    {
        IUniClientConnection Connection;

        public object us { set { Connection = ConnectionHelper.CreateUniClientConnectionFromUS((UserSession)value); } }
        public int CurrentID { get; set; }

        /// <summary>Removes the customer's contact with its name, addresses, phones and emails.</summary>
        public void DeleteContact(int id)
        {
            int nameLink = Connection.GetSQLDefault("SELECT NameLink FROM c..c_Contacts WHERE ID = @1 AND FK_ID = @2", -1, id, CurrentID);
            if (nameLink < 0)
                return;
            foreach (string table in new[] { "c..c_Address", "c..c_Phone", "c..c_email" })
                Connection.Execute("DELETE FROM " + table + " WHERE NameLink = @1", nameLink);
            Connection.Execute("DELETE FROM c..c_Name WHERE ID = @1", nameLink);
            Connection.Execute("DELETE FROM c..c_Contacts WHERE ID = @1", id);
        }
    }
}
