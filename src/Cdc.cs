using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Toybox.Launcher {
    /// <summary>
    /// Content-defined chunking: a cut falls where a rolling hash of the last
    /// bytes read hits a pattern, so bytes inserted into a file change only
    /// the pieces around them, and every PC and the feed cut a file alike.
    /// </summary>
    public static class Cdc {
        public class Piece {
            public string Hash;
            public long Offset;
            public int Length;
        }

        const int Min = 256 * 1024, Max = 4 * 1024 * 1024;
        /// <summary>20 bits, so a cut follows about 1 MiB past the minimum.</summary>
        const ulong Mask = 0xFFFFF00000000000UL;

        /// <summary>The gear table: 256 fixed values from a fixed seed (splitmix64), the same on every PC.</summary>
        static readonly ulong[] Gear = MakeGear();

        static ulong[] MakeGear() {
            var gear = new ulong[256]; ulong x = 0x546F79626F78UL;
            for (int i = 0; i < 256; i++) {
                ulong z = x += 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL; z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                gear[i] = z ^ (z >> 31);
            }
            return gear;
        }

        public static string Hex(byte[] bytes) {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        /// <summary>
        /// Read a file once, as a stream, and return its pieces in order. leaf is
        /// the SHA-256 of the whole file. An empty file has no pieces.
        /// </summary>
        public static List<Piece> CutFile(string path, out string leaf, CancellationToken token, Action<int> onBytes) {
            var pieces = new List<Piece>();
            using (var whole = SHA256.Create())
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 20)) {
                var buf = new byte[1 << 20]; var piece = SHA256.Create();
                long offset = 0; int length = 0; ulong h = 0; int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0) {
                    token.ThrowIfCancellationRequested();
                    whole.TransformBlock(buf, 0, n, null, 0);
                    int start = 0;
                    for (int i = 0; i < n; i++) {
                        h = (h << 1) + Gear[buf[i]]; length++;
                        if (length < Max && (length < Min || (h & Mask) != 0)) continue;
                        piece.TransformFinalBlock(buf, start, i + 1 - start);
                        pieces.Add(new Piece { Hash = Hex(piece.Hash), Offset = offset, Length = length });
                        piece.Dispose(); piece = SHA256.Create();
                        offset += length; length = 0; start = i + 1;
                    }
                    piece.TransformBlock(buf, start, n - start, null, 0);
                    onBytes?.Invoke(n);
                }
                piece.TransformFinalBlock(new byte[0], 0, 0);
                if (length > 0) pieces.Add(new Piece { Hash = Hex(piece.Hash), Offset = offset, Length = length });
                piece.Dispose();
                whole.TransformFinalBlock(new byte[0], 0, 0);
                leaf = Hex(whole.Hash);
            }
            return pieces;
        }

        /// <summary>Undo raw DEFLATE. Bytes that are not a deflate stream throw InvalidDataException.</summary>
        public static byte[] Inflate(byte[] stored) {
            try {
                using (var d = new DeflateStream(new MemoryStream(stored), CompressionMode.Decompress))
                using (var ms = new MemoryStream()) { d.CopyTo(ms); return ms.ToArray(); }
            }
            // Mono reports bad data as a plain IOException.
            catch (IOException ex) { throw new InvalidDataException(ex.Message, ex); }
        }
    }
}
