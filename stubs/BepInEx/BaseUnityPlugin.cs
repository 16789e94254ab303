// Stands in for the mod loader's plug-in base class: a MonoBehaviour that, when created, finds
// its entry in the chainloader's list and gets a log named after it and its settings file.
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        /// <summary>
        /// Reads the class's BepInPlugin attribute: the log takes its name, and the settings file
        /// is &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg. Info is the entry the host registered under the GUID,
        /// whose Instance becomes this plug-in.
        /// </summary>
        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            if (Chainloader.PluginInfos.TryGetValue(meta.GUID, out var info))
            {
                Info = info;
                info.Instance = this;
            }
            Logger = new ManualLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"));
        }

        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }
    }
}
