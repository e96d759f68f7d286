using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DatabaseSetupExample
{
    /// <summary>
    /// The installer's part for a database library: loads the assembly by path and prints the
    /// script that sets up the server and then the database, from that assembly's SqlScripts.
    /// Usage: DatabaseSetupExample assembly.dll [database] [reportingEngine]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: DatabaseSetupExample <database assembly .dll> [database] [reportingEngine]");
                return 1;
            }
            string path = Path.GetFullPath(args[0]);
            string database = args.Length > 1 ? args[1] : "Example";
            string reportingEngine = args.Length > 2 ? args[2] : Environment.MachineName;

            Assembly assembly = Assembly.LoadFrom(path);
            Type scripts = assembly.GetType(assembly.GetName().Name + ".SqlScripts", true);

            Console.WriteLine(scripts.GetMethod("GetSetupServerScript", new[] { typeof(string), typeof(string), typeof(string) })
                .Invoke(null, new object[] { database, @"C:\SQLData", @"C:\SQLData" }));

            // The shortest GetSetupDatabaseScript that takes the assembly's bytes; its other
            // arguments are filled by name.
            MethodInfo setup = scripts.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .Where(m => m.Name == "GetSetupDatabaseScript" && m.GetParameters().Any(p => p.ParameterType == typeof(Stream)))
                .OrderBy(m => m.GetParameters().Length).First();
            using (Stream stream = File.OpenRead(path))
            {
                object[] values = setup.GetParameters().Select(p =>
                    p.ParameterType == typeof(Stream) ? stream :
                    p.Name == "database" ? database :
                    p.Name == "fullTextLocation" ? @"C:\SQLData" :
                    p.Name == "reportingEngine" ? (object)reportingEngine : null).ToArray();
                Console.WriteLine(setup.Invoke(null, values));
            }
            return 0;
        }
    }
}
