/*
 * Stand-in for the ERP host program: does the host's part in starting the import, which the ERP
 * does through COM. It makes its session object from its settings (see UserSession), creates
 * TransImportGUICOM, hands it the session and activates it with the where-clause of the command
 * line (Entity SQL on itm, the Import_TransMain row; empty for all rows).
 */
using System;
using CTimTransImportLib;

namespace UniHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            ITransImportGUICOM import = new TransImportGUICOM();
            import.us = new UserSession();
            return import.Activate(string.Join(" ", args)) ? 0 : 1;
        }
    }
}
