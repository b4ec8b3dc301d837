/*
 * Runs each launcher job end to end through Program.Main against a FeedServer on a loopback port.
 * Each test builds a small game folder, publishes numbered builds into a feed folder and restarts
 * the server. It then reads exit codes, console text and the installed record. Tests check
 * installs, updates, resumes, verify repairs, test-build enrollment, manifest hash mismatch and
 * raw-piece fallback. Run captures the console and pulls the downloaded byte count out of it.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using Toybox.Launcher.Stubs;
using Xunit;

// Paths, FeedAccess.Enabled and Console are global, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Toybox.Launcher.Tests {
    /// <summary>Each job through Program's entry, against the stand-in feed served on a loopback port.</summary>
    public class JobTests : IDisposable {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own GUID-named temp tree,
        /// deleted in Dispose.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "toybox-" + Guid.NewGuid().ToString("N"));
        readonly string url;
        FeedServer server;
        string Game => Path.Combine(root, "game");
        string Feed => Path.Combine(root, "feed");
        string Big => Path.Combine(Game, "big.bin");

        public JobTests() {
            // Paths.Root is static, so setting it here moves every installed-state path under this
            // test's root.
            Paths.Root = Path.Combine(root, "pc");
            // Port 0 makes the OS pick a free port. The listener is stopped at once so
            // FeedServer's HttpListener can take the port. The trailing slash is needed for the
            // HttpListener prefix and for Program's appending of file names.
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/feed/"; l.Stop();
            Directory.CreateDirectory(Path.Combine(Game, "data"));
            // 4 MiB of seeded random bytes: deterministic between runs, yet with no repeats for
            // cutting or deflate to exploit.
            File.WriteAllBytes(Big, RandomBytes(4 << 20, 1));
            File.WriteAllText(Path.Combine(Game, "data", "small.txt"), "small");
        }

        /// <summary>
        /// server is still null if a test failed before its first Publish.
        /// </summary>
        public void Dispose() { server?.Dispose(); Directory.Delete(root, true); }

        static byte[] RandomBytes(int n, int seed) { var b = new byte[n]; new Random(seed).NextBytes(b); return b; }

        /// <summary>Publish the game folder as a build and (re)start the feed on it.</summary>
        void Publish(int build, params string[] pcs) {
            FeedServer.Publish(Game, Feed, build, "game.exe", url);
            // A fresh FeedServer starts with no handed-out credentials, so each Publish also
            // revokes earlier enrollments.
            server?.Dispose(); server = new FeedServer(Feed, url, pcs); server.Start();
        }

        /// <summary>Bytes in the middle of the large file change, and a file is added.</summary>
        void Change(int seed) {
            // OpenWrite does not truncate. This overwrites 100 bytes at offset 2 << 20 = 2,097,152
            // and big.bin stays 4 MiB. The added file is 300 KiB.
            using (var f = File.OpenWrite(Big)) { f.Position = 2 << 20; f.Write(RandomBytes(100, seed), 0, 100); }
            File.WriteAllBytes(Path.Combine(Game, "new" + seed + ".bin"), RandomBytes(300 << 10, seed));
        }

        (int code, string output, long downloaded) Run(params string[] args) {
            var was = Console.Out; var o = new StringWriter(); Console.SetOut(o);
            // finally restores the console even when Main throws.
            int code; try { code = Program.Main(new[] { url }.Concat(args).ToArray()); } finally { Console.SetOut(was); }
            var m = Regex.Match(o.ToString(), @"downloaded (\d+) bytes");
            // downloaded is -1 when no "downloaded N bytes" line was printed, as for "up to date".
            return (code, o.ToString(), m.Success ? long.Parse(m.Groups[1].Value) : -1);
        }

        static void AssertSameFiles(string expected, string actual) {
            // Relative names come from cutting the root's length off each path, so both roots are
            // passed without a trailing separator.
            var names = Directory.GetFiles(expected, "*", SearchOption.AllDirectories).Select(f => f.Substring(expected.Length)).OrderBy(f => f).ToList();
            Assert.Equal(names, Directory.GetFiles(actual, "*", SearchOption.AllDirectories).Select(f => f.Substring(actual.Length)).OrderBy(f => f));
            foreach (var n in names) Assert.Equal(File.ReadAllBytes(expected + n), File.ReadAllBytes(actual + n));
        }

        string ChunkCache => Path.Combine(Paths.DownloadDir, "chunks");

        [Fact]
        public void Install() {
            Publish(1);
            var r = Run();
            Assert.Equal(0, r.code);
            var g = GameUpdater.ReadInstalled();
            Assert.Equal(1, g.Build);
            AssertSameFiles(Game, g.FullDir);
            Assert.True(File.Exists(Patcher.SavedManifest(1)));
            // A finished install leaves no chunk cache behind.
            Assert.False(Directory.Exists(ChunkCache));
        }

        [Fact]
        public void UpdateMovesOnlyWhatChanged() {
            Publish(1); Run();
            Change(2); Publish(2);
            var r = Run();
            Assert.Equal(0, r.code);
            var g = GameUpdater.ReadInstalled();
            Assert.Equal(2, g.Build);
            AssertSameFiles(Game, g.FullDir);
            // Below 2 MiB, half of big.bin, shows that only the changed pieces and the new 300 KiB
            // file were fetched.
            Assert.True(r.downloaded > 0 && r.downloaded < (4 << 20) / 2, r.output);
            Assert.Equal("b1", g.PrevDir);
            Assert.True(Directory.Exists(Path.Combine(Paths.GameDir, "b1")));
            // Build 3 is republished unchanged. Updating to it drops b1 and its saved manifest, so
            // only one previous build is kept.
            Publish(3); Run();
            Assert.False(Directory.Exists(Path.Combine(Paths.GameDir, "b1")));
            Assert.False(File.Exists(Patcher.SavedManifest(1)));
            Assert.True(File.Exists(Patcher.SavedManifest(2)));
            Assert.Contains("up to date", Run().output);
        }

        [Fact]
        public void ResumeDownloadsOnlyWhatIsMissing() {
            Publish(1); Run();
            Change(2); Publish(2);
            // The added file is a single piece, held back from the feed.
            var piece = Json.Read<BuildManifest>(File.ReadAllBytes(Path.Combine(Feed, "manifests", "b2.json"))).Files.Single(f => f.Path == "new2.bin").Chunks.Single();
            string stored = Path.Combine(Feed, "chunks", piece.Hash), raw = Path.Combine(Feed, "chunks", "raw", piece.Hash);
            File.Move(stored, stored + ".away"); File.Move(raw, raw + ".away");
            var r = Run();
            Assert.Equal(1, r.code);
            Assert.StartsWith("failed: ", r.output.Split('\n').Last(s => s.Trim() != ""));
            Assert.Equal(1, GameUpdater.ReadInstalled().Build);
            // The failed run keeps build 1 installed and leaves fetched pieces in the chunk cache.
            Assert.NotEmpty(Directory.GetFiles(ChunkCache));
            File.Move(stored + ".away", stored); File.Move(raw + ".away", raw);
            r = Run();
            Assert.Equal(0, r.code);
            // The resumed run fetches only the withheld piece's deflated size; every other piece
            // comes from the cache.
            Assert.Equal(piece.Stored, r.downloaded);
        }

        [Fact]
        public void VerifyRepairsTheGame() {
            // copy.bin equals big.bin, so the two files share every piece.
            File.Copy(Big, Path.Combine(Game, "copy.bin"));
            Publish(1); Run();
            var g = GameUpdater.ReadInstalled();
            using (var f = File.OpenWrite(Path.Combine(g.FullDir, "big.bin"))) { f.Position = 1 << 20; f.Write(new byte[10], 0, 10); }
            File.Delete(Path.Combine(g.FullDir, "data", "small.txt"));
            // Ten zeroed bytes at 1 MiB in big.bin plus the deleted small.txt make 2 files.
            Assert.Contains("repaired 2 files", Run("verify").output);
            AssertSameFiles(Game, g.FullDir);
            Assert.Contains("repaired 0 files, downloaded 0 bytes", Run("verify").output);
            // Two bad files share pieces, found first in big.bin at shifted offsets.
            File.WriteAllBytes(Path.Combine(g.FullDir, "big.bin"), new byte[10].Concat(File.ReadAllBytes(Big)).ToArray());
            File.Delete(Path.Combine(g.FullDir, "copy.bin"));
            Assert.Contains("repaired 2 files", Run("verify").output);
            AssertSameFiles(Game, g.FullDir);
            // The feed moves on and the saved manifest is lost: build 1's comes from the feed's manifests folder.
            byte[] big = File.ReadAllBytes(Big);
            Change(2); Publish(2);
            File.Delete(Patcher.SavedManifest(1));
            File.Delete(Path.Combine(g.FullDir, "big.bin"));
            var r = Run("verify");
            Assert.Contains("repaired 1 files", r.output);
            Assert.Equal(big, File.ReadAllBytes(Path.Combine(g.FullDir, "big.bin")));
        }

        [Fact]
        public void TestBuildIsOnlyForEnrolledPCs() {
            // Only listed PC names can enroll; this machine's name is listed.
            Publish(1, Environment.MachineName);
            Assert.Equal(0, Run("--test").code);
            // A restarted feed refuses the old credential: the launcher enrolls again.
            Change(2); Publish(2, Environment.MachineName);
            Assert.Equal(0, Run("--test").code);
            Assert.Equal(2, GameUpdater.ReadInstalled().Build);
            // Build 3 enrolls only "another-pc", so this run ends with exit 1 and the access
            // message.
            Publish(3, "another-pc");
            var r = Run("--test");
            Assert.Equal(1, r.code);
            Assert.Contains("This PC has no access to the test build", r.output);
        }

        [Fact]
        public void AManifestThatDoesNotMatchItsHashLeavesTheGameAsItWas() {
            Publish(1); Run();
            var g = GameUpdater.ReadInstalled();
            Change(2); Publish(2);
            // Prefixing "0" makes the manifest hash 65 characters, which can never match.
            File.WriteAllText(Path.Combine(Feed, "game.json"), File.ReadAllText(Path.Combine(Feed, "game.json")).Replace("\"Sha256\": \"", "\"Sha256\": \"0"));
            var r = Run();
            Assert.Equal(1, r.code);
            Assert.Contains("failed: patch manifest does not match its sha256", r.output);
            Assert.Equal(1, GameUpdater.ReadInstalled().Build);
            Assert.True(g.Present);
        }

        [Fact]
        public void AStoredPieceThatWillNotInflateIsFetchedRaw() {
            Publish(1);
            // Only the top-level deflated copy of one piece is spoiled; its chunks/raw copy stays
            // intact.
            File.WriteAllText(Directory.GetFiles(Path.Combine(Feed, "chunks")).First(), "not deflate");
            Assert.Equal(0, Run().code);
            AssertSameFiles(Game, GameUpdater.ReadInstalled().FullDir);
        }
    }
}
