/*
 * Checks three rules without a feed. Cdc cuts pieces by content, so an insertion disturbs only
 * nearby pieces. Cdc.Inflate reverses DeflateStream output and throws InvalidDataException on
 * other bytes. BuildManifest.Validate rejects manifests that are empty, escape the game folder,
 * have badly formed hashes, or have sizes that do not add up.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;

namespace Toybox.Launcher.Tests {
    public class RuleTests {
        [Fact]
        public void CdcCutsByContent() {
            var bytes = new byte[3 << 20]; new Random(7).NextBytes(bytes);
            string a = Path.GetTempFileName(), b = Path.GetTempFileName();
            try {
                File.WriteAllBytes(a, bytes);
                // b is a with 1000 zero bytes inserted at the midpoint, 1.5 MiB in.
                File.WriteAllBytes(b, bytes.Take(bytes.Length / 2).Concat(new byte[1000]).Concat(bytes.Skip(bytes.Length / 2)).ToArray());
                var before = Cdc.CutFile(a, out string leaf, CancellationToken.None, null);
                var after = Cdc.CutFile(b, out _, CancellationToken.None, null);
                // The leaf hash is the lowercase hex SHA-256 of the whole file.
                using (var sha = SHA256.Create()) Assert.Equal(Cdc.Hex(sha.ComputeHash(bytes)), leaf);
                // The pieces cover the file exactly, in order.
                Assert.Equal(bytes.Length, before.Sum(p => p.Length));
                for (int i = 1; i < before.Count; i++) Assert.Equal(before[i - 1].Offset + before[i - 1].Length, before[i].Offset);
                Assert.True(before.Count > 2);
                var head = before.TakeWhile(p => p.Offset + p.Length <= bytes.Length / 2).ToList();
                Assert.NotEmpty(head);
                // Pieces ending before the insertion keep their hashes and order.
                Assert.Equal(head.Select(p => p.Hash), after.Take(head.Count).Select(p => p.Hash));
                Assert.Equal(before.Last().Hash, after.Last().Hash);
                // Allows two pieces of a, those at the insertion point, to be missing from b.
                Assert.True(after.Count(p => before.Any(q => q.Hash == p.Hash)) >= before.Count - 2);
            } finally { File.Delete(a); File.Delete(b); }
        }

        [Fact]
        public void InflateUndoesDeflateAndRefusesOtherBytes() {
            // "toybox " repeated 1000 times gives 7000 bytes.
            byte[] text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("toybox ", 1000)));
            using (var ms = new MemoryStream()) {
                using (var d = new DeflateStream(ms, CompressionMode.Compress, true)) d.Write(text, 0, text.Length);
                Assert.Equal(text, Cdc.Inflate(ms.ToArray()));
            }
            Assert.Throws<InvalidDataException>(() => Cdc.Inflate(Encoding.UTF8.GetBytes("not deflate at all")));
        }

        static BuildManifest Manifest() {
            // 64 lowercase hex digits serve as both file and piece hash. Pieces of 10 and 20 bytes
            // sum to the file's 30, which is also the manifest's Size.
            string h = new string('a', 64);
            return new BuildManifest { Build = 1, Exe = "game.exe", Size = 30, Files = new[] {
                new PatchFile { Path = "data/a.bin", Size = 30, Sha256 = h, Chunks = new[] {
                    new PatchChunk { Hash = h, Length = 10, Stored = 5 }, new PatchChunk { Hash = h, Length = 20, Stored = 5 } } } } };
        }

        [Fact]
        public void ValidateRefusesWhatCannotBeInstalledSafely() {
            Manifest().Validate();
            // Each case breaks one rule on a fresh manifest: no files, a parent-relative path, a
            // rooted path, an uppercase hash, a path-like piece hash, pieces summing to 29, and a
            // total of 31.
            foreach (Action<BuildManifest> spoil in new Action<BuildManifest>[] {
                m => m.Files = new PatchFile[0],
                m => m.Files[0].Path = "../a.bin",
                m => m.Files[0].Path = "/etc/a.bin",
                m => m.Files[0].Sha256 = new string('A', 64),
                m => m.Files[0].Chunks[1].Hash = "../../x",
                m => m.Files[0].Chunks[1].Length = 19,
                m => m.Size = 31 }) {
                var bad = Manifest(); spoil(bad);
                Assert.Throws<InvalidDataException>(() => bad.Validate());
            }
        }
    }
}
