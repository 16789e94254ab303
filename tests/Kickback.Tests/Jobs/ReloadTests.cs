/*
 * Play-mode tests of the guided reload features. Each test builds a gun with the ReloadScene
 * helpers, puts the left hand in place with Place, makes the item in it, and steps the hand with
 * Move or a frame loop. It then checks what the gun holds, what each item is parented to and which
 * audio events played. Magazines, stripper clips, speedloaders, tube shells and single rounds are
 * each guided in, and the paddle flick, rail overlay and reload buttons are covered too. Settings
 * are flipped through the plug-in's buttons and flipped back in finally, because every
 * Plugin-collection test shares the same fixture and config.
 */
using System;
using System.IO;
using System.Linq;
using FistVR;
using Kickback.Example;
using UnityEngine;
using Xunit;

namespace Kickback.Tests.Jobs
{
    /// <summary>The reload jobs, run through the plug-in on the stand-in game.</summary>
    [Collection("Plugin")]
    public class ReloadTests : ReloadScene
    {
        public ReloadTests(PluginFixture p) : base(p) { }

        /// <summary>
        /// A magazine pushed up at the well from 14 cm below, 1.5 cm off its axis, 5 mm a frame:
        /// how far it strayed from the hand before it was in the gun (one that follows the hand lags
        /// it by at most a frame's travel, as the hand moves at 90 Hz and the body at 50 Hz), and
        /// how far below the mount it was when it was taken.
        /// </summary>
        private static (float Strayed, float TakenFrom) PushUp(ClosedBoltWeapon gun, FVRFireArmMagazine mag)
        {
            Transform mount = gun.MagazineMountPos;
            float strayed = 0f, from = 0f;
            // Thirty 5 mm steps lift the hand 15 cm, 1 cm past the mount from its 14 cm start; the
            // last ten frames keep it still.
            for (int i = 0; i < 40; i++)
            {
                if (i < 30) Host.LeftHand.transform.position += mount.up * 0.005f;
                Host.Frames(1);
                // The check comes before the measurements, so both values describe the last frame
                // in which the magazine was still loose; from is overwritten each frame, not
                // maximised.
                if (gun.Magazine != null) break;
                strayed = Mathf.Max(strayed, Vector3.Distance(mag.transform.position, Host.LeftHand.transform.position));
                from = Vector3.Dot(mount.position - mag.transform.position, mount.up);
            }
            return (strayed, from);
        }

        private FVRFireArmMagazine MagBelow(ClosedBoltWeapon gun, FireArmMagazineType type)
        {
            Transform mount = gun.MagazineMountPos;
            // The hand goes 1.5 cm along the mount's right and 14 cm down its up axis, turned like
            // the mount, before the magazine is made.
            Place(mount.position + mount.right * 0.015f - mount.up * 0.14f, mount.rotation);
            return Mag(type);
        }

        [Fact]
        public void GuidedMagazineOfTheGunsTypeIsPulledOntoTheWellsRailAndLoaded()
        {
            ClosedBoltWeapon gun = Rifle(false);
            // A pistol magazine on a rifle is not guided: it follows the hand within 6 mm and
            // never loads.
            FVRFireArmMagazine pistolMag = MagBelow(gun, FireArmMagazineType.mPistol);
            Assert.True(PushUp(gun, pistolMag).Strayed < 0.006f);
            Assert.Null(gun.Magazine);
            // Forced out of the hand before the next magazine is made.
            pistolMag.ForceBreakInteraction();

            // Off, the magazine goes where the hand takes it and the game's own trigger seats it.
            PluginFixture.Button("Reload", "Guided mags: ON").Click();
            try
            {
                FVRFireArmMagazine vanilla = MagBelow(gun, FireArmMagazineType.mRifle);
                Assert.True(PushUp(gun, vanilla).Strayed < 0.006f);
                Assert.Same(vanilla, gun.Magazine);
                // Ejected so that the guided case below starts with an empty well.
                gun.EjectMag();
            }
            finally
            {
                PluginFixture.Button("Reload", "Guided mags: OFF (vanilla)").Click();
            }

            FVRFireArmMagazine mag = MagBelow(gun, FireArmMagazineType.mRifle);
            // On, it is pulled onto the well's rail, and the guide, not the game's trigger, seats it.
            (float strayed, float takenFrom) = PushUp(gun, mag);
            // Straying over 1.5 cm means it was pulled off the hand by about the full side offset
            // onto the rail. It must be taken less than 1 cm below the mount, then parented to the
            // mount and no longer held.
            Assert.True(strayed > 0.015f);
            Assert.True(takenFrom < 0.01f);
            Assert.Same(mag, gun.Magazine);
            Assert.Same(gun.MagazineMountPos, mag.transform.parent);
            Assert.False(mag.IsHeld);
        }

