using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Kickback.Example;
using Sodalite.Api;
using UnityEngine;
using Xunit;

namespace Kickback.Tests.Jobs
{
    /// <summary>
    /// Starts the plug-in once for every job test, as the example does, on a loader folder that
    /// holds what a user had from before the rename: a settings file under the old id with the
    /// dev tools on, and the old data folder. The plug-in's log is kept for the tests.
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

        /// <summary>The wrist-menu button of the section ending in the given name whose label starts so, or null.</summary>
        public static WristMenuButton Button(string section, string label) =>
            WristMenuAPI.Sections.First(s => s.Name.EndsWith(section)).Buttons.FirstOrDefault(b => b.Text.StartsWith(label));

        /// <summary>
        /// Clicks a button of the section round, a frame after each click (some labels follow on
        /// it), until its label starts with the given text (its part up to the colon picks the button).
        /// </summary>
        public static void Set(string section, string label)
        {
            WristMenuButton b = Button(section, label.Substring(0, label.IndexOf(':') + 1));
            for (int i = 0; i < 20 && !b.Text.StartsWith(label); i++)
            {
                b.Click();
                Host.Frames(1);
            }
            Assert.StartsWith(label, b.Text);
        }

        /// <summary>The one object of a plug-in class (full name), kept in the class's private static _instance.</summary>
        public static Component Instance(string type) =>
            (Component)typeof(Plugin).Assembly.GetType(type).GetField("_instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    [CollectionDefinition("Plugin")]
    public class PluginCollection : ICollectionFixture<PluginFixture>
    {
    }
}
