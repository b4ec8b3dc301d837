using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Toybox.Launcher {
    /// <summary>
    /// This PC's credential for the test-build feed. The feed decides: a
    /// credential comes only from its enrollment answer.
    /// </summary>
    public class FeedAccess {
        /// <summary>True when the feed serves the test build only to enrolled PCs. The start sets it.</summary>
        public static bool Enabled;

        readonly HttpClient http;
        readonly string enrollUrl;
        static string TokenFile => Path.Combine(Paths.DataDir, "feed.token");
        public string Token { get; private set; }

        public FeedAccess(HttpClient http, string enrollUrl) {
            this.http = http;
            this.enrollUrl = enrollUrl;
            // Kept from an earlier run, so the next run sends it without enrolling.
            if (File.Exists(TokenFile)) Token = File.ReadAllText(TokenFile);
        }

        public void Forget() {
            Token = null;
            File.Delete(TokenFile);
        }

        /// <summary>POST this PC's name; a success answer's body is the credential.</summary>
        public async Task<bool> EnrollAsync(CancellationToken token) {
            using (var resp = await http.PostAsync(enrollUrl, new StringContent(Environment.MachineName), token).ConfigureAwait(false)) {
                string body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!resp.IsSuccessStatusCode) { Log.Write("enroll: " + (int)resp.StatusCode + " " + body); return false; }
                Directory.CreateDirectory(Paths.DataDir);
                File.WriteAllText(TokenFile, body);
                Token = body;
                return true;
            }
        }
    }
}
