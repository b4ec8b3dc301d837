using System.IO;
using System.Linq;

namespace Toybox.Launcher {
    /// <summary>Every file of one build, with its chunks.</summary>
    public class BuildManifest {
        public int Build { get; set; }
        public string Exe { get; set; }
        /// <summary>The sum of the files' sizes.</summary>
        public long Size { get; set; }
        public PatchFile[] Files { get; set; }

        /// <summary>Throws when the manifest can't be installed safely.</summary>
        public void Validate() {
            if (Files == null || Files.Length == 0) throw new InvalidDataException("manifest lists no files");
            foreach (var f in Files) {
                if (!Patcher.SafeRelative(f.Path)) throw new InvalidDataException("unsafe path " + f.Path);
                // A chunk hash becomes a file name in the chunk cache.
                if (!Patcher.IsHash(f.Sha256) || !f.Chunks.All(c => Patcher.IsHash(c.Hash))) throw new InvalidDataException("bad hash in " + f.Path);
                if (f.Chunks.Sum(c => (long)c.Length) != f.Size) throw new InvalidDataException("chunks do not add up to " + f.Path);
            }
            if (Files.Sum(f => f.Size) != Size) throw new InvalidDataException("files do not add up to the build's size");
        }
    }
}
