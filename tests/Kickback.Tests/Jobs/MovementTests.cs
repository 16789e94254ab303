using System;
using System.IO;
using System.Linq;
using FistVR;
using Kickback.Example;
using UnityEngine;
using Xunit;
using static Kickback.Tests.Jobs.MovementScene;
using Size = FistVR.FVRPhysicalObject.FVRPhysicalObjectSize;

namespace Kickback.Tests.Jobs
{
    /// <summary>What the hands and the quickbelt hold is weighed; the Weight label shows it.</summary>
    [Collection("Plugin")]
    public class MovementCarryTests
    {
        private readonly PluginFixture _p;

        public MovementCarryTests(PluginFixture p) { _p = p; }

        [Fact]
        public void GunInHandAndLargeItemOnBeltShowInWeightLabel()
        {
            Host.Frames(25);    // a weighing with empty hands, so the next one is logged
            Handgun gun = Host.Pistol(Host.RightHand);
            FVRPhysicalObject can = Item("AmmoCan", Size.Large), rock = Item("Rock", Size.Massive);
            FVRQuickBeltSlot slot = new GameObject("QuickBeltSlot").AddComponent<FVRQuickBeltSlot>();
            FVRQuickBeltSlot other = new GameObject("TableSlot").AddComponent<FVRQuickBeltSlot>();
            FVRAlternateGrip grip = new GameObject("Foregrip").AddComponent<FVRAlternateGrip>();
            slot.CurObject = can;
            other.IsPlayer = false;
            other.CurObject = rock;
            grip.PrimaryObject = gun;
            Host.Body.QuickbeltSlots.Add(slot);
            Host.Body.QuickbeltSlots.Add(other);
            try
            {
                Host.Frames(30);
                // The 1 kg pistol in full, the 3 kg can at 35%; the rock is not on the player.
                Assert.Equal("Weight: 100% (carrying 2 kg, speed 100%)", PluginFixture.Button("Movement", "Weight").Text);
                Assert.Contains("Pistol_9x19 1.0 kg (hand, Medium); AmmoCan 1.1 kg (belt, Large)", _p.Log);

                // The other hand on the gun's foregrip does not count the gun twice.
                grip.BeginInteraction(Host.LeftHand);
                Host.Frames(30);
                Assert.Equal("Weight: 100% (carrying 2 kg, speed 100%)", PluginFixture.Button("Movement", "Weight").Text);
            }
            finally
            {
                Host.Body.QuickbeltSlots.Remove(slot);
                Host.Body.QuickbeltSlots.Remove(other);
                grip.ForceBreakInteraction();
                gun.ForceBreakInteraction();
                foreach (Component c in new Component[] { gun, can, rock, slot, other, grip })
                    UnityEngine.Object.Destroy(c.gameObject);
                Host.Frames(30);
            }
            Assert.Equal("Weight: 100% (carrying 0 kg, speed 100%)", PluginFixture.Button("Movement", "Weight").Text);
            StillRunning(_p);
        }
    }

    /// <summary>Smooth locomotion eases in and out, and a heavy carry lowers the top speed.</summary>
    [Collection("Plugin")]
    public class MovementStrideTests
    {
        private readonly PluginFixture _p;

        public MovementStrideTests(PluginFixture p) { _p = p; }

        [Fact]
        public void InertiaEasesSpeedInAndOutLoadLowersItAndBothOffLeaveTheGamesSpeed()
        {
            Vector3 start = Host.Body.transform.position;
            FVRPhysicalObject crate = Item("Crate", Size.CantCarryBig);
            try
            {
                // The game walks at 2 m/s at full stick; inertia takes several frames to get there.
                Stick(1f, 0);
                float first = Speed();
                Stick(1f, 8);
                float partway = Speed();
                Stick(1f, 60);
                Assert.InRange(first, 0f, 0.1f);
                Assert.InRange(partway, 0.2f, 1.5f);
                Assert.Equal(2f, Speed(), 2);

                Stick(0f, 0);
                float letGo = Speed();
                Stick(0f, 8);
                Assert.InRange(letGo, 1.9f, 2f);
                Assert.InRange(Speed(), 0.5f, 1.8f);
                Stick(0f, 60);
                Assert.Equal(0f, Speed(), 3);

                // 20 kg in hand: the label's speed share is the share of the top speed.
                crate.BeginInteraction(Host.LeftHand);
                Host.Frames(30);
                Assert.Equal("Weight: 100% (carrying 20 kg, speed 85%)", PluginFixture.Button("Movement", "Weight").Text);
                Stick(1f, 90);
                Assert.Equal(2f * 0.85f, Speed(), 2);
                StopAt(start);

                // Both off: the game's own speed from the first frame, load or not.
                Set("Inertia: OFF");
                Set("Weight: OFF");
                Stick(1f, 0);
                Assert.Equal(2f, Speed(), 3);
            }
            finally
            {
                Set("Inertia: 100%");
                Set("Weight: 100%");
                crate.ForceBreakInteraction();
                UnityEngine.Object.Destroy(crate.gameObject);
                StopAt(start);
            }
            StillRunning(_p);
        }
    }

