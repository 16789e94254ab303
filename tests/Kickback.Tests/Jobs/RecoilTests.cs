/*
 * Play-mode tests of the recoil features, run through the plug-in fixture. Each test spawns a
 * pistol in the right hand, changes settings with Set and shoots with Kick or Host.Fire. It then
 * reads the game's recoil accumulators, the pose holder, vibration pulses or screen shakes. All
 * classes are in the Plugin collection, so xUnit runs them one at a time against the same scene.
 * Each finally block restores the settings it changed and calls Clear, so nothing carries into the
 * next test. Pulse counts are taken before a shot so that only newer pulses are compared.
 */
using System.Linq;
using System.Text.RegularExpressions;
using FistVR;
using Kickback.Example;
using UnityEngine;
using Xunit;
using static Kickback.Tests.Jobs.RecoilScene;

namespace Kickback.Tests.Jobs
{
    /// <summary>The physics takes a held pistol's shot in place of vanilla recoil; turned off, vanilla runs.</summary>
    [Collection("Plugin")]
    public class RecoilKickTests
    {
        private readonly PluginFixture _p;

        public RecoilKickTests(PluginFixture p) { _p = p; }

        [Fact]
        public void ShotFlipsTheMuzzleUpAndBackWithVanillaSkipped_OffLeavesItToTheGame()
        {
            Handgun gun = Host.Pistol(Host.RightHand);
            try
            {
                Host.Frames(10);
                float aim = Host.MuzzlePitch(gun);
                Assert.True(Host.Fire(gun));
                // Both of the game's recoil accumulators stay at zero after the shot, so the
                // game's own recoil did not run.
                Assert.Equal(0f, Accumulator(gun, "m_recoilX"));
                Assert.Equal(0f, Accumulator(gun, "m_recoilLinearZ"));
                float peak = float.MinValue;
                // 36 frames track the peak rise above the starting aim; the further 54, 90 in all,
                // must bring the muzzle back to within 1 of that aim.
                for (int i = 0; i < 36; i++)
                {
                    Host.Frames(1);
                    peak = Mathf.Max(peak, Host.MuzzlePitch(gun) - aim);
                }
                Host.Frames(54);
                Assert.InRange(peak, 2f, 15f);
                Assert.InRange(Host.MuzzlePitch(gun) - aim, -1f, 1f);
                Assert.Contains("Kickback driving Pistol_9x19", _p.Log);

                // With the plug-in off, the shot is left to the game: its accumulator grows, its
                // buzz fires, and the pose holder shows exactly the game's pose.
                Set("Kickback: OFF (vanilla)");
                Host.Chamber(gun);
                Assert.True(Host.Fire(gun));
                Host.Frames(3);
                float x = Accumulator(gun, "m_recoilX");
                Assert.True(x > 0f);
                Assert.True(gun.ShotsFired[^1].Buzzed);
                // The game's pose rebuilt from its accumulators, X in full and Y and Z scaled by
                // 0.8; agreement within 0.01° means the plug-in added nothing.
                Quaternion vanilla = Quaternion.Euler(x, Accumulator(gun, "m_recoilY") * 0.8f, Accumulator(gun, "m_recoilZ") * 0.8f);
                Assert.True(Quaternion.Angle(vanilla, gun.RecoilingPoseHolder.localRotation) < 0.01f);
            }
            finally
            {
                // Runs even after a failed assertion, so ON and a cleared gun are what later tests
                // see.
                Set("Kickback: ON");
                Clear(gun);
            }
        }
    }

    /// <summary>The slide's rear stop and return to battery reach the hand as their own pulses.</summary>
    [Collection("Plugin")]
    public class RecoilMechanismTests
    {
        public RecoilMechanismTests(PluginFixture p) { }

        [Fact]
        public void SlideOnGivesRearStopAndBatteryPulses_OffOnlyTheShots()
        {
            Handgun gun = Host.Pistol(Host.RightHand);
            try
            {
                Host.Frames(10);
                // Counted before the shot, so that only the pulses after index n are checked.
                int n = Host.RightHand.Vibration.Pulses.Count;
                Kick(gun);
                // Feel's pulses: the shot's 120-240 Hz, the rear stop's 260 Hz, the battery's 320 Hz.
                var pulses = PulsesSince(Host.RightHand, n);
                Assert.InRange(pulses[0].Frequency, 120f, 240f);
                // After the shot's pulse come exactly two more, in this order: the rear stop's,
                // then the battery's.
                Assert.Equal(new[] { 260f, 320f }, pulses.Skip(1).Select(q => q.Frequency));

                Set("Bolt/slide: OFF");
                n = Host.RightHand.Vibration.Pulses.Count;
                Kick(gun);
                // With bolt/slide off, only the shot's single pulse is left.
                Assert.InRange(Assert.Single(PulsesSince(Host.RightHand, n)).Frequency, 120f, 240f);
            }
            finally
            {
                Set("Bolt/slide: ON");
                Clear(gun);
            }
        }
    }

