// A plain stand-in for BepInEx's logging: a named source that writes to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Write("Info   ", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error  ", data);

        private void Write(string level, object data) => Console.WriteLine("[" + level + ":" + SourceName.PadLeft(11) + "] " + data);
    }
}
