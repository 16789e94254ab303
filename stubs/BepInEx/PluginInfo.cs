// Stands in for the mod loader's record of a loaded plug-in: its attribute data, the file it was
// loaded from and the instance created.
namespace BepInEx
{
    public class PluginInfo
    {
        /// <summary>
        /// Id, name and version, as the plug-in's BepInPlugin attribute gives them.
        /// </summary>
        public BepInPlugin Metadata { get; set; }

        /// <summary>
        /// The plug-in's dll.
        /// </summary>
        public string Location { get; set; }

        /// <summary>
        /// The plug-in object; set when it is created.
        /// </summary>
        public BaseUnityPlugin Instance { get; set; }
    }
}
