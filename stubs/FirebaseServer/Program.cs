// Runs the stand-in for a Firebase Realtime Database server on http://127.0.0.1:{port}/ until Ctrl+C.
// Written for ZalnoRix from the app's calls, not from Firebase's source.
using System;
using System.Threading;

namespace FirebaseServer
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            var port = args.Length > 0 ? int.Parse(args[0]) : 5100;
            using var server = new FirebaseStandIn();
            server.Start(port);
            Console.WriteLine($"Firebase stand-in listening on {server.Url} (Ctrl+C stops it)");
            using var stop = new ManualResetEventSlim();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stop.Set();
            };
            stop.Wait();
        }
    }
}
