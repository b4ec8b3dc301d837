namespace Toybox.Launcher {
    public class PatchFile {
        /// <summary>Relative and '/'-separated.</summary>
        public string Path { get; set; }
        public long Size { get; set; }
        /// <summary>Lower-case hex of the whole file.</summary>
        public string Sha256 { get; set; }
        /// <summary>In file order.</summary>
        public PatchChunk[] Chunks { get; set; }
    }
}