        [Fact]
        public void OnAPaddleGunTheMagazineHooksAtTheRockTiltAndSeatsAsTheHandRocksItBack()
        {
            ClosedBoltWeapon gun = Rifle(true);
            Transform mount = gun.MagazineMountPos;
            // The rock tilt: 18 degrees about the mount's X, the magazine's foot forward, turned
            // about its front lug (3 cm ahead of the mount, at the well trigger's front).
            Quaternion rock = Quaternion.AngleAxis(18f, Vector3.right);
            // Flipped when needed so that the magazine's down axis points toward the mount's +Z,
            // putting the foot forward.
            if ((rock * Vector3.down).z < 0f) rock = Quaternion.Inverse(rock);
            Vector3 lug = new Vector3(0f, 0f, 0.03f);
            // The origin is placed so that turning by rock about the lug leaves the lug fixed: lug
            // − rock·lug. That is about 9.3 mm along Y (0.03·sin 18°) and 1.5 mm along Z (0.03·(1
            // − cos 18°)) from the mount.
            Vector3 seat = mount.TransformPoint(lug - rock * lug);
            Vector3 along = mount.rotation * rock * Vector3.up;
            // Started 14 cm back along the rocked magazine's up axis, facing as rocked.
            Place(seat - along * 0.14f, mount.rotation * rock);
            FVRFireArmMagazine mag = Mag(FireArmMagazineType.mRifle);
            Move(along * 0.005f, 30, 20);

            Assert.Null(gun.Magazine);
            // Pushed in, it hooks without loading: tilted 18° ± 2 and within 5 mm of the hook
            // point.
            Assert.InRange(Quaternion.Angle(mag.transform.rotation, mount.rotation), 16f, 20f);
            Assert.True(Vector3.Distance(mag.transform.position, seat) < 0.005f);

            for (int i = 1; i <= 18; i++)
            {
                // The hand rolls from the rock tilt to level over 18 frames; at frame 9 the slerp
                // is halfway, so the magazine must be near 9° (7–11) and still out.
                Host.LeftHand.transform.rotation = mount.rotation * Quaternion.Slerp(rock, Quaternion.identity, i / 18f);
                Host.Frames(1);
                if (i == 9)
                {
                    Assert.Null(gun.Magazine);
                    Assert.InRange(Quaternion.Angle(mag.transform.rotation, mount.rotation), 7f, 11f);
                }
            }
            Host.Frames(3);
            // Three frames after level, the magazine is in and parented to the mount.
            Assert.Same(mag, gun.Magazine);
            Assert.Same(mount, mag.transform.parent);
        }

        [Fact]
        public void StripperClipLaidOverTheClipGuideSeats()
        {
            BoltActionRifle gun = ClipRifle();
            Transform mount = gun.ClipMountPos;
            Place(mount.position + Vector3.up * 0.1f, mount.rotation);
            FVRFireArmClip clip = InLeftHand<FVRFireArmClip>("Clip", Vector3.zero, new Vector3(0.01f, 0.03f, 0.06f));
            // Set to Stripper right after it is made, before any move.
            clip.ClipType = FireArmClipType.Stripper;
            // Twenty-eight 4 mm moves add up to 11.2 cm, more than the 10 cm start height.
            Move(Vector3.down * 0.004f, 28);

            Assert.Same(clip, gun.Clip);
            Assert.Same(mount, clip.transform.parent);
            Assert.False(clip.IsHeld);
        }

