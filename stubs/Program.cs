using System;
using System.IO;
using System.Threading;

namespace Stubs
{
    /// <summary>
    /// Starts the stand-ins of this folder for the servers that the program needs: SQL Server on
    /// localhost:1433 and the ORCID public API on 127.0.0.1:8099.
    /// </summary>
    internal class Program
    {
        static void Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : "tables");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Starts every stand-in in the background; the SQL Server stand-in keeps its tables in
        /// <paramref name="folder"/>.
        /// </summary>
        public static void Start(string folder)
        {
            folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(folder);
            new SqlServerStandIn(Path.Combine(AppContext.BaseDirectory, "schema.sql"), folder).Start(1433);
            OrcidStandIn.Start("http://127.0.0.1:8099/", Path.Combine(AppContext.BaseDirectory, "orcid"));
            Console.WriteLine($"SQL Server stand-in on localhost:1433, tables in {folder}");
            Console.WriteLine("ORCID public API stand-in on http://127.0.0.1:8099/v3.0");
        }
    }
}
