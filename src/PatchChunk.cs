namespace Toybox.Launcher {
    public class PatchChunk {
        /// <summary>Lower-case hex SHA-256 of the piece.</summary>
        public string Hash { get; set; }
        public int Length { get; set; }
        /// <summary>Size of the deflated piece that is fetched.</summary>
        public long Stored { get; set; }
    }
}