        [Fact]
        public void SpeedloaderOverTheOpenCylinderLoadsFromTheChamberItIsTurnedTo()
        {
            Revolver gun = OpenRevolver();
            Transform cyl = gun.Cylinder.transform;
            // Its first place (JHP) turned to chamber 2; place 3 is empty.
            Quaternion turned = cyl.rotation * Quaternion.FromToRotation(Vector3.up, Around(2, 1f));
            Place(cyl.position - cyl.forward * 0.09f, turned);
            Speedloader sl = Loader(FireArmRoundClass.JHP, FireArmRoundClass.FMJ, FireArmRoundClass.FMJ, null,
                FireArmRoundClass.FMJ, FireArmRoundClass.FMJ);
            Move(cyl.forward * 0.004f, 25, 20);

            string[] chambers = gun.Chambers.Select(c => c.IsFull ? c.GetRound().RoundClass.ToString() : "-").ToArray();
            // Loader place k lands in chamber (k + 2) mod 6. Place 0's JHP goes to chamber 2 and
            // place 3's gap to chamber 5, while places 4 and 5 wrap round to chambers 0 and 1.
            Assert.Equal(new[] { "FMJ", "FMJ", "JHP", "FMJ", "FMJ", "-" }, chambers);
            // Every loader place is emptied, and the load played MagazineIn.
            Assert.All(sl.Chambers, c => Assert.False(c.IsLoaded));
            Assert.Contains(FirearmAudioEventType.MagazineIn, gun.AudioEventsPlayed);
        }

        [Fact]
        public void ShellsBehindTheLoadingPortGoIntoTheTubeAndThePalmedOneFollowsOn()
        {
            TubeFedShotgun gun = Shotgun(out BoxCollider port);
            Vector3 forward = gun.transform.forward;
            // The hand starts 10 cm behind the port's centre, holding a buckshot shell with the
            // slug palmed.
            Place(port.bounds.center - forward * 0.1f, gun.transform.rotation);
            Round(FireArmRoundType.a12g, FireArmRoundClass.Buckshot, FireArmRoundClass.Slug);
            Move(forward * 0.004f, 27);
            // The palmed slug comes up into the hand and waits at the port's mouth, a round length
            // out, while the hand stays in; it follows when the hand draws back and pushes in again.
            FVRFireArmRound next = Assert.IsType<FVRFireArmRound>(Host.LeftHand.CurrentInteractable);
            Host.Frames(20);
            // With the hand held still for 20 frames, only the buckshot is in, and the slug waits
            // 6–9 cm behind the hand along forward.
            Assert.Equal(new[] { FireArmRoundClass.Buckshot }, gun.Magazine.LoadedRounds);
            Assert.InRange(Vector3.Dot(Host.LeftHand.transform.position - next.transform.position, forward), 0.06f, 0.09f);
            // Drawing back 8 cm loads nothing more.
            Move(-forward * 0.004f, 20, 0);
            Assert.Single(gun.Magazine.LoadedRounds);
            Move(forward * 0.004f, 22);
            Assert.Equal(new[] { FireArmRoundClass.Buckshot, FireArmRoundClass.Slug }, gun.Magazine.LoadedRounds);
            // Compared with == because Unity's overloaded equality treats a destroyed object as
            // null, which Assert.Null on the reference would not see.
            Assert.True(next == null);
            Assert.Null(Host.LeftHand.CurrentInteractable);
        }

        [Fact]
        public void ALeverActionsLoadingGateOpensForTheRoundGoingIn()
        {
            LeverActionFirearm gun = Lever(out Winchester1873LoadingGate gate);
            // In through the gate, on the right of the receiver, and on along the tube to the seat
            // one round length (7 cm) in.
            Vector3 opening = gun.transform.TransformPoint(new Vector3(0.016f, -0.025f, 0.076f));
            Vector3 tube = gun.Magazine.transform.position;
            // The seat lies farther along the tube than the opening by √(0.07² − 0.016²) ≈ 0.068
            // m, so with the 1.6 cm sideways offset the path in is one 7 cm round length.
            Vector3 seat = tube + gun.transform.forward * (Vector3.Dot(opening - tube, gun.transform.forward)
                + Mathf.Sqrt(0.07f * 0.07f - 0.016f * 0.016f));
            Vector3 into = (seat - opening).normalized;
            Place(seat - into * 0.1f, Quaternion.LookRotation(into, gun.transform.up));
            Round(FireArmRoundType.a45_LongColt, FireArmRoundClass.FMJ);
            float open = 0f;
            // One 4 mm move a frame, stopping once a round is in; the gate angle is only recorded
            // while the tube is still empty, so it shows opening before entry.
            for (int i = 0; i < 36 && gun.Magazine.LoadedRounds.Count == 0; i++)
            {
                Move(into * 0.004f, 1, 0);
                if (gun.Magazine.LoadedRounds.Count == 0) open = Mathf.Max(open, gate.LoadingGateObject.localEulerAngles.y);
            }
            Assert.Single(gun.Magazine.LoadedRounds);
            Assert.True(open > 20f, "gate opened " + open + " degrees before the round went in");
        }

