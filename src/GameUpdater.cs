using System;
using System.IO;

namespace Toybox.Launcher {
    /// <summary>Records what is installed, and swaps a verified build in.</summary>
    public static class GameUpdater {
        static string StateFile => Path.Combine(Paths.DataDir, "installed.json");

        /// <summary>What is installed, or null when nothing was.</summary>
        public static InstalledGame ReadInstalled() =>
            File.Exists(StateFile) ? Json.Read<InstalledGame>(File.ReadAllBytes(StateFile)) : null;

        /// <summary>
        /// Move the verified staging folder to final and record it. The build
        /// installed before stays as PrevDir; every other build folder goes.
        /// </summary>
        public static InstalledGame Switch(string staging, string final, string dirName, GameManifest m, InstalledGame installed) {
            if (Directory.Exists(final)) Directory.Delete(final, true);
            Directory.Move(staging, final);
            var now = new InstalledGame { Build = m.Build, Dir = dirName, Exe = m.Exe,
                PrevDir = installed != null && !string.Equals(installed.Dir, dirName, StringComparison.OrdinalIgnoreCase) ? installed.Dir : null };
            File.WriteAllBytes(StateFile, Json.Write(now));
            foreach (var d in Directory.GetDirectories(Paths.GameDir)) {
                string name = Path.GetFileName(d);
                if (!string.Equals(name, dirName, StringComparison.OrdinalIgnoreCase) && !string.Equals(name, now.PrevDir, StringComparison.OrdinalIgnoreCase))
                    { try { Directory.Delete(d, true); } catch { } }
            }
            return now;
        }
    }
}
