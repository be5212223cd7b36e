// Stand-in for Microsoft SQL Server (not the real product): a console program that serves TDS on
// 127.0.0.1 and runs T-SQL over SQLite files. Usage: SqlServerStandIn [--port N] [--data DIR]
using System.Runtime.InteropServices;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 1433;
            string dataDir = "App_Data";
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
                else if (args[i] == "--data" && i + 1 < args.Length) dataDir = args[++i];
                else
                {
                    Console.Error.WriteLine($"Unknown argument: {args[i]}");
                    return 2;
                }
            }
            // Data is kept in SQLite files under this directory, unlike SQL Server, which keeps
            // databases in its own data and log files.
            Directory.CreateDirectory(dataDir);
            var engine = new Engine(dataDir);
            var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (_, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c =>
            {
                c.Cancel = true;
                stop.Set();
            });
            using (var server = new TdsServer(engine, port))
            {
                Console.WriteLine($"SQL Server stand-in listening on 127.0.0.1:{server.Port}");
                stop.Wait();
            }
            engine.Dispose();
            return 0;
        }
    }
}