    /// <summary>The crouch control lowers the head; the game's head-height readers follow.</summary>
    [Collection("Plugin")]
    public class MovementCrouchTests
    {
        private readonly PluginFixture _p;

        public MovementCrouchTests(PluginFixture p) { _p = p; }

        /// <summary>Presses the right stick for a few frames and lets go.</summary>
        private static void Press(int frames)
        {
            Host.RightHand.Input.TouchpadPressed = true;
            Host.Frames(frames);
            Host.RightHand.Input.TouchpadPressed = false;
        }

        [Fact]
        public void ToggleAndHoldLowerTheHeadByTheDepthAndTheReadersSeeIt()
        {
            Assert.Contains("[Move] head-height readers patched: 5 of 5.", _p.Log);
            Transform head = Host.Body.Head, torso = Host.Body.Torso;
            try
            {
                // Toggle (the default): a click goes down over a few frames, another comes back up.
                Press(2);
                Host.Frames(6);
                float partway = head.position.y;
                Host.Frames(60);
                Assert.InRange(partway, 1.12f, 1.62f);
                // A third of the 1.65 m standing height; the torso, placed by a patched reader,
                // sits under the lowered eyes.
                Assert.Equal(1.10f, head.position.y, 3);
                Assert.Equal(1.10f - 0.35f, torso.position.y, 3);
                Press(2);
                Host.Frames(60);
                Assert.Equal(1.65f, head.position.y, 3);
                Assert.Equal(1.30f, torso.position.y, 3);

                // Hold: down while held, up on letting go.
                Assert.Equal("Crouch: hold the right stick down", Click("Crouch"));
                Host.RightHand.Input.TouchpadPressed = true;
                Host.Frames(60);
                Assert.Equal(1.10f, head.position.y, 3);
                Host.RightHand.Input.TouchpadPressed = false;
                Host.Frames(60);
                Assert.Equal(1.65f, head.position.y, 3);
            }
            finally
            {
                Host.RightHand.Input.TouchpadPressed = false;
                Host.Frames(60);
                RigBackToVanilla();
            }
            Assert.Same(Host.Body.transform, head.parent);
            StillRunning(_p);
        }
    }

    /// <summary>Seated mode measures the seated eyes and raises the view to standing height.</summary>
    [Collection("Plugin")]
    public class MovementSeatedTests
    {
        private readonly PluginFixture _p;

        public MovementSeatedTests(PluginFixture p) { _p = p; }

