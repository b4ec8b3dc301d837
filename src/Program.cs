/*
 * Installs, updates or verifies a game build from a feed and returns a process exit code. Main
 * reads the feed URL and the "verify" and "--test" flags, sets the global FeedAccess switch, and
 * runs RunAsync synchronously. RunAsync fetches the feed's game.json, reads the installed record,
 * then verifies, reports up to date, or installs. A single HttpClient is shared by Patcher and
 * FeedAccess. Any exception ends the run with 1.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Toybox.Launcher {
    /// <summary>Launcher.exe FEED-URL [verify] [--test]: install or update the feed's build, or verify and repair it.</summary>
    public static class Program {
        public static int Main(string[] args) {
            // args[0] becomes the feed URL unchecked. File names are appended straight onto it, so
            // it must end with a slash.
            if (args.Length == 0) { Console.WriteLine("usage: Launcher.exe FEED-URL [verify] [--test]"); return 1; }
            // The test build is served only to enrolled PCs.
            FeedAccess.Enabled = args.Contains("--test");
            // GetAwaiter().GetResult() rethrows the task's own exception rather than an
            // AggregateException, so the AccessDeniedException clause can match.
            try { return RunAsync(args[0], args.Contains("verify")).GetAwaiter().GetResult(); }
            catch (AccessDeniedException ex) { Console.WriteLine(ex.Message); return 1; }
            catch (Exception ex) { Console.WriteLine("failed: " + ex.Message); return 1; }
        }

        static async Task<int> RunAsync(string feedUrl, bool verify) {
            using (var http = new HttpClient()) {
                var patcher = new Patcher(http, new FeedAccess(http, feedUrl + "enroll"), feedUrl);
                var feed = Json.Read<GameManifest>(await http.GetByteArrayAsync(feedUrl + "game.json").ConfigureAwait(false));
                var installed = GameUpdater.ReadInstalled();
                if (verify) {
                    var r = await patcher.VerifyAsync(installed, feed, Report, CancellationToken.None).ConfigureAwait(false);
                    Console.WriteLine("repaired {0} files, downloaded {1} bytes", r.Item1, r.Item2);
                } else if (installed != null && installed.Present && installed.Build == feed.Build) {
                    Console.WriteLine("build {0} is up to date", installed.Build);
                } else {
                    var game = await patcher.InstallAsync(feed, Report, CancellationToken.None).ConfigureAwait(false);
                    // The tests parse "downloaded N bytes" from this line and the repair line
                    // above.
                    Console.WriteLine("installed build {0} in {1}, downloaded {2} bytes", game.Build, game.FullDir, patcher.LastDownloadBytes);
                }
                return 0;
            }
        }

        static void Report(Progress p) {
            // With a rate, Fraction 0.425, 2.5e6 B/s and 12 s left print "Phase 43%, 2.5 MB/s, 12
            // s left". Without one, only the rounded percentage prints.
            Console.WriteLine(p.HasRate
                ? string.Format("{0} {1:0}%, {2:0.0} MB/s, {3:0} s left", p.Phase, p.Fraction * 100, p.BytesPerSecond / 1e6, p.SecondsLeft)
                : string.Format("{0} {1:0}%", p.Phase, p.Fraction * 100));
        }
    }
}
