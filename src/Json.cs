using System.Text;
using Newtonsoft.Json;

namespace Toybox.Launcher {
    /// <summary>UTF-8 JSON, for the feed's files and the launcher's own.</summary>
    public static class Json {
        public static T Read<T>(byte[] utf8) => JsonConvert.DeserializeObject<T>(Encoding.UTF8.GetString(utf8));

        public static byte[] Write(object value) => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value, Formatting.Indented));
    }
}
