// Stand-in for Unity's diagnostics namespaces: CrashReportHandler (metadata kept, nothing reported),
// Profiler samples (no-ops), and UnityEngine.Assertions, which the game names only in usings.
using System.Collections.Generic;

namespace UnityEngine.CrashReportHandler
{
    public static class CrashReportHandler
    {
        static readonly Dictionary<string, string> s_Metadata = new Dictionary<string, string>();

        public static void SetUserMetadata(string key, string value) => s_Metadata[key] = value;
        public static string GetUserMetadata(string key) => s_Metadata.TryGetValue(key, out string v) ? v : null;
    }
}

namespace UnityEngine.Profiling
{
    public static class Profiler
    {
        public static void BeginSample(string name) { }
        public static void EndSample() { }
    }
}

namespace UnityEngine.Assertions
{
    // named only in usings by the game files
    internal static class NamespaceMarker { }
}
