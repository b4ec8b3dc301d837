using System;
using System.IO;

namespace Toybox.Launcher {
    /// <summary>
    /// All that the launcher keeps lives under one folder. Root can be set,
    /// so that tests point it at a temporary folder.
    /// </summary>
    public static class Paths {
        public static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Toybox");
        public static string DataDir => Root;
        public static string DownloadDir => Path.Combine(Root, "download");
        public static string GameDir => Path.Combine(Root, "game");
    }
}
