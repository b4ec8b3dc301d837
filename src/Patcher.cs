using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Toybox.Launcher {
    /// <summary>
    /// Files are split into pieces by Cdc, and only the pieces missing on this
    /// PC are downloaded, so an update moves what changed rather than the
    /// whole program.
    /// </summary>
    public class Patcher {
        readonly HttpClient http;
        readonly FeedAccess access;
        readonly string gameFeedBase;
        /// <summary>
        /// Serialises enrollment across the parallel downloads.
        /// </summary>
        readonly SemaphoreSlim enrollLock = new SemaphoreSlim(1, 1);
        public long LastDownloadBytes { get; private set; }

        public Patcher(HttpClient http, FeedAccess access, string gameFeedBase) {
            this.http = http;
            this.access = access;
            this.gameFeedBase = gameFeedBase;
            // .NET Framework limits an HTTP/1.1 client to two connections
            // to a host, which throttles many parallel requests.
            if (ServicePointManager.DefaultConnectionLimit < 8)
                ServicePointManager.DefaultConnectionLimit = 8;
        }

        /// <summary>Lower-case and safe to use as a file name inside the chunk cache.</summary>
        public static bool IsHash(string s) =>
            s != null && s.Length == 64 && s.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

        public static bool SafeRelative(string p) {
            // Rejects rooted and drive paths, any ':' and backslashes. Segments must be non-empty
            // and not "." or "..", so "a//b" fails.
            if (string.IsNullOrEmpty(p) || p.StartsWith("/") || p.StartsWith("\\") || p.Contains(":") || p.Contains("\\")) return false;
            return p.Split('/').All(s => s.Length > 0 && s != "." && s != "..");
        }

        static string ChunkCache => Path.Combine(Paths.DownloadDir, "chunks");

        /// <summary>
        /// Manifests of the installed build and the one before it, kept so
        /// that the installed game can be verified.
        /// </summary>
        static string ManifestDir => Path.Combine(Paths.DataDir, "manifests");

        public static string SavedManifest(int build) => Path.Combine(ManifestDir, "b" + build + ".json");

        async Task<byte[]> GetAsync(string url, CancellationToken token, Action<int> onBytes = null) {
            // Enroll first when the feed needs a credential and there is none yet.
            if (FeedAccess.Enabled && access.Token == null) await Enroll(null, token).ConfigureAwait(false);
            for (int attempt = 0; ; attempt++) {
                // The credential sent is kept, so Enroll can tell whether someone else has already
                // replaced it.
                var used = access.Token;
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                if (used != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", used);
                // The timeout restarts before each read, so it ends a stalled
                // transfer and not a slow one.
                using (var stall = CancellationTokenSource.CreateLinkedTokenSource(token)) {
                    stall.CancelAfter(TimeSpan.FromSeconds(30));
                    using (var resp = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, stall.Token).ConfigureAwait(false)) {
                        int status = (int)resp.StatusCode;
                        // A refusal on the first attempt means the credential
                        // may be stale. One enroll and one retry; a second
                        // refusal is denial.
                        if (FeedAccess.Enabled && (status == 401 || status == 403 || status == 404) && attempt == 0) {
                            // Only attempt 0 re-enrolls. On attempt 1 a 404 is no longer a refusal
                            // and fails in EnsureSuccessStatusCode.
                            Log.Write("patch: " + status + " for " + url + "; enrolling again");
                            await Enroll(used, token).ConfigureAwait(false);
                            continue;
                        }
                        if (status == 401 || status == 403) throw new AccessDeniedException("This PC has no access to the test build");
                        resp.EnsureSuccessStatusCode();
                        using (var net = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var ms = new MemoryStream()) {
                            var buf = new byte[64 * 1024];
                            for (;;) {
                                // CancelAfter restarts the countdown, so 30 s applies to each read
                                // and not to the whole body.
                                stall.CancelAfter(TimeSpan.FromSeconds(30));
                                int r = await net.ReadAsync(buf, 0, buf.Length, stall.Token).ConfigureAwait(false);
                                if (r <= 0) break;
                                ms.Write(buf, 0, r);
                                onBytes?.Invoke(r);
                                // Checked after writing, so the stream can pass 64 MiB by at most
                                // one buffer before the throw.
                                if (ms.Length > 64L * 1024 * 1024) throw new InvalidDataException("feed file larger than expected");
                            }
                            return ms.ToArray();
                        }
                    }
                }
            }
        }

        /// <summary>Forget the credential and enroll. Used when the feed refuses it.</summary>
        async Task Enroll(string failedWith, CancellationToken token) {
            await enrollLock.WaitAsync(token).ConfigureAwait(false);
            try {
                // Another download may have enrolled while this one waited.
                if (access.Token != null && access.Token != failedWith) return;
                access.Forget();
                // The result is not checked: the caller retries with whatever credential exists,
                // possibly none, and the feed's answer decides.
                await access.EnrollAsync(token).ConfigureAwait(false);
            } finally { enrollLock.Release(); }
        }

        public async Task<BuildManifest> FetchManifestAsync(PatchInfo p, CancellationToken token) {
            byte[] raw = await GetAsync(p.Manifest, token).ConfigureAwait(false);
            using (var sha = SHA256.Create())
                if (p.Sha256 != null && !string.Equals(Cdc.Hex(sha.ComputeHash(raw)), p.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("patch manifest does not match its sha256");
            var m = Json.Read<BuildManifest>(raw);
            m.Validate();
            Directory.CreateDirectory(ManifestDir);
            // Saved as ".new" beside the kept name, so the manifest of the game still installed is
            // untouched until Keep.
            File.WriteAllBytes(SavedManifest(m.Build) + ".new", raw);
            return m;
        }

        /// <summary>
        /// Promote a manifest fetched in this run. Called only after the
        /// game it describes has been installed, so a failed update leaves
        /// the manifest of what is still there.
        /// </summary>
        static void Keep(int build) {
            string p = SavedManifest(build);
            // Copy with overwrite, then delete, because File.Move on .NET Framework fails when the
            // target exists.
            File.Copy(p + ".new", p, overwrite: true); File.Delete(p + ".new");
        }

        /// <summary>Any manifest already saved for a build, or null.</summary>
        public static BuildManifest ReadSaved(int build) {
            try {
                string p = SavedManifest(build);
                if (!File.Exists(p)) return null;
                var m = Json.Read<BuildManifest>(File.ReadAllBytes(p));
                m.Validate();
                return m;
            } catch (Exception ex) { Log.Write("saved manifest b" + build + " unreadable: " + ex.Message); return null; }
        }

        struct Local { public string File; public long Offset; public int Length; }

        /// <summary>A manifest path resolved inside a folder.</summary>
        static string Under(string dir, string rel) {
            // A trailing separator is needed, or a root of "...\b1" would accept "...\b10\x".
            // GetFullPath has already collapsed any "..".
            string root = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string path = Path.GetFullPath(Path.Combine(dir, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("unsafe path " + rel);
            return path;
        }

        /// <summary>
        /// What on this PC holds the bytes of a manifest, by hash, read from the
        /// installed build and from whatever an earlier run left in the chunk
        /// cache. A cache file that no longer hashes to its name is deleted.
        /// </summary>
        static void IndexLocal(string dir, Dictionary<string, Local> chunks, Dictionary<string, string> files, Action<Progress> report, CancellationToken token) {
            // A null folder means nothing is installed, so only the chunk cache is indexed.
            var all = Directory.Exists(dir) ? Directory.GetFiles(dir, "*", SearchOption.AllDirectories) : new string[0];
            // At least 1, so an empty or missing folder does not divide by zero.
            long total = Math.Max(1L, all.Sum(f => new FileInfo(f).Length));
            long done = 0; var clock = Stopwatch.StartNew(); double last = -1;
            foreach (var f in all) {
                var pieces = Cdc.CutFile(f, out string leaf, token, n => { done += n; double t = clock.Elapsed.TotalSeconds; if (t - last >= 0.2) { last = t; report(new Progress { Phase = "Checking", Fraction = (double)done / total }); } });
                // A later file with the same leaf replaces an earlier one, while for chunks the
                // first location wins.
                files[leaf] = f;
                // Where a piece is in more than one place, the first place is kept.
                foreach (var piece in pieces)
                    if (!chunks.ContainsKey(piece.Hash))
                        chunks[piece.Hash] = new Local { File = f, Offset = piece.Offset, Length = piece.Length };
            }
            // Chunks an interrupted run already put on disk are worth having.
            if (Directory.Exists(ChunkCache))
                foreach (string f in Directory.GetFiles(ChunkCache)) {
                    string name = Path.GetFileName(f);
                    if (!IsHash(name)) { try { File.Delete(f); } catch { } continue; }
                    byte[] bytes = File.ReadAllBytes(f);
                    using (var s = SHA256.Create())
                        if (Cdc.Hex(s.ComputeHash(bytes)) == name) chunks[name] = new Local { File = f, Offset = 0, Length = bytes.Length };
                        else { try { File.Delete(f); } catch { } }
                }
        }

        /// <summary>Write each missing chunk to the chunk cache as it arrives, so an interruption keeps what it has.</summary>
        async Task FetchChunksAsync(string baseUrl, List<PatchChunk> need, Dictionary<string, Local> have,
            Action<Progress> report, CancellationToken token) {
            Directory.CreateDirectory(ChunkCache);
            // Stored is the size fetched, not the inflated Length. LastDownloadBytes is the
            // planned total and does not count retried bytes.
            long total = need.Sum(c => c.Stored); long done = 0; LastDownloadBytes = total;
            var clock = Stopwatch.StartNew();
            // Several seconds of samples, for the rate estimate.
            var samples = new Queue<KeyValuePair<double, long>>();
            samples.Enqueue(new KeyValuePair<double, long>(0, 0));
            double lastReport = -1; var gate = new object();
            Action<int> onBytes = n => {
                lock (gate) { done += n; double t = clock.Elapsed.TotalSeconds;
                    // The bytes are already added above, so throttling only skips reports, never
                    // counts.
                    if (t - lastReport < 0.25) return; lastReport = t;
                    samples.Enqueue(new KeyValuePair<double, long>(t, done));
                    while (samples.Count > 2 && t - samples.Peek().Key > 4) samples.Dequeue();
                    var first = samples.Peek(); double span = t - first.Key;
                    // Example: a sample at 0 s with 0 bytes and one at 2 s with 10 MB give 5 MB/s.
                    // With 40 MB left, SecondsLeft is 8. Under 0.4 s of span the rate is 0 and
                    // HasRate is false.
                    double rate = span > 0.4 ? (done - first.Value) / span : 0;
                    report(new Progress { Phase = "Downloading", Fraction = total > 0 ? (double)done / total : 1,
                        Done = done, Total = total, BytesPerSecond = rate, SecondsLeft = rate > 0 ? (total - done) / rate : 0, HasRate = rate > 0 }); } };
            report(new Progress { Phase = "Downloading", Fraction = 0, Done = 0, Total = total });
            var got = new ConcurrentDictionary<string, string>();
            // Six downloads at once, within the connection limit of 8 set in the constructor.
            var slots = new SemaphoreSlim(6);
            async Task One(PatchChunk c) {
                await slots.WaitAsync(token).ConfigureAwait(false);
                try {
                    for (int tries = 0; ; tries++) {
                        // Bytes count as they arrive, so those of a failed
                        // attempt are taken back before the next one.
                        int counted = 0; Action<int> count = n => { counted += n; onBytes(n); };
                        try {
                            byte[] stored;
                            // A stored piece that will not inflate is fetched
                            // again as a raw piece.
                            try { stored = Cdc.Inflate(await GetAsync(baseUrl + c.Hash, token, count).ConfigureAwait(false)); }
                            catch (InvalidDataException) when (c.Length > 0) { lock (gate) done -= counted; counted = 0;
                                stored = await GetAsync(baseUrl + "raw/" + c.Hash, token, count).ConfigureAwait(false); }
                            using (var s = SHA256.Create())
                                if (stored.Length != c.Length || Cdc.Hex(s.ComputeHash(stored)) != c.Hash)
                                    throw new InvalidDataException("patch chunk " + c.Hash.Substring(0, 12) + " did not verify");
                            string cached = Path.Combine(ChunkCache, c.Hash);
                            File.WriteAllBytes(cached, stored);
                            // The file is written before it is recorded, so only verified chunks
                            // reach the cache.
                            got[c.Hash] = cached; return;
                        } catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                        catch (Exception ex) when (tries == 2) { throw new IOException("patch chunk " + c.Hash.Substring(0, 12) + ": " + ex.Message); }
                        catch (Exception) { lock (gate) done -= counted; }
                    }
                } finally { slots.Release(); }
            }
            await Task.WhenAll(need.Select(One).ToList()).ConfigureAwait(false);
            // The downloaded pieces join the local ones once all have arrived.
            foreach (var kv in got) have[kv.Key] = new Local { File = kv.Value, Offset = 0, Length = need.First(c => c.Hash == kv.Key).Length };
            Log.Write(string.Format("patch: downloaded {0} chunks, {1} bytes in {2:0.0} s", need.Count, total, clock.Elapsed.TotalSeconds));
        }

        /// <summary>
        /// Write one file, from a whole copy of it or from its chunks, and
        /// return the SHA-256 of what was written.
        /// </summary>
        static string Assemble(PatchFile f, string target, Dictionary<string, Local> have, string wholeCopy, byte[] buf) {
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            using (var sha = SHA256.Create()) using (var dst = new FileStream(target, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20)) {
                if (wholeCopy != null) {
                    // The source may be a file of the installed game. Sharing write and delete
                    // lets the open succeed while other handles hold it.
                    using (var src = new FileStream(wholeCopy, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 1 << 20)) {
                        int n; while ((n = src.Read(buf, 0, buf.Length)) > 0) { dst.Write(buf, 0, n); sha.TransformBlock(buf, 0, n, null, 0); }
                    }
                } else foreach (var c in f.Chunks) {
                    if (!have.TryGetValue(c.Hash, out var at)) throw new InvalidDataException("missing chunk " + c.Hash.Substring(0, 12));
                    using (var src = new FileStream(at.File, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536)) {
                        src.Position = at.Offset;
                        int left = c.Length;
                        while (left > 0) { int n = src.Read(buf, 0, Math.Min(buf.Length, left)); if (n <= 0) throw new IOException("local chunk shorter than expected"); dst.Write(buf, 0, n); sha.TransformBlock(buf, 0, n, null, 0); left -= n; }
                    }
                }
                sha.TransformFinalBlock(new byte[0], 0, 0);
                // The hash is of the bytes written, so a damaged local source shows up as a
                // mismatch at the caller.
                return Cdc.Hex(sha.Hash);
            }
        }

        /// <summary>
        /// Bring this PC to the feed's build through one manifest and the
        /// chunks it lists that are missing. The game is staged beside its
        /// final folder and swapped in once every file has been checked.
        /// </summary>
        public async Task<InstalledGame> InstallAsync(GameManifest m, Action<Progress> report, CancellationToken token) {
            var bm = await FetchManifestAsync(m.Patch, token).ConfigureAwait(false);
            if (bm.Build != m.Build || !string.Equals(bm.Exe, m.Exe, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("patch manifest is for another build");
            var installed = GameUpdater.ReadInstalled();
            var have = new Dictionary<string, Local>(); var whole = new Dictionary<string, string>();
            report(new Progress { Phase = "Checking", Fraction = 0 });
            await Task.Run(() => IndexLocal(installed != null && installed.Present ? installed.FullDir : null, have, whole, report, token), token).ConfigureAwait(false);
            var need = new Dictionary<string, PatchChunk>();
            // A file whose whole copy exists locally needs none of its chunks.
            foreach (var f in bm.Files) if (!whole.ContainsKey(f.Sha256))
                foreach (var c in f.Chunks)
                    if (!have.ContainsKey(c.Hash) && !need.ContainsKey(c.Hash)) need[c.Hash] = c;
            long bytes = need.Values.Sum(c => c.Stored);
            Log.Write(string.Format("patch b{0}: {1} files, {2} bytes; {3}; {4} chunks to download, {5} bytes",
                bm.Build, bm.Files.Length, bm.Size, installed != null && installed.Present ? "from b" + installed.Build : "nothing installed", need.Count, bytes));
            await FetchChunksAsync(m.Patch.Chunks.TrimEnd('/') + "/", need.Values.ToList(), have, report, token).ConfigureAwait(false);

            string dirName = "b" + bm.Build, final = Path.Combine(Paths.GameDir, dirName);
            // Leftovers of an interrupted install are not reused; staging is rebuilt from scratch.
            string staging = final + ".partial"; if (Directory.Exists(staging)) Directory.Delete(staging, true);
            report(new Progress { Phase = "Installing", Fraction = 0 });
            await Task.Run(() => {
                var buf = new byte[1 << 20]; long done = 0;
                string root = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                foreach (var f in bm.Files) {
                    token.ThrowIfCancellationRequested();
                    string path = Path.GetFullPath(Path.Combine(staging, f.Path.Replace('/', Path.DirectorySeparatorChar)));
                    if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("unsafe path " + f.Path);
                    whole.TryGetValue(f.Sha256, out var copy);
                    if (Assemble(f, path, have, copy, buf) != f.Sha256) throw new InvalidDataException("file did not verify: " + f.Path);
                    done += f.Size; report(new Progress { Phase = "Installing", Fraction = (double)done / Math.Max(1, bm.Size) });
                }
            }, token).ConfigureAwait(false);
            Log.Write(string.Format("patch b{0}: every file verified", bm.Build));
            // Swapped in only after every file in staging has verified. Keep follows, so the saved
            // manifest never describes a game that is not in place.
            var switched = GameUpdater.Switch(staging, final, dirName, m, installed);
            Keep(bm.Build);
            // Kept are the new build's manifest and that of PrevDir. PrevDir is a folder name such
            // as "b12", so adding ".json" gives its file name. When there is none, "-.json"
            // matches nothing.
            foreach (var old in Directory.GetFiles(ManifestDir, "b*.json"))
                if (!string.Equals(Path.GetFileName(old), "b" + switched.Build + ".json", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(Path.GetFileName(old), (switched.PrevDir ?? "-") + ".json", StringComparison.OrdinalIgnoreCase))
                    { try { File.Delete(old); } catch { } }
            // The cache is dropped only after a successful switch. A failed install keeps it for
            // the next run.
            try { Directory.Delete(ChunkCache, true); } catch { }
            return switched;
        }

        /// <summary>
        /// Read the game's bytes and rehash them against the manifest, then
        /// rebuild the files that do not match.
        /// </summary>
        public async Task<Tuple<int, long>> VerifyAsync(InstalledGame installed, GameManifest feed, Action<Progress> report, CancellationToken token) {
            if (installed == null || !installed.Present) throw new InvalidOperationException("no game installed");
            var bm = ReadSaved(installed.Build);
            string chunkBase;
            if (feed?.Patch != null && feed.Build == installed.Build) {
                // The game is already installed, so the fetched manifest is kept at once.
                if (bm == null) { bm = await FetchManifestAsync(feed.Patch, token).ConfigureAwait(false); Keep(bm.Build); }
                chunkBase = feed.Patch.Chunks;
            } else {
                // The feed is for another build: this build's chunks and
                // manifest sit beside that build's, or under the game feed's base.
                string dir = feed?.Patch != null ? feed.Patch.Chunks.TrimEnd('/') : null;
                // The chunk folder is assumed to be shared by all builds. For example,
                // "a/b/chunks/" becomes "a/b/", which gives "a/b/chunks/" for chunks and
                // "a/b/manifests/b{build}.json" for the manifest. gameFeedBase is used as given,
                // so it must end in '/'.
                dir = dir != null ? dir.Substring(0, dir.LastIndexOf('/') + 1) : gameFeedBase;
                chunkBase = dir + "chunks/";
                // This PatchInfo has no Sha256, so FetchManifestAsync skips the hash check. Only
                // Validate and the build check below guard it.
                if (bm == null) { bm = await FetchManifestAsync(new PatchInfo { Manifest = dir + "manifests/b" + installed.Build + ".json" }, token).ConfigureAwait(false); Keep(bm.Build); }
            }
            if (bm.Build != installed.Build) throw new InvalidDataException("manifest is for another build");
            var bad = new List<PatchFile>();
            long total = Math.Max(1, bm.Size), done = 0;
            await Task.Run(() => {
                var buf = new byte[1 << 20];
                foreach (var f in bm.Files) {
                    string path = Under(installed.FullDir, f.Path);
                    string got = null;
                    // A missing file or one of the wrong size is bad without being hashed.
                    if (File.Exists(path) && new FileInfo(path).Length == f.Size) {
                        using (var sha = SHA256.Create())
                        using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20)) {
                            int n; while ((n = s.Read(buf, 0, buf.Length)) > 0) { token.ThrowIfCancellationRequested(); sha.TransformBlock(buf, 0, n, null, 0); }
                            sha.TransformFinalBlock(new byte[0], 0, 0); got = Cdc.Hex(sha.Hash);
                        }
                    }
                    if (got != f.Sha256) bad.Add(f);
                    done += f.Size; report(new Progress { Phase = "Checking", Fraction = (double)done / total });
                }
            }, token).ConfigureAwait(false);
            Log.Write(string.Format("verify b{0}: {1} files, {2} bad", bm.Build, bm.Files.Length, bad.Count) + (bad.Count > 0 ? ": " + string.Join(", ", bad.Select(b => b.Path)) : ""));
            if (bad.Count == 0) { LastDownloadBytes = 0; return Tuple.Create(0, 0L); }

            // Pieces still intact in the bad files need not be downloaded.
            var have = new Dictionary<string, Local>();
            // Only the bad files are cut. Good files and the chunk cache are not indexed for a
            // repair.
            foreach (var f in bad) {
                string path = Under(installed.FullDir, f.Path);
                if (File.Exists(path)) {
                    var pieces = Cdc.CutFile(path, out _, token, null);
                    foreach (var p in pieces) if (!have.ContainsKey(p.Hash)) have[p.Hash] = new Local { File = path, Offset = p.Offset, Length = p.Length };
                }
            }
            var need = new Dictionary<string, PatchChunk>();
            foreach (var f in bad) foreach (var c in f.Chunks) if (!have.ContainsKey(c.Hash) && !need.ContainsKey(c.Hash)) need[c.Hash] = c;
            await FetchChunksAsync(chunkBase.TrimEnd('/') + "/", need.Values.ToList(), have, report, token).ConfigureAwait(false);
            long fetched = LastDownloadBytes;
            await Task.Run(() => {
                var buf = new byte[1 << 20];
                foreach (var f in bad) {
                    // The rebuild goes to a temporary file, so a repair that fails verification
                    // leaves the old file as it was.
                    string path = Under(installed.FullDir, f.Path), tmp = path + ".repair";
                    if (Assemble(f, tmp, have, null, buf) != f.Sha256) { File.Delete(tmp); throw new InvalidDataException("repair did not verify: " + f.Path); }
                }
                // Swapped in once all are rebuilt, as a piece may be read from another bad file.
                foreach (var f in bad) {
                    string path = Under(installed.FullDir, f.Path), tmp = path + ".repair";
                    // File.Move cannot replace an existing file.
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(tmp, path);
                }
            }, token).ConfigureAwait(false);
            try { Directory.Delete(ChunkCache, true); } catch { }
            Log.Write(string.Format("verify b{0}: repaired {1} files, downloaded {2} bytes", bm.Build, bad.Count, fetched));
            return Tuple.Create(bad.Count, fetched);
        }
    }
}
