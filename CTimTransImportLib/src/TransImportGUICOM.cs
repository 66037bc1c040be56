/*
 * Opens the transaction import dialog as a COM-visible entry point. The host must assign us first,
 * which turns its session object into the connection. Activate then builds a TransImport over
 * Import_TransMain, narrowed by an Entity SQL where-clause, and a MessageImport over messages
 * still below Imported status. It hands both to TransImportGUI and shows it modally. The
 * constructor hooks assembly resolution so that dependencies load from this DLL's folder.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Timereg.Data.Imports;
using Fennotor.Timereg.Data.UniT;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.IO;
using Fennotor.Timereg.UserInterfaces.Imports;

namespace CTimTransImportLib
{
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("BFA82282-7FE6-4786-9D72-9A77084C2092"), ComVisible(true)]
    public class TransImportGUICOM : ITransImportGUICOM
    {
        IUniClientConnection Connection { get; set; }

        public object us
        {
            get { return Connection.US; }
            // The cast to dynamic makes the call bind at run time to the overload that matches the
            // session object's actual type.
            set { Connection = ConnectionHelper.CreateUniClientConnectionFromUS((dynamic)value); }
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            string folderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Only the simple name is used, so version and culture are ignored: a request for any
            // version of X resolves to X.dll beside this assembly.
            string tryToLoadPath = Path.Combine(folderPath, new AssemblyName(args.Name).Name + ".dll");

            try
            {
                return Assembly.LoadFrom(tryToLoadPath);
            }
            catch (Exception ex)
            {
                AssemblyName assemblyNameObject = new AssemblyName(args.Name);
                // Satellite resource lookups routinely fail, so they get null without a message
                // box.
                if (assemblyNameObject.Name.EndsWith(".resources"))
                    return null;

                MessageBox.Show("Error loading assembly " + args.Name + ": " + ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        public TransImportGUICOM()
        {
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
        }

        ~TransImportGUICOM()
        {
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
        }

        public bool Activate(string where)
        {
            // Returns false until us has been set.
            if (Connection == null)
                return false;

            // An empty where loads every row; for example "itm.ID > 5" becomes " WHERE itm.ID > 5"
            // after the AS itm alias.
            var genwhere = ""; if (where.Length > 0) { genwhere = " WHERE " + where; }
            var transImport = new TransImport(Connection);
            transImport.Setup();
            transImport.Query = t => ((System.Data.Entity.Infrastructure.IObjectContextAdapter)t).ObjectContext.CreateQuery<Import_TransMain>("SELECT VALUE itm FROM Import_TransMain AS itm" + genwhere);

            var msgImport = new MessageImport(Connection);
            // Setup must come before Query, because setting Query at once reloads CurrentData
            // through the context that Setup creates.
            msgImport.Setup();
            msgImport.Query = t => t.Import_Messages.Where(x => x.Status < (int)MessageRowStatus.Imported);

            var gui = new TransImportGUI(Connection);
            gui.TransImport = transImport;
            gui.MessageImport = msgImport;
            gui.Setup();
            // Blocks until the dialog closes; Activate returns true whatever the user did in it.
            gui.ShowDialog();
            gui.Dispose();

            return true;
        }
    }
}
