/*
 * Stand-in for the ERP host's session object ("us") that the host hands to the components it
 * loads: who is logged in, in which client and year, and where the database server is. The
 * settings come from the environment: UNIDB_HOST, UNIDB_PORT, UNIDB_USER, UNIDB_PASSWORD (the
 * server, as stubs/unidb starts it), UNI_CLIENT, UNI_YEAR, UNI_USER.
 */
using System;

namespace UniHost
{
    public class UserSession
    {
        public string DbServer { get; set; } = Setting("UNIDB_HOST", "localhost");
        public int DbPort { get; set; } = int.Parse(Setting("UNIDB_PORT", "3406"));
        public string DbUser { get; set; } = Setting("UNIDB_USER", "uni");
        public string DbPassword { get; set; } = Setting("UNIDB_PASSWORD", "uni");
        public int ClientNo { get; set; } = int.Parse(Setting("UNI_CLIENT", "1"));
        public int Year { get; set; } = int.Parse(Setting("UNI_YEAR", "2026"));
        public int UserID { get; set; } = int.Parse(Setting("UNI_USER", "1"));

        static string Setting(string name, string defaultValue)
        {
            return Environment.GetEnvironmentVariable(name) ?? defaultValue;
        }
    }
}
