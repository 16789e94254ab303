// Stands in for the mod loader's folder paths: its root folder (BepInEx, beside the game) and
// the config folder under it. The host sets the root.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>
        /// The loader's root folder; until the host sets one, BepInEx under the working folder,
        /// as when the game runs from its own folder.
        /// </summary>
        public static string BepInExRootPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");

        /// <summary>
        /// Where the settings files live: the root's config folder.
        /// </summary>
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");

        /// <summary>
        /// Points the loader at a root folder; the config folder follows it. Plug-ins created
        /// afterwards read and write their settings there.
        /// </summary>
        public static void SetRoot(string root)
        {
            BepInExRootPath = root;
        }
    }
}
