using System.Diagnostics;
using System.IO;
using Fennotor.Interop.UniV3.UserConnections;
using UniHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>The MariaDB stand-in, emptied and loaded again by stubs/unidb for each test.</summary>
    static class Db
    {
        public static IUniClientConnection Reset()
        {
            string root = Directory.GetCurrentDirectory();
            while (!Directory.Exists(Path.Combine(root, "stubs")))
                root = Path.GetDirectoryName(root);
            using (var load = Process.Start(new ProcessStartInfo("bash", Path.Combine(root, "stubs", "unidb") + " load") { UseShellExecute = false }))
            {
                load.WaitForExit();
                Assert.Equal(0, load.ExitCode);
            }
            return ConnectionHelper.CreateUniClientConnectionFromUS(new UserSession());
        }
    }
}