        [Fact]
        public void SeatedMeasuresRaisesToStandingEyesUnderNoCeilingAndRefusesAStandingReading()
        {
            Transform head = Host.Body.Head;
            Transform neck = Host.Child(head, "Neck", new Vector3(0f, -0.1f, 0f));
            Host.Body.NeckJointTransform = neck;
            BoxCollider ceiling = new GameObject("Ceiling").AddComponent<BoxCollider>();
            ceiling.center = new Vector3(0f, 1.6f, 0f);
            ceiling.size = new Vector3(4f, 0.1f, 4f);
            try
            {
                // Sitting with the eyes at 1.20 m: turning seated on with no measurement measures.
                head.localPosition = new Vector3(0f, 1.2f, 0f);
                Assert.Equal("Seated: ON (measuring...)", Click("Seated: OFF"));
                Assert.Contains("Seated = true", _p.ConfigText);
                Host.Frames(260);
                Assert.Equal("Measure seated height (now 120 cm)", PluginFixture.Button("Movement", "Measure").Text);
                // The ceiling 1.55 m up stops the rise short of the standing eyes.
                Assert.Equal("Seated: ON (+45 cm, ceiling in the way)", PluginFixture.Button("Movement", "Seated").Text);
                Assert.InRange(head.position.y, 1.3f, 1.5f);

                UnityEngine.Object.Destroy(ceiling.gameObject);
                Host.Frames(60);
                Assert.Equal("Seated: ON (+45 cm)", PluginFixture.Button("Movement", "Seated").Text);
                Assert.Equal(1.65f, head.position.y, 3);

                // Measured standing up, the reading is refused and the last one kept.
                head.localPosition = new Vector3(0f, 1.65f, 0f);
                Click("Measure");
                Host.Frames(240);
                Assert.Equal("Measure seated height (you seem to be standing)", PluginFixture.Button("Movement", "Measure").Text);
                Assert.Equal("Seated: ON (+45 cm)", PluginFixture.Button("Movement", "Seated").Text);
            }
            finally
            {
                if (ceiling != null) UnityEngine.Object.Destroy(ceiling.gameObject);
                head.localPosition = new Vector3(0f, 1.65f, 0f);
                Set("Seated: OFF");
                Host.Plugin.Config.Bind("Movement", "SeatedEyeHeight", 0f, "").Value = 0f;
                Host.Frames(60);
                RigBackToVanilla();
                Host.Body.NeckJointTransform = null;
                UnityEngine.Object.Destroy(neck.gameObject);
            }
            Assert.Equal(1.65f, head.position.y, 3);
            StillRunning(_p);
        }
    }

    /// <summary>Footsteps by surface, the landing, and what sosigs hear.</summary>
    [Collection("Plugin")]
    public class MovementFootstepsTests
    {
        private readonly PluginFixture _p;

        public MovementFootstepsTests(PluginFixture p) { _p = p; }

        [Fact]
        public void WalkingPlaysAlternatingSurfaceStepsLandingPlaysTheLandSetAndSosigsHearThem()
        {
            Assert.Contains("[Move] footsteps: 8 sounds in 8 sets", _p.Log);
            Vector3 start = Host.Body.transform.position;
            GameObject sound = new GameObject("SoundManager");
            SM sm = sound.AddComponent<SM>();
            FVRSceneSettings scene = sound.AddComponent<FVRSceneSettings>();
            Physics.Raycast(Host.Body.Head.position, Vector3.down, out RaycastHit floor);
            PMat wood = floor.collider.gameObject.AddComponent<PMat>();
            wood.MatDef = new MatDef { SoundType = MatSoundType.Wood };
            try
            {
                Stick(1f, 200);
                SM.PlayedSound[] steps = sm.Played.ToArray();
                Assert.InRange(steps.Length, 3, 6);
                Assert.All(steps, s => Assert.Equal("wood_1", s.Clip.name));
                // Left and right of the line walked (x = 0), forward each time.
                for (int i = 1; i < steps.Length; i++)
                {
                    Assert.Equal(-steps[i - 1].Position.x, steps[i].Position.x, 3);
                    Assert.True(steps[i].Position.z > steps[i - 1].Position.z + 0.5f);
                }
                Assert.Equal(steps.Length, scene.PerceivedSounds.Count);
                Assert.All(scene.PerceivedSounds, s => Assert.InRange(s.Range, 6f, 14f));

                // A fall from 2 m lands with the land set and the surface's, heard farther.
                StopAt(start);
                sm.Played.Clear();
                scene.PerceivedSounds.Clear();
                Host.Body.transform.position = start + Vector3.up * 2f;
                Host.Frames(90);
                Assert.Equal(new[] { "land_1", "wood_1" }, sm.Played.Select(s => s.Clip.name));
                Assert.InRange(scene.PerceivedSounds.Single().Range, 14f, 20f);

                // Sosigs deaf to footsteps: the steps still play, and nothing is perceived.
                Assert.Equal("Sosigs hear footsteps: OFF", Click("Sosigs hear"));
                sm.Played.Clear();
                scene.PerceivedSounds.Clear();
                Stick(1f, 120);
                Assert.NotEmpty(sm.Played);
                Assert.Empty(scene.PerceivedSounds);
            }
            finally
            {
                Set("Sosigs hear footsteps: ON");
                StopAt(start);
                UnityEngine.Object.Destroy(wood);
                UnityEngine.Object.Destroy(sound);
            }
            StillRunning(_p);
        }
    }

