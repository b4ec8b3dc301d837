using System;
using System.IO;

namespace Toybox.Launcher {
    /// <summary>Appends time-stamped lines to the log in DataDir. Parallel downloads write too, so writes are serialised.</summary>
    public static class Log {
        static readonly object gate = new object();

        public static void Write(string line) {
            lock (gate) {
                Directory.CreateDirectory(Paths.DataDir);
                File.AppendAllText(Path.Combine(Paths.DataDir, "launcher.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + line + Environment.NewLine);
            }
        }
    }
}
