// Stand-in of the product's portal: the vendor's REST server that CyleNor talks to is NOT this code.
// Console entry: dotnet run --project stubs/Portal [-- --port 5080] [--data path/to/portal.json]
// Serves until Ctrl+C or until standard input is closed.
using System;
using System.Threading;

namespace CyleNor.Portal
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 5080;
            string dataPath = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port" && i + 1 < args.Length && int.TryParse(args[i + 1], out int p) && p > 0 && p < 65536)
                {
                    port = p;
                    i++;
                }
                else if (args[i] == "--data" && i + 1 < args.Length) dataPath = args[++i];
                else
                {
                    Console.Error.WriteLine("usage: Portal [--port N (default 5080)] [--data path/to/portal.json]");
                    return 2;
                }
            }

            using (var server = new PortalServer(dataPath))
            {
                string url = server.Start(port);
                Console.WriteLine("CyleNor portal stand-in (not the real portal) listening on " + url);
                Console.WriteLine("Set the client's portal address to " + url + " ; Ctrl+C or closing stdin stops it.");
                var stop = new ManualResetEventSlim();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                new Thread(() =>
                {
                    try { while (Console.In.ReadLine() != null) { } } catch (Exception) { }
                    stop.Set();
                }) { IsBackground = true }.Start();
                stop.Wait();
            }
            Console.WriteLine("Portal stand-in stopped.");
            return 0;
        }
    }
}