        [Fact]
        public void ARoundBehindAnOpenChamberIsChamberedAndAFullChamberTakesNone()
        {
            BreakActionWeapon gun = BreakAction(out FVRFireArmChamber chamber);
            Vector3 forward = gun.transform.forward;
            Place(chamber.transform.position - forward * 0.1f, gun.transform.rotation);
            // A slug 10 cm behind the open chamber, then pushed forward 27 × 4 mm.
            FVRFireArmRound first = Round(FireArmRoundType.a12g, FireArmRoundClass.Slug);
            Move(forward * 0.004f, 27);
            Assert.True(chamber.IsFull);
            Assert.Equal(FireArmRoundClass.Slug, chamber.GetRound().RoundClass);
            // Compared with == for Unity's destroyed-object null: the loose round no longer exists
            // once it is chambered.
            Assert.True(first == null);

            FVRFireArmRound inChamber = chamber.GetRound();
            Place(chamber.transform.position - forward * 0.1f, gun.transform.rotation);
            FVRFireArmRound second = Round(FireArmRoundType.a12g, FireArmRoundClass.Buckshot);
            Move(forward * 0.004f, 27);
            // The second push leaves the chambered slug where it is, and the buckshot round stays
            // in the hand.
            Assert.Same(inChamber, chamber.GetRound());
            Assert.Same(second, Host.LeftHand.CurrentInteractable);
        }

        [Fact]
        public void AnObjectSweptForwardAcrossThePaddleEjectsTheMagazineASlowOrRestingTouchDoesNot()
        {
            ClosedBoltWeapon gun = Rifle(true);
            Place(gun.MagazineMountPos.position, gun.MagazineMountPos.rotation);
            FVRFireArmMagazine mag = Mag(FireArmMagazineType.mRifle);
            // Loaded directly, with no guidance, so the paddle checks start from a seated
            // magazine.
            mag.Load(gun);
            Transform paddle = gun.GetComponentInChildren<PhysicalMagazineReleaseLatch>().transform;
            Vector3 forward = gun.transform.forward;
            Place(paddle.position - forward * 0.06f, gun.transform.rotation);
            // A plain physical object in the left hand, with no reload role of its own, does the
            // pressing.
            InLeftHand<FVRPhysicalObject>("Stick", Vector3.zero, new Vector3(0.02f, 0.02f, 0.02f));
            Host.Frames(3);

            Move(forward * 0.0015f, 60);    // slow, about 0.14 m/s, across the paddle
            Place(paddle.position, gun.transform.rotation);
            Host.Frames(30);                // resting on it
            // Neither the slow sweep nor 30 frames resting on the paddle ejects the magazine.
            Assert.Same(mag, gun.Magazine);

            Place(paddle.position - forward * 0.06f, gun.transform.rotation);
            Host.Frames(3);
            Move(forward * 0.01f, 10);      // a flick, about 0.9 m/s
            // The flick ejects it: the gun records it as last ejected, it is unparented, and
            // MagazineOut played.
            Assert.Null(gun.Magazine);
            Assert.Same(mag, gun.LastEjectedMag);
            Assert.Null(mag.transform.parent);
            Assert.Contains(FirearmAudioEventType.MagazineOut, gun.AudioEventsPlayed);
        }

