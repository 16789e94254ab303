using System;
using System.IO;
using System.Linq;
using Kickback.Example;
using Sodalite.Api;
using Xunit;

namespace Kickback.Tests.Jobs
{
    /// <summary>
    /// Starts the plug-in once for every job test, as the example does, on a loader folder that
    /// holds what a user had from before the rename: a settings file under the old id with the
    /// dev tools on, and the old data folder (R11). The plug-in's log is kept for the tests.
    /// </summary>
    public sealed class PluginFixture
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "kickback-tests-" + Guid.NewGuid().ToString("N"));
        private readonly StringWriter _log = new StringWriter();

        public PluginFixture()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "config"));
            File.WriteAllText(Path.Combine(Folder, "config", "bravivel.kickback.cfg"), "[Developer]\nDevTools = true\n");
            Directory.CreateDirectory(Path.Combine(Folder, "Kickback"));
            File.WriteAllText(Path.Combine(Folder, "Kickback", "old.csv"), "old");
            Console.SetOut(_log);
            Host.Start(Folder);
            Host.BuildScene();
        }

        public string Log => _log.ToString();

        public string ConfigText => File.ReadAllText(Path.Combine(Folder, "config", "bravivel.h3vrplus.cfg"));

        /// <summary>The wrist-menu button of the section ending in the given name whose label starts so.</summary>
        public static WristMenuButton Button(string section, string label) =>
            WristMenuAPI.Sections.First(s => s.Name.EndsWith(section)).Buttons.First(b => b.Text.StartsWith(label));
    }

    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
