using System;
using Zalmevik.SolraFen.API;

namespace LicenseStatusExample
{
    /// <summary>
    /// Does what a management script does: creates the API's script object and its .NET object,
    /// connects to a forest and asks for the licence status; then checks a licence key given on
    /// the command line. Usage: LicenseStatusExample [server [user password [key]]]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string server = args.Length > 0 ? args[0] : "localhost";
            string user = args.Length > 2 ? args[1] : null;
            string password = args.Length > 2 ? args[2] : null;
            string keyText = args.Length > 3 ? args[3] : "0000-0000-0000-0000-0000-0000";

            Console.WriteLine("Key {0}: {1}", keyText, Key.GetKey(keyText, DateTime.Now, DateTime.Now).IsValid ? "valid" : "refused");

            try
            {
                VbsCims script = new VbsCims();
                script.Connect(server, user, password);
                Console.WriteLine("Forest of {0} configured: {1}", server, script.IsForestConfigured());

                Cims cims = new Cims(server, user, password);
                Console.WriteLine("Licence status: {0}", cims.CheckLicenses());
                Console.WriteLine("Licence limit: {0}", (object)cims.IsLicenseLimitExceeded() ?? "not counted");
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine("Licence status of {0} cannot be read: {1}: {2}", server, e.GetType().Name, e.Message);
                return 1;
            }
        }
    }
}
