// A stand-in for the game's feed server (its download host and the test
// build's enrollment service), not the real one: it publishes a game folder
// as a build with the launcher's own Cdc and manifest classes, and serves the
// feed folder over HTTP on this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Toybox.Launcher.Stubs {
    public class FeedServer : IDisposable {
        public static int Main(string[] args) {
            if (args.Length == 6 && args[0] == "publish") {
                Publish(args[1], args[2], int.Parse(args[3]), args[4], args[5]);
                return 0;
            }
            if (args.Length >= 3 && args[0] == "serve") {
                var server = new FeedServer(args[1], args[2], args.Skip(3).ToArray());
                server.Start();
                Console.WriteLine("serving " + args[1] + " at " + args[2]);
                Thread.Sleep(Timeout.Infinite);
            }
            Console.WriteLine("usage: FeedServer.exe publish GAME-FOLDER FEED-FOLDER BUILD EXE FEED-URL\n       FeedServer.exe serve FEED-FOLDER FEED-URL [PC-NAME...]");
            return 1;
        }

        /// <summary>
        /// Cut every file of the game folder, write the pieces the feed lacks
        /// (deflated, and raw under chunks/raw), the build's manifest and game.json.
        /// </summary>
        public static void Publish(string gameDir, string feedDir, int build, string exe, string feedUrl) {
            string chunks = Path.Combine(feedDir, "chunks"), manifests = Path.Combine(feedDir, "manifests");
            Directory.CreateDirectory(Path.Combine(chunks, "raw")); Directory.CreateDirectory(manifests);
            string root = Path.GetFullPath(gameDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var files = new List<PatchFile>();
            foreach (var f in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) {
                var pieces = Cdc.CutFile(f, out string leaf, CancellationToken.None, null);
                var list = new List<PatchChunk>();
                using (var s = new BinaryReader(File.OpenRead(f)))
                    foreach (var p in pieces) {
                        string stored = Path.Combine(chunks, p.Hash);
                        if (!File.Exists(stored)) {
                            s.BaseStream.Position = p.Offset;
                            byte[] bytes = s.ReadBytes(p.Length);
                            File.WriteAllBytes(Path.Combine(chunks, "raw", p.Hash), bytes);
                            using (var ms = new MemoryStream()) {
                                using (var d = new DeflateStream(ms, CompressionLevel.Optimal, true)) d.Write(bytes, 0, bytes.Length);
                                File.WriteAllBytes(stored, ms.ToArray());
                            }
                        }
                        list.Add(new PatchChunk { Hash = p.Hash, Length = p.Length, Stored = new FileInfo(stored).Length });
                    }
                files.Add(new PatchFile { Path = f.Substring(root.Length).Replace(Path.DirectorySeparatorChar, '/'), Size = new FileInfo(f).Length, Sha256 = leaf, Chunks = list.ToArray() });
            }
            byte[] manifest = Json.Write(new BuildManifest { Build = build, Exe = exe, Size = files.Sum(f => f.Size), Files = files.ToArray() });
            File.WriteAllBytes(Path.Combine(manifests, "b" + build + ".json"), manifest);
            using (var sha = SHA256.Create())
                File.WriteAllBytes(Path.Combine(feedDir, "game.json"), Json.Write(new GameManifest { Build = build, Exe = exe,
                    Patch = new PatchInfo { Manifest = feedUrl + "manifests/b" + build + ".json", Sha256 = Cdc.Hex(sha.ComputeHash(manifest)), Chunks = feedUrl + "chunks/" } }));
            Console.WriteLine("published b" + build + ": " + files.Count + " files");
        }

        readonly HttpListener listener = new HttpListener();
        readonly string feedDir, basePath;
        /// <summary>With PC names, a test feed: manifests and chunks only for a credential handed out here.</summary>
        readonly HashSet<string> pcs;
        readonly ConcurrentDictionary<string, bool> credentials = new ConcurrentDictionary<string, bool>();

        public FeedServer(string feedDir, string feedUrl, string[] pcNames) {
            this.feedDir = feedDir;
            basePath = new Uri(feedUrl).AbsolutePath;
            pcs = new HashSet<string>(pcNames);
            listener.Prefixes.Add(feedUrl);
        }

        public void Start() {
            listener.Start();
            Task.Run(async () => {
                while (listener.IsListening) {
                    HttpListenerContext ctx;
                    try { ctx = await listener.GetContextAsync().ConfigureAwait(false); } catch { return; }
                    _ = Task.Run(() => Answer(ctx));
                }
            });
        }

        void Answer(HttpListenerContext ctx) {
            var req = ctx.Request; string rel = req.Url.AbsolutePath.Substring(basePath.Length);
            int status = 200; byte[] body = null;
            if (rel == "enroll" && req.HttpMethod == "POST") {
                string name = new StreamReader(req.InputStream).ReadToEnd();
                if (pcs.Contains(name)) {
                    var b = new byte[32]; using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
                    string credential = Cdc.Hex(b); credentials[credential] = true; body = Encoding.UTF8.GetBytes(credential);
                } else status = 403;
            } else if (rel != "game.json" && pcs.Count > 0 && !credentials.ContainsKey((req.Headers["Authorization"] ?? "").Replace("Bearer ", ""))) status = 403;
            else if (!Patcher.SafeRelative(rel) || !File.Exists(Path.Combine(feedDir, rel))) status = 404;
            else body = File.ReadAllBytes(Path.Combine(feedDir, rel));
            Console.WriteLine(req.HttpMethod + " " + req.Url.AbsolutePath + " " + status);
            ctx.Response.StatusCode = status;
            if (body != null) { ctx.Response.ContentLength64 = body.Length; ctx.Response.OutputStream.Write(body, 0, body.Length); }
            ctx.Response.Close();
        }

        public void Dispose() => listener.Close();
    }
}
