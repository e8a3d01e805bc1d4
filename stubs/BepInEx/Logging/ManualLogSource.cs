// Replacement for BepInEx: a named log source writing each line to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public static event Action<string> LineLogged;

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }

        public void LogError(object data) => Write("Error", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogInfo(object data) => Write("Info", data);
        public void LogDebug(object data) => Write("Debug", data);

        private void Write(string level, object data)
        {
            string line = "[" + level.PadRight(7) + ":" + SourceName + "] " + data;
            // Prints straight to the console; BepInEx instead raises log events for registered
            // listeners.
            Console.WriteLine(line);
            LineLogged?.Invoke(line);
        }
    }
}
