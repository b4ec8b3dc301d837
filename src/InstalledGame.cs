using System.IO;
using Newtonsoft.Json;

namespace Toybox.Launcher {
    /// <summary>What is installed, as recorded in DataDir.</summary>
    public class InstalledGame {
        public int Build { get; set; }
        /// <summary>The folder's name in GameDir, such as "b12".</summary>
        public string Dir { get; set; }
        public string Exe { get; set; }
        /// <summary>The folder of the build before it, or null.</summary>
        public string PrevDir { get; set; }

        [JsonIgnore] public string FullDir => Path.Combine(Paths.GameDir, Dir);
        /// <summary>The folder is still there.</summary>
        [JsonIgnore] public bool Present => Directory.Exists(FullDir);
    }
}
