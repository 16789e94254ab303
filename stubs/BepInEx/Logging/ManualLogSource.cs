// Stands in for the mod loader's log source: a plug-in's named log, written to the console.
using System;

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;

        public ManualLogSource(string sourceName)
        {
            _name = sourceName;
        }

        public void LogInfo(object data) => Write("Info", data);

        public void LogWarning(object data) => Write("Warning", data);

        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// One line per message: "[Level:Source] text".
        /// </summary>
        private void Write(string level, object data)
        {
            Console.WriteLine("[" + level + ":" + _name + "] " + data);
        }
    }
}
