/*
 * Drives the plug-in's Recoil buttons through PluginFixture and Host, then checks what they
 * produce: the readout panel, the values saved to the config file, the trace files and the ammo
 * dump CSV files. ToolsScene.Rows is shared by the trace and ammo tests to read CSV data rows. All
 * classes share one started plug-in through the "Plugin" collection, so each test puts its
 * settings back with RecoilScene.Set and Clear in a finally block. The automatic-dump case instead
 * uses FreshStart, because its timing counts from a session's first shot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FistVR;
using Kickback.Example;
using UnityEngine;
using Xunit;

namespace Kickback.Tests.Jobs
{
    /// <summary>What the tools tests share: the data folder's files.</summary>
    internal static class ToolsScene
    {
        /// <summary>The data rows (past the header) of the files matching the pattern, read while the plug-in still writes them.</summary>
        public static string[] Rows(string dir, string pattern) =>
            !Directory.Exists(dir) ? new string[0] : Directory.GetFiles(dir, pattern).SelectMany(f =>
            {
                // FileShare.ReadWrite lets the open succeed while the plug-in still holds the file
                // for writing. RemoveEmptyEntries drops the empty piece after the final newline,
                // and Skip(1) drops each file's header.
                using (var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return r.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Skip(1).ToArray();
            }).ToArray();
    }

    /// <summary>The readout panel and trail above the off hand show the last shot.</summary>
    [Collection("Plugin")]
    public class ToolsReadoutTests
    {
        [Fact]
        public void ReadoutOnShowsTheLastShotAndItsTrailAboveTheOffHand()
        {
            // The panel is the plug-in's own object "Kickback Readout"; the engine stand-in has no
            // lookup by name, so it is reached through the class that made it.
            GameObject panel = PluginFixture.Instance("Kickback.Readout").gameObject;
            Handgun gun = Host.Pistol(Host.RightHand);
            try
            {
                // Buttons are found by their current label, so clicking "Readout: OFF" turns the
                // readout on.
                PluginFixture.Button("Recoil", "Readout: OFF").Click();
                Host.Fire(gun);
                // Twenty frames give the shot time to fill the panel text and the trail before
                // they are checked.
                Host.Frames(20);

                Assert.Equal("Kickback Readout", panel.name);
                Assert.True(panel.activeSelf);
                string text = panel.GetComponentInChildren<TextMesh>().text;
                Assert.StartsWith("Pistol_9x19  a9_19_Parabellum/FMJ", text);
                Assert.Matches(@"\d N·s", text);
                // The first digit must be 1 to 9, so a flip under 1.0° fails; one decimal place is
                // required.
                Assert.Matches(@"peak flip [1-9]\d*\.\d°", text);
                LineRenderer trail = panel.GetComponentsInChildren<LineRenderer>().Single(l => l.name == "Path");
                // At least one trail point must rise above 0.02, so a flat trail fails.
                Assert.True(Enumerable.Range(0, trail.positionCount).Max(i => trail.GetPosition(i).y) > 0.02f);
                Assert.True(panel.transform.position.y > Host.LeftHand.transform.position.y);

                // Without an off hand the panel has nowhere to sit, and after one frame it must be
                // hidden.
                Host.RightHand.OtherHand = null;
                Host.Frames(1);
                Assert.False(panel.activeSelf);
            }
            finally
            {
                // The hand is restored before the setting is switched off, so later tests see both
                // hands paired again.
                Host.RightHand.OtherHand = Host.LeftHand;
                RecoilScene.Set("Readout: OFF");
                RecoilScene.Clear(gun);
            }
            // Outside the finally block this proves that turning the readout off hides the panel
            // even with the hand restored.
            Assert.False(panel.activeSelf);
        }
    }

    /// <summary>Every button of the Recoil section steps, relabels and saves; the reset.</summary>
    [Collection("Plugin")]
    public class ToolsSettingsTests
    {
        private readonly PluginFixture _p;

        public ToolsSettingsTests(PluginFixture p) { _p = p; }

        /// <summary>Label, config key, then the labels' values click after click from the default, round to it.</summary>
        private static readonly string[][] Cycles =
        {
            new[] { "Kickback", "Enabled", "ON", "OFF (vanilla)" },
            new[] { "Bolt/slide", "Mechanism", "ON", "OFF" },
            new[] { "Posture", "Posture", "ON", "OFF" },
            new[] { "Kick", "Kick", "100%", "125%", "150%", "200%", "25%", "50%", "75%" },
            new[] { "Wrist", "Wrist", "100%", "125%", "150%", "200%", "25%", "50%", "75%" },
            new[] { "Grip", "Grip", "100%", "125%", "150%", "200%", "25%", "50%", "75%" },
            new[] { "Wobble", "Wobble", "100%", "150%", "200%", "300%", "400%", "500%", "0%", "50%" },
            new[] { "Bounce", "Bounce", "100%", "150%", "200%", "OFF", "50%" },
            new[] { "Shake", "Shake", "100%", "150%", "200%", "0%", "50%" },
            new[] { "Heft", "Heft", "100%", "150%", "200%", "OFF", "50%" },
            new[] { "Haptics", "Haptics", "100%", "150%", "200%", "0%", "50%" },
            new[] { "Head kick", "HeadKick", "OFF", "50%", "100%", "150%", "200%" },
            new[] { "Readout", "Readout", "OFF", "ON" },
            new[] { "Walk", "Walk", "100%", "150%", "200%", "0%", "50%" },
        };

        [Fact]
        public void EachButtonStepsItsValueRelabelsAndSavesItAndResetPutsTheMultipliersBack()
        {
            try
            {
                // Each row clicks through every value once, starting and ending at its default, so
                // the setting is left where it began.
                foreach (string[] c in Cycles)
                    for (int i = 1; i <= c.Length - 2; i++)
                    {
                        // For Kick, c.Length - 2 is 7. At i = 1 it clicks "100%" and expects c[3]
                        // "125%". At i = 7 it clicks c[8] "75%" and expects c[2 + 0], "100%"
                        // again. For Readout the two values give OFF→ON, then ON→OFF.
                        string to = c[2 + i % (c.Length - 2)];
                        PluginFixture.Button("Recoil", c[0] + ": " + c[1 + i]).Click();
                        // The button must now carry the next label, which proves the click
                        // relabelled it.
                        Assert.NotNull(PluginFixture.Button("Recoil", c[0] + ": " + to));
                        AssertSaved(c[1], to);
                    }

                // These three clicks leave Kick at 125%, Wobble at 150% and Head kick at 50%, away
                // from their defaults, so the reset has something to undo.
                PluginFixture.Button("Recoil", "Kick: 100%").Click();
                PluginFixture.Button("Recoil", "Wobble: 100%").Click();
                PluginFixture.Button("Recoil", "Head kick: OFF").Click();
                PluginFixture.Button("Recoil", "Reset tuning to 100%").Click();
                Assert.NotNull(PluginFixture.Button("Recoil", "Kick: 100%"));
                Assert.NotNull(PluginFixture.Button("Recoil", "Wobble: 100%"));
                // After the reset, Head kick reads 50% rather than its OFF default, while the
                // percentage multipliers go back to 100%.
                Assert.NotNull(PluginFixture.Button("Recoil", "Head kick: 50%"));
                AssertSaved("Kick", "100%");
                AssertSaved("HeadKick", "50%");
            }
            finally
            {
                // Set puts every button back on its default label, even after a failed assertion,
                // so the shared plug-in returns to its starting values.
                foreach (string[] c in Cycles) RecoilScene.Set(c[0] + ": " + c[2]);
            }
        }

        /// <summary>The [Kickback] section of the config file holds the value the label shows.</summary>
        private void AssertSaved(string key, string label)
        {
            // The section runs from "[Kickback]" up to the next '[', which excludes any later
            // sections.
            string section = Regex.Match(_p.ConfigText, @"\[Kickback\][^\[]*").Value;
            // With (?m), ^ matches at each line start, and the group takes the first run of
            // non-space characters after "key = ".
            string saved = Regex.Match(section, "(?m)^" + key + @" = (\S+)").Groups[1].Value;
            // Boolean keys expect true for labels that start with ON, so "OFF (vanilla)" expects
            // false. Other keys expect a fraction: "125%" expects 1.25 and "OFF" expects 0,
            // compared to four decimal places.
            if (saved == "true" || saved == "false") Assert.Equal(label.StartsWith("ON") ? "true" : "false", saved);
            else Assert.Equal(label.EndsWith("%") ? float.Parse(label.TrimEnd('%')) / 100f : 0f, float.Parse(saved, CultureInfo.InvariantCulture), 4);
        }
    }

    /// <summary>With the dev tools on, shots are traced under the data folder; the button stops it.</summary>
    [Collection("Plugin")]
    public class ToolsTraceTests
    {
        private readonly string _traces;

        public ToolsTraceTests(PluginFixture p) { _traces = Path.Combine(p.Folder, "H3VRPlus", "traces"); }

        [Fact]
        public void AShotWritesTheSessionShotsAndFramesAndTraceLoggingOffStopsThem()
        {
            Handgun gun = Host.Pistol(Host.RightHand);
            // The instance ID is written in invariant culture so that it matches the ID column of
            // the CSV files.
            string id = gun.GetInstanceID().ToString(CultureInfo.InvariantCulture);
            try
            {
                // Traced for 10 frames, then turned off inside the gun's 1.5 s trace window.
                Host.Fire(gun);
                Host.Frames(10);
                // The label shows the current state, so clicking "Trace logging: ON" turns tracing
                // off, ten frames into the shot.
                PluginFixture.Button("Recoil", "Trace logging: ON").Click();
                Assert.NotNull(PluginFixture.Button("Recoil", "Trace logging: OFF"));
                // After 190 more frames the first trace window has passed. The gun is chambered
                // again so the second shot fires untraced.
                Host.Frames(190);
                Host.Chamber(gun);
                Host.Fire(gun);
                Host.Frames(20);

                Assert.Contains("Recoil-related mods loaded: none", File.ReadAllText(Directory.GetFiles(_traces, "*_session.txt").Single()));
                // Column 2 of the shots file holds the gun ID. Single fails if the second shot was
                // also logged.
                string shot = ToolsScene.Rows(_traces, "*_shots.csv").Single(r => r.Split(',')[2] == id);
                Assert.Contains(",Pistol_9x19,,Handgun,R,", shot);
                Assert.Contains(",kickback,", shot);
                // Column 3 of the frames file holds the gun ID. The range 9 to 11 allows one frame
                // either side of the ten traced.
                Assert.InRange(ToolsScene.Rows(_traces, "*_frames.csv").Count(r => r.Split(',')[3] == id), 9, 11);
            }
            finally
            {
                // Tracing is switched back on for later tests.
                RecoilScene.Set("Trace logging: ON");
                RecoilScene.Clear(gun);
            }
        }
    }

    /// <summary>The ammo dump writes the game's ammo tables, on the button or 20 s after the first shot.</summary>
    [Collection("Plugin")]
    public class ToolsAmmoTests
    {
        private readonly string _data;

        public ToolsAmmoTests(PluginFixture p) { _data = Path.Combine(p.Folder, "H3VRPlus"); }

        [Fact]
        public void DumpAmmoDataWritesOneRowPerRoundClassOfTheTables()
        {
            // The bullet carries the mass and muzzle velocity that the dump reads through the
            // round's BallisticProjectilePrefab.
            GameObject bullet = Prefab("Bullet");
            BallisticProjectile bp = bullet.AddComponent<BallisticProjectile>();
            bp.Mass = 0.0075f;
            bp.MuzzleVelocityBase = 350f;
            GameObject round = Prefab("Round");
            round.AddComponent<FVRFireArmRound>().BallisticProjectilePrefab = bullet;
            // This object has no FVRFireArmRound, so its table entry must yield a "no
            // FVRFireArmRound" row.
            GameObject empty = Prefab("NotARound");
            // The JHP entry has no ObjectID, which yields the "no ObjectID" row. The FMJ entry is
            // the only full row.
            AM.STypeDic[FireArmRoundType.a9_19_Parabellum] = new Dictionary<FireArmRoundClass, FVRFireArmRoundDisplayData.DisplayDataClass>
            {
                [FireArmRoundClass.FMJ] = new FVRFireArmRoundDisplayData.DisplayDataClass { Name = "9mm FMJ", ObjectID = new FVRObject { ItemID = "Cartridge9mmFMJ", Prefab = round } },
                [FireArmRoundClass.JHP] = new FVRFireArmRoundDisplayData.DisplayDataClass { Name = "9mm JHP" },
            };
            AM.STypeDic[FireArmRoundType.a45_ACP] = new Dictionary<FireArmRoundClass, FVRFireArmRoundDisplayData.DisplayDataClass>
            {
                [FireArmRoundClass.FMJ] = new FVRFireArmRoundDisplayData.DisplayDataClass { Name = ".45 FMJ", ObjectID = new FVRObject { ItemID = "Cartridge45FMJ", Prefab = empty } },
            };
            // The files already present are noted so that Except finds the one file this click
            // writes.
            string[] before = Directory.GetFiles(_data, "ammo_*.csv");
            string file = null;
            try
            {
                PluginFixture.Button("Recoil", "Dump ammo data").Click();
                Host.Frames(5);
                file = Directory.GetFiles(_data, "ammo_*.csv").Except(before).Single();
                string[] rows = ToolsScene.Rows(_data, Path.GetFileName(file));
                // There are three rows, one per round class across both tables, including the two
                // that have no data.
                Assert.Equal(3, rows.Length);
                // 459.4 is 0.5 × 0.0075 × 350², which is 459.375, rounded to one decimal place.
                Assert.StartsWith("a9_19_Parabellum,FMJ,9mm FMJ,Cartridge9mmFMJ,0,0.0075,350,0,1,0,459.4,", rows.Single(r => r.Contains(",FMJ,9mm")));
                Assert.EndsWith("no ObjectID", rows.Single(r => r.Contains(",JHP,")));
                Assert.EndsWith("no FVRFireArmRound", rows.Single(r => r.StartsWith("a45_ACP,FMJ,")));
                // The button relabels itself with the number of rows written.
                Assert.NotNull(PluginFixture.Button("Recoil", "Ammo dumped (3)"));
            }
            finally
            {
                // The tables and objects are removed again so later tests do not see these round
                // types.
                AM.STypeDic.Remove(FireArmRoundType.a9_19_Parabellum);
                AM.STypeDic.Remove(FireArmRoundType.a45_ACP);
                UnityEngine.Object.Destroy(bullet);
                UnityEngine.Object.Destroy(round);
                UnityEngine.Object.Destroy(empty);
                // file stays null if the dump was never found, so nothing is deleted then.
                if (file != null) File.Delete(file);
            }
        }

        [Fact]
        public void TheFirstShotStartsADumpTwentySecondsLaterUnlessOneExists()
        {
            // The dump starts once a session, counted from its first shot, which in the shared
            // start may be long past: each case runs on a start of its own.
            foreach (bool had in new[] { false, true })
                using (var run = new FreshStart())
                {
                    string data = Path.Combine(run.Folder, "H3VRPlus");
                    if (had)
                    {
                        // An existing ammo file, even an empty one, counts as a past dump and must
                        // stop the automatic one.
                        Directory.CreateDirectory(data);
                        File.WriteAllText(Path.Combine(data, "ammo_old.csv"), "");
                    }
                    run.StartAndShoot();
                    // 19 × 90 frames is 19 s at 90 frames a second, short of the 20 s delay, so
                    // the only file here is the old one, if it exists.
                    run.Call("Frames", 19 * 90);
                    Assert.Equal(had ? 1 : 0, Directory.GetFiles(data, "ammo_*.csv").Length);
                    // One more second passes the 20 s mark.
                    run.Call("Frames", 90);
                    // Either the new dump or the old file alone must be present, never both.
                    Assert.Single(Directory.GetFiles(data, "ammo_*.csv"));
                    // The log line appears only in the case that had no earlier dump.
                    Assert.Equal(!had, run.Log.ToString().Contains("No ammo dump yet; starting one automatically."));
                }
        }

        /// <summary>An inactive object, as a prefab is.</summary>
        private static GameObject Prefab(string name)
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            return go;
        }
    }
}
