namespace Toybox.Launcher {
    /// <summary>What the feed says is current.</summary>
    public class GameManifest {
        public int Build { get; set; }
        public string Exe { get; set; }
        public PatchInfo Patch { get; set; }
    }
}