    /// <summary>Every support on the gun takes some of the same shot's kick.</summary>
    [Collection("Plugin")]
    public class RecoilHoldTests
    {
        public RecoilHoldTests(PluginFixture p) { }

        [Fact]
        public void CupGripShoulderAndBipodEachKickLessThanOneHand()
        {
            Handgun gun = Host.Pistol(Host.RightHand);
            try
            {
                // The same shot every time, and the hold's posture left out.
                Set("Wobble: 0%");
                Set("Posture: OFF");
                Host.Frames(10);
                // The first kick's value is dropped; the second is the one-hand baseline.
                Kick(gun);
                float one = Kick(gun);

                Cup(gun);
                Host.Frames(5);
                // The cup must register as a two-hand hold before its kick counts.
                Assert.True(gun.IsTwoHandStabilized());
                float cup = Kick(gun);

                // A foregrip made at the gun's origin and tied to the gun through PrimaryObject.
                FVRAlternateGrip grip = Host.Child(gun.transform, "Foregrip", Vector3.zero).gameObject.AddComponent<FVRAlternateGrip>();
                grip.PrimaryObject = gun;
                // The left hand, still under the front, takes the foregrip.
                grip.BeginInteraction(Host.LeftHand);
                float grab = Kick(gun);
                // The left hand lets go and goes back home, so it does not also support the
                // shouldered and bipod shots.
                grip.EndInteraction(Host.LeftHand);
                Host.LeftHand.transform.localPosition = Host.LeftHandHome;

                Stock(gun, true);
                Host.Frames(5);
                Assert.True(gun.IsShoulderStabilized());
                float shoulder = Kick(gun);
                // The stock comes off again, so the bipod shot is measured with the bipod alone.
                Stock(gun, false);

                // A bipod 5 cm below and 12 cm along the gun's Z, switched on.
                gun.Bipod = Host.Child(gun.transform, "Bipod", new Vector3(0f, -0.05f, 0.12f)).gameObject.AddComponent<FVRFireArmBipod>();
                gun.Bipod.IsBipodActive = true;
                Host.Frames(5);
                float bipod = Kick(gun);
                // The planted bipod tips with the shot.
                Host.Chamber(gun);
                Host.Fire(gun);
                Host.Frames(3);
                Assert.True(gun.Bipod.RecoilFactor > 0.001f);

                // Each supported kick must lie between 0 and 80% of the one-hand kick; e.g. a
                // baseline of 1.0 allows up to 0.8.
                Assert.All(new[] { cup, grab, shoulder, bipod }, k => Assert.InRange(k, 0f, 0.8f * one));
            }
            finally
            {
                Set("Wobble: 100%");
                Set("Posture: ON");
                Clear(gun);
            }
        }
    }

    /// <summary>An awkward hold kicks harder, and the posture button shows the last shot's score.</summary>
    [Collection("Plugin")]
    public class RecoilPostureTests
    {
        public RecoilPostureTests(PluginFixture p) { }

        /// <summary>
        /// Reads N from "Posture: ON (last shot N%)"; any other text leaves the group empty, and
        /// int.Parse then throws, failing the test.
        /// </summary>
        private static int LastShot() => int.Parse(Regex.Match(PluginFixture.Button("Recoil", "Posture:").Text,
            @"^Posture: ON \(last shot (\d+)%\)$").Groups[1].Value);

        [Fact]
        public void CantedOffGazeAndBentArmHoldsKickHarderThanASquareOne()
        {
            Handgun gun = Host.Pistol(Host.RightHand);
            Transform hand = Host.RightHand.transform;
            try
            {
                Set("Wobble: 0%");
                Host.Frames(10);
                Kick(gun);
                float square = Kick(gun);
                // A square hold scores 100%.
                Assert.Equal(100, LastShot());
                // The poses are not undone between rounds, so each adds to the earlier ones: cant,
                // then cant with gaze off, then all three together.
                foreach (System.Action pose in new System.Action[]
                {
                    () => hand.localRotation = Quaternion.Euler(0f, 0f, 60f),          // canted 60 degrees
                    () => Host.Body.Head.localRotation = Quaternion.Euler(60f, 0f, 0f), // eyes 60 degrees off the barrel
                    () => hand.localPosition = new Vector3(0.15f, 1.4f, 0.2f),          // the palm by the shoulder
                })
                {
                    Clear(null);
                    pose();
                    Host.Frames(60);
                    // Each awkward pose must kick more than 1.3 times the square shot and score
                    // between 1% and 90%.
                    Assert.True(Kick(gun) > 1.3f * square);
                    Assert.InRange(LastShot(), 1, 90);
                }
            }
            finally
            {
                Set("Wobble: 100%");
                Clear(gun);
            }
        }
    }

    /// <summary>A held gun has weight when the hand swings it, and lets go of the sim when dropped.</summary>
    [Collection("Plugin")]
    public class RecoilHeftTests
    {
        public RecoilHeftTests(PluginFixture p) { }