    /// <summary>With the dev tools on, the Move log button writes move_*.csv while it is on.</summary>
    [Collection("Plugin")]
    public class MovementLogTests
    {
        private readonly PluginFixture _p;

        public MovementLogTests(PluginFixture p) { _p = p; }

        [Fact]
        public void MoveLogButtonWritesRowsWhileOn()
        {
            try
            {
                Assert.Equal("Move log: ON", Click("Move log: OFF"));
                Host.Frames(40);
            }
            finally
            {
                Set("Move log: OFF");
            }
            string file = new DirectoryInfo(Path.Combine(_p.Folder, "H3VRPlus")).GetFiles("move_*.csv")
                .OrderBy(f => f.LastWriteTimeUtc).Last().FullName;
            string[] lines = File.ReadAllLines(file);
            Host.Frames(40);
            Assert.Equal(lines.Length, File.ReadAllLines(file).Length);
            // A row every 0.1 s of the 0.45 s on, each under the header's columns.
            Assert.InRange(lines.Length - 1, 4, 6);
            string[] header = lines[0].Split(',');
            string[] row = lines[1].Split(',');
            Assert.Equal(header.Length, row.Length);
            Assert.Equal("TwinStick", row[Array.IndexOf(header, "mode")]);
            Assert.Equal("1.65", row[Array.IndexOf(header, "head_above_floor")]);
            StillRunning(_p);
        }
    }

    /// <summary>Every button of the movement section steps its value, relabels, and is saved.</summary>
    [Collection("Plugin")]
    public class MovementSettingsTests
    {
        private readonly PluginFixture _p;

        public MovementSettingsTests(PluginFixture p) { _p = p; }

        /// <summary>Presses the button round, checking each label, and the value saved after the first press.</summary>
        private void Steps(string label, string saved, params string[] labels)
        {
            Sodalite.Api.WristMenuButton b = PluginFixture.Button("Movement", label);
            try
            {
                for (int i = 0; i < labels.Length; i++)
                {
                    b.Click();
                    Host.Frames(1);
                    Assert.StartsWith(labels[i], b.Text);
                    if (i == 0) Assert.Contains(saved, _p.ConfigText);
                }
            }
            finally
            {
                Set(labels[labels.Length - 1]);
            }
        }

        [Fact]
        public void EachButtonStepsItsValueAndIsSaved()
        {
            Steps("Inertia", "Inertia = 1.5", "Inertia: 150%", "Inertia: 200%", "Inertia: OFF (vanilla)", "Inertia: 50%", "Inertia: 100%");
            Steps("Weight", "Weight = 1.5", "Weight: 150% (carrying", "Weight: 200%", "Weight: OFF", "Weight: 50%", "Weight: 100%");
            Steps("Footsteps", "Footsteps = 1.5", "Footsteps: 150%", "Footsteps: OFF", "Footsteps: 50%", "Footsteps: 100%");
            Steps("Sosigs hear", "SosigsHearFootsteps = false", "Sosigs hear footsteps: OFF", "Sosigs hear footsteps: ON");
            Steps("Crouch", "Crouch = 1", "Crouch: hold the right stick down", "Crouch: OFF", "Crouch: click the right stick (toggle)");
            Steps("Standing eye height", "StandingEyeHeight = 1.7", "Standing eye height: 170 cm", "Standing eye height: 175 cm",
                "Standing eye height: 180 cm", "Standing eye height: 185 cm", "Standing eye height: 190 cm", "Standing eye height: 195 cm",
                "Standing eye height: 140 cm", "Standing eye height: 145 cm", "Standing eye height: 150 cm", "Standing eye height: 155 cm",
                "Standing eye height: 160 cm", "Standing eye height: 165 cm");
            StillRunning(_p);
        }
    }
}
