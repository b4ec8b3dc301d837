namespace Toybox.Launcher {
    /// <summary>What Patcher reports as it checks, downloads and installs.</summary>
    public class Progress {
        public string Phase { get; set; }
        public double Fraction { get; set; }
        public long Done { get; set; }
        public long Total { get; set; }
        public double BytesPerSecond { get; set; }
        public double SecondsLeft { get; set; }
        public bool HasRate { get; set; }
    }
}
