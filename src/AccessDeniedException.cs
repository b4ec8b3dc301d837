using System;

namespace Toybox.Launcher {
    /// <summary>The feed refused this PC, even after it enrolled again.</summary>
    public class AccessDeniedException : Exception {
        public AccessDeniedException(string message) : base(message) { }
    }
}
