// Stands in for the mod loader's chainloader, which loads the plug-ins: here only its list of
// them, which the host fills.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>
        /// Every plug-in by id. The host adds a plug-in's entry before creating the plug-in, which
        /// then finds itself here.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
