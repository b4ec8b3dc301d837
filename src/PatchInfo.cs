namespace Toybox.Launcher {
    /// <summary>Where a build's manifest and chunks are.</summary>
    public class PatchInfo {
        /// <summary>URL of the build manifest.</summary>
        public string Manifest { get; set; }
        /// <summary>SHA-256 of the manifest file, or null.</summary>
        public string Sha256 { get; set; }
        /// <summary>URL of the chunk folder.</summary>
        public string Chunks { get; set; }
    }
}
