// Stand-in of the daily map's leaderboard server (the board the mod's FinalAscentScoreboard talks to),
// written from the mod's callers in src/: the routes they call and the JSON they send and read.
// Start: dotnet run --project stubs/Leaderboard -- <port> [data folder]
// then set `Leaderboard Server = http://127.0.0.1:<port>` under [Daily Map] in the mod's config file.
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Threading;

namespace Leaderboard
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1 || !int.TryParse(args[0], NumberStyles.None, CultureInfo.InvariantCulture, out int port) || port > 65535)
            {
                Console.Error.WriteLine("usage: Leaderboard <port> [data folder]");
                return 2;
            }
            string folder = args.Length > 1 ? args[1] : null;
            using (var done = new ManualResetEventSlim(false))
            using (RunningBoard board = BoardServer.Start(port, folder))
            {
                // Ctrl+C, SIGINT or SIGTERM stop the board; what it stored is already on disk.
                using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, signal =>
                {
                    signal.Cancel = true;
                    done.Set();
                });
                using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, signal =>
                {
                    signal.Cancel = true;
                    done.Set();
                });
                Console.WriteLine("Leaderboard stand-in listening on " + board.Url + (folder != null ? ", data in " + board.Folder : ", data in memory") + ". Ctrl+C stops it.");
                done.Wait();
            }
            return 0;
        }
    }
}
