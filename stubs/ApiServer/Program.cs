// Stand-in for the launcher's web API, the game's server that is not part of this project.
// Usage: ApiServer <data folder> [port]; it serves http://127.0.0.1:<port>/api/ until it is stopped (Ctrl+C).
using System;
using System.Threading;

namespace Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: ApiServer <data folder> [port]");
                return;
            }

            int port = args.Length > 1 ? int.Parse(args[1]) : 5080;
            Api_Server server = new Api_Server(args[0], port);
            server.Start();
            Console.WriteLine("ApiBaseUrl: " + server.ApiBaseUrl);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
