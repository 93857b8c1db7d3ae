// Stand-in for BepInEx's logging: a named log source writing one console line per message.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);
        public void LogDebug(object data) => Write("Debug", data);

        // Same shape as the loader's console: level padded to 7, then the source, e.g. "[Info   :Name] msg".
        void Write(string level, object data) =>
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
    }
}