        [Fact]
        public void RailOverlayDrawsTheHeldGunsRailsAndLabelAndLogsItOnce()
        {
            // The overlay component is looked up on the plug-in by its type name.
            Component overlay = PluginFixture.Instance("Kickback.Reload.RailOverlay");
            ClosedBoltWeapon gun = Rifle(false);
            Transform mount = gun.MagazineMountPos;
            // Clicking the "OFF" label turns the overlay on, and finally turns it back off; the
            // last check confirms its lines are gone.
            PluginFixture.Button("Reload", "Rail overlay: OFF").Click();
            try
            {
                Host.Frames(5);
                LineRenderer[] lines = overlay.GetComponentsInChildren<LineRenderer>();
                // One line must run from the mount 15 cm down the mount's up axis, with each end
                // within 5 mm.
                Assert.Contains(lines, l => Vector3.Distance(l.GetPosition(0), mount.position) < 0.005f
                    && Vector3.Distance(l.GetPosition(1), mount.position - mount.up * 0.15f) < 0.005f);
                TextMesh label = Assert.Single(overlay.GetComponentsInChildren<TextMesh>());
                Assert.StartsWith(gun.name + "\n", label.text);
                // The label's lines after the gun's name are matched literally, including the 18°
                // and the trigger count.
                Assert.Contains("\ngreen vs cyan 18°\nwell triggers 1", label.text);
                // rails.csv in the data folder has a header starting with item_id and exactly one
                // row for this gun, so the five drawn frames log it only once.
                string[] rows = File.ReadAllLines(Path.Combine(P.Folder, "H3VRPlus", "rails.csv"));
                Assert.StartsWith("item_id,", rows[0]);
                Assert.StartsWith(gun.name + ",ClosedBoltWeapon,mRifle,", Assert.Single(rows, r => r.StartsWith(gun.name + ",")));
            }
            finally
            {
                PluginFixture.Button("Reload", "Rail overlay: ON").Click();
            }
            Host.Frames(1);
            // One frame after the overlay is turned off, no line renderers remain.
            Assert.Empty(overlay.GetComponentsInChildren<LineRenderer>());
        }

        [Fact]
        public void EachReloadButtonStepsItsValueAndSavesIt()
        {
            // Each tuple holds the label when on, the label when off, and the config key.
            var toggles = new[]
            {
                ("Guided mags: ON", "Guided mags: OFF (vanilla)", "GuidedMags"),
                ("Guided speedloaders & clips: ON", "Guided speedloaders & clips: OFF", "GuidedClipsAndLoaders"),
                ("Guided shells: ON", "Guided shells: OFF (vanilla)", "GuidedShells"),
                ("Guided chambering: ON", "Guided chambering: OFF (vanilla)", "GuidedChambering"),
                ("AK rock-in: ON", "AK rock-in: OFF (straight in)", "AkRockIn"),
                ("AK paddle flick: ON", "AK paddle flick: OFF", "PaddleFlick"),
                ("Reload haptics: ON", "Reload haptics: OFF", "Haptics"),
            };
            // Each click turns a toggle off and checks its label and the saved "key = false";
            // finally turns it back on. The on checks after finally only run if nothing threw.
            foreach (var (on, off, key) in toggles)
            {
                var button = PluginFixture.Button("Reload", on);
                button.Click();
                try
                {
                    Assert.Equal(off, button.Text);
                    Assert.Contains(key + " = false", P.ConfigText);
                }
                finally
                {
                    button.Click();
                }
                Assert.Equal(on, button.Text);
                Assert.Contains(key + " = true", P.ConfigText);
            }

            var strength = PluginFixture.Button("Reload", "Guide strength: Normal");
            try
            {
                // Starting from Normal, the clicks cycle Strong (2), Light (0), Normal (1), each
                // saved as Strength.
                foreach (var (name, value) in new[] { ("Strong", 2), ("Light", 0), ("Normal", 1) })
                {
                    strength.Click();
                    Assert.Equal("Guide strength: " + name, strength.Text);
                    Assert.Contains("Strength = " + value, P.ConfigText);
                }
            }
            finally
            {
                // Restores Normal by label even if the cycle stopped partway.
                PluginFixture.Set("Reload", "Guide strength: Normal");
            }
        }

        [Fact]
        public void TurningGuidedMagsOffLetsGoOfTheMagazineItIsGuiding()
        {
            ClosedBoltWeapon gun = Rifle(false);
            // 1.5 cm off the well's axis: the guide pulls it onto the axis as it nears the mouth.
            FVRFireArmMagazine mag = MagBelow(gun, FireArmMagazineType.mRifle);
            // Twenty 5 mm moves lift the hand 10 cm; by then the guide holds the magazine more
            // than 1 cm from the hand.
            Move(gun.MagazineMountPos.up * 0.005f, 20, 5);
            Assert.True(Vector3.Distance(mag.transform.position, Host.LeftHand.transform.position) > 0.01f);

            PluginFixture.Button("Reload", "Guided mags: ON").Click();
            try
            {
                Host.Frames(3);
                // Within three frames of the switch to off, the magazine is back within 2 mm of
                // the hand, so the guide has let go.
                Assert.True(Vector3.Distance(mag.transform.position, Host.LeftHand.transform.position) < 0.002f);
            }
            finally
            {
                PluginFixture.Button("Reload", "Guided mags: OFF (vanilla)").Click();
            }
        }
    }
}
