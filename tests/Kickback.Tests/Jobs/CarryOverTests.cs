/*
 * After the shared plug-in start, checks that the old settings file was renamed with a .migrated
 * suffix and its DevTools value reached the new config text. It also checks that the log reported
 * the carry-over, and that the old Kickback data folder is gone with its old.csv, content intact,
 * in the new data folder.
 */
using System.IO;
using Xunit;

namespace Kickback.Tests.Jobs
{
    /// <summary>The old settings file and the old data folder are taken over at start.</summary>
    [Collection("Plugin")]
    public class CarryOverTests
    {
        private readonly PluginFixture _p;

        public CarryOverTests(PluginFixture p) { _p = p; }

        [Fact]
        public void OldSettingsAndDataFolderAreTakenOverAtStart()
        {
            string old = Path.Combine(_p.Folder, "config", "bravivel.kickback.cfg");
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(old + ".migrated"));
            Assert.Matches(@"DevTools = [Tt]rue", _p.ConfigText);
            Assert.Contains("Settings carried over", _p.Log);
            Assert.False(Directory.Exists(Path.Combine(_p.Folder, "Kickback")));
            Assert.Equal("old", File.ReadAllText(Path.Combine(_p.Folder, "H3VRPlus", "old.csv")));
        }
    }
}