        [Fact]
        public void SwungGunTiltsAndIsCarriedByTheSim_DroppedGunIsLetGo()
        {
            Handgun gun = Host.Pistol(Host.RightHand);
            Transform hand = Host.RightHand.transform;
            try
            {
                Host.Frames(30);
                float tilt = 0f, beyond = 0f;
                Vector3 v = Vector3.zero;
                // Velocity rises by 20·FrameTime a frame for ten frames, then falls by the same
                // for ten. The hand speeds up, brakes and ends at rest, peaking at 200·FrameTime.
                for (int i = 0; i < 20; i++)
                {
                    // Up, faster and faster, then braking.
                    v.y += (i < 10 ? 20f : -20f) * Host.FrameTime;
                    hand.position += v * Host.FrameTime;
                    Host.Frames(1);
                    // tilt is the whole angle between gun and hand, wherever it comes from.
                    tilt = Mathf.Max(tilt, Quaternion.Angle(gun.transform.rotation, hand.rotation));
                    // The game's follow alone would turn the gun just as its pose holder says.
                    beyond = Mathf.Max(beyond, Quaternion.Angle(gun.transform.rotation, hand.rotation * Quaternion.Inverse(gun.RecoilingPoseHolder.localRotation)));
                }
                // The gun must lag the hand by more than 0.3°, and by more than 0.2° beyond what
                // the pose holder accounts for, so the sim itself turns it.
                Assert.True(tilt > 0.3f);
                Assert.True(beyond > 0.2f);

                Host.Frames(60);
                Host.Chamber(gun);
                Host.Fire(gun);
                Host.Frames(1);
                // The hand lets go one frame after the shot.
                gun.EndInteraction(Host.RightHand);
                Host.Frames(2);
                // Taken two frames after release; ten more frames must leave it within 0.001°, so
                // nothing drives the pose holder once the gun is dropped.
                Quaternion dropped = gun.RecoilingPoseHolder.localRotation;
                Host.Frames(10);
                Assert.True(Quaternion.Angle(dropped, gun.RecoilingPoseHolder.localRotation) < 0.001f);
            }
            finally
            {
                Clear(gun);
            }
        }
    }

    /// <summary>The plug-in's haptics stand in for the game's buzz; a shouldered shot kicks the view.</summary>
    [Collection("Plugin")]
    public class RecoilFeelTests
    {
        public RecoilFeelTests(PluginFixture p) { }

        [Fact]
        public void ShotBuzzesBothHandsInsteadOfTheGame_OnlyAShoulderedOneKicksTheHead()
        {
            Handgun gun = Host.Pistol(Host.RightHand);
            // Made here so the head kick has a ScreenShake to use, and destroyed in finally.
            ScreenShake shake = new GameObject("ScreenShake").AddComponent<ScreenShake>();
            try
            {
                // Head kick at 50% with a cupped hold: this shot must not shake the view.
                Set("Head kick: 50%");
                Cup(gun);
                Host.Frames(10);
                int r = Host.RightHand.Vibration.Pulses.Count, l = Host.LeftHand.Vibration.Pulses.Count;
                Kick(gun);
                // The game's buzz is skipped on this shot.
                Assert.False(gun.ShotsFired[^1].Buzzed);
                var right = PulsesSince(Host.RightHand, r);
                var left = PulsesSince(Host.LeftHand, l);
                Assert.InRange(right[0].Frequency, 120f, 240f);
                // Both hands get the same frequencies, and the left's amplitude is 0.7 of the
                // right's to four places; e.g. 0.5 on the right gives 0.35 on the left.
                Assert.Equal(right.Select(q => q.Frequency), left.Select(q => q.Frequency));
                Assert.All(right.Zip(left), q => Assert.Equal(0.7f * q.First.Amplitude, q.Second.Amplitude, 4));
                Assert.Empty(shake.vrShake.Shakes);

                // Once the stock is shouldered, the next shot adds exactly one shake with positive
                // magnitude.
                Stock(gun, true);
                Host.Frames(5);
                Kick(gun);
                Assert.True(Assert.Single(shake.vrShake.Shakes).Magnitude > 0f);
            }
            finally
            {
                Set("Head kick: OFF");
                Object.Destroy(shake.gameObject);
                Clear(gun);
            }
        }

        [Fact]
        public void HapticsAtZeroLeaveTheGamesBuzz()
        {
            Handgun gun = Host.Pistol(Host.RightHand);
            try
            {
                // At 0% haptics the shot is marked Buzzed, and the only new pulse is the 160 Hz
                // one.
                Set("Haptics: 0%");
                Host.Frames(10);
                int r = Host.RightHand.Vibration.Pulses.Count;
                Kick(gun);
                Assert.True(gun.ShotsFired[^1].Buzzed);
                Assert.Equal(160f, Assert.Single(PulsesSince(Host.RightHand, r)).Frequency);
            }
            finally
            {
                Set("Haptics: 100%");
                Clear(gun);
            }
        }
    }
}
