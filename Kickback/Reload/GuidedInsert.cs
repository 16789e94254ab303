using System;
using System.Collections.Generic;
using Kickback.Core;
using Kickback.Core.Reload;
using FistVR;
using UnityEngine;

namespace Kickback.Reload
{
    // Guided reload for magazines (Guided Reload > Magazines) and for stripper
    // clips and speedloaders (Clips & Loaders). While one is held over the gun
    // in the other hand, this picks the receiver whose funnel captures it,
    // eases it along that funnel's rail and seats it, instead of leaving the
    // seating to the game's own reload triggers.
    internal static class GuidedInsert
    {
        // One object's progress toward its seat.
        private class Guide
        {
            public Receiver Receiver;
            public RailFunnel Funnel;   // the rail, built once from the receiver and the object's kind
            public int Choice = -1;  // the seat chosen up front
            public Phase Phase;      // between Guiding and Sliding
            public bool AutoSlide;   // the other hand is on the path: slide in without further guidance
            public double Weight;    // weight on the radial funnel
            public double Depth;     // eased seat-space depth
            public bool Entered;     // past the funnel's mouth
            public Vector3 LastFreePos;   // free (unguided) tip last frame
            public bool HasLast;
            public double SlideFrom; // seat-space depth the slide started from
            public double SlideTime;
            public double SlideElapsed;
            public Vector3 SlideOffset;   // settling offset at the start, so it eases to zero
            public Quaternion SlideTilt = Quaternion.identity;
            public FistVR.FVRViveHand ObjHand;  // held while guiding
            public FistVR.FVRViveHand GunHand;  // the hand on the gun, for the rumble at seat
            public bool Hooked;          // held over a magazine well's detent
            public float Rock;           // the tilt still to walk out, in degrees
            public float LastRockTick;
            public double LastTickDepth = double.MaxValue;
        }

        private enum Phase { Guiding, Sliding }

        private static readonly Dictionary<FistVR.FVRPhysicalObject, Guide> Guides = new Dictionary<FistVR.FVRPhysicalObject, Guide>();

        // Funnels are built once per receiver, kind and strength setting, and memoised.
        private static readonly Dictionary<string, Kickback.Core.Reload.RailFunnel> Funnels =
            new Dictionary<string, Kickback.Core.Reload.RailFunnel>();

        // Seated objects held on the receiver's pin for a few more steps.
        private static readonly Dictionary<FistVR.FVRPhysicalObject, KeyValuePair<Transform, int>> Pinned =
            new Dictionary<FistVR.FVRPhysicalObject, KeyValuePair<Transform, int>>();

        // Seat-space depth at which the object counts as seated.
        private const double SeatDepth = 0.004;

        private const float RockSpeed = 300f;     // degrees per second, the way off the detent
        private const float RockTickEvery = 4f;   // degrees of rock per haptic tick

        private const double TickEvery = 0.010;   // metres of seat advance per haptic tick

        // Hysteresis for entering and leaving a spherical funnel's mouth.
        private const double EnterSlack = 0.01;
        private const double ExitSlack = 0.02;

        // Steps a seated object stays pinned to the receiver.
        private const int PinSteps = 4;

        private struct LocalPose
        {
            public Vec3 Pos;
            public Quat Rot;
        }

        private class Ghost
        {
            public Vector3 From;
            public float Since;
            public Receiver Wall;
            public Vector3 SeatLocal;
        }
        private static readonly Dictionary<FistVR.FVRPhysicalObject, Ghost> Ghosts = new Dictionary<FistVR.FVRPhysicalObject, Ghost>();
        private const float GhostClear = 0.05f;
        private const float GhostMaxTime = 1.5f;

        private const float LatchAt = 1f;   // small enough the remainder reads as nothing

        // How far the other hand's palm may stand off the fitting's axis, and
        // past its mouth, and still count as on the path.
        private const float GripClearance = 0.06f;

        /// <summary>True while this object is being guided or is still settling
        /// after it. Public so the entry guards can leave it alone.</summary>
        public static bool IsGuided(FistVR.FVRPhysicalObject obj)
        {
            return obj != null && (Guides.ContainsKey(obj) || Ghosts.ContainsKey(obj));
        }

        /// <summary>Magazines follow the magazine switch; clips and speedloaders
        /// follow their own.</summary>
        private static bool Enabled(FistVR.FVRPhysicalObject obj)
        {
            return obj is FistVR.FVRFireArmMagazine ? ReloadSettings.GuidedMags
                                                            : ReloadSettings.GuidedClipsAndLoaders;
        }

        /// <summary>Called once a fixed step per magazine, stripper clip and
        /// speedloader, after the game has done its own step.</summary>
        public static void Step(FistVR.FVRPhysicalObject obj)
        {
            KeyValuePair<Transform, int> followPin;
            // A pinned object skips the ghost and guide logic entirely until its pin steps run
            // out.
            if (Pinned.Count > 0 && Pinned.TryGetValue(obj, out followPin)) {
                Pin(obj, followPin);
                return;
            }

            Ghost drifting;
            // Unlike the pin, a ghost does not end the step. A released object that is still
            // settling can be captured and guided again in the same step.
            if (Ghosts.Count > 0 && Ghosts.TryGetValue(obj, out drifting)) {
                Haunt(obj, drifting);
            }

            Guide g;
            Guides.TryGetValue(obj, out g);

            // Sliding into place; a stowed or dropped object, a turned-off switch
            // or a receiver that no longer takes it puts it down loose.
            if (g != null && g.Phase == Phase.Sliding) {
                // This path never checks IsHeld or the gun in the other hand, so a slide that has
                // started finishes even if the hand lets go.
                if (!Enabled(obj) || obj.QuickbeltSlot != null || obj.RootRigidbody == null || !g.Receiver.Accepts(obj)) {
                    Release(obj);
                    return;
                }
                Slide(obj, g);
                return;
            }

            // Held over a magazine well's detent: the hand's tilt decides when it goes on.
            if (g != null && g.Hooked) {
                if (!Enabled(obj) || obj.QuickbeltSlot != null || obj.RootRigidbody == null || !g.Receiver.Accepts(obj)) {
                    Release(obj);
                    return;
                }
                if (Rock(obj, g)) {
                    return;
                }
                // Hook left Phase at Guiding, so the rest of this step carries on as ordinary
                // guiding.
                g.Hooked = false;   // the hold is gone: back to free guiding
            }

            // Only a held object with a gun in the other hand is guided.
            FistVR.FVRFireArm gun = Enabled(obj) && obj.IsHeld && obj.m_hand != null && obj.QuickbeltSlot == null && obj.RootRigidbody != null
                ? ReloadUtil.GunInOtherHand(obj.m_hand)
                : null;
            if (g != null) {
                // An existing guide is dropped when the gun found in the other hand is no longer
                // the receiver's gun. A new receiver may then be picked below in the same step.
                if (gun != g.Receiver.Gun || !g.Receiver.Accepts(obj)) {  // dropped/swapped, or fitted by hand
                    Release(obj);
                    g = null;
                }
            }
            if (gun == null) {
                return;
            }

            float dt = Time.fixedDeltaTime;
            ReloadUtil.FreePose(obj, out var freePos, out var freeRot);

            Vector3 seatPos;
            Quaternion seatRot;
            Quaternion frame;
            LocalPose local;

            // Pick the receiver whose funnel captures the object and whose rail
            // it is nearest to.
            if (g == null) {
                Receiver receiver = null;
                Kickback.Core.Reload.RailFunnel chosen = null;
                int choice = -1;
                double nearest = double.MaxValue;
                foreach (Receiver r in Receiver.Of(gun)) {
                    if (!r.Accepts(obj)) {
                        continue;
                    }
                    // The seat index starts at -1 and Pose writes back the one it chose through
                    // ref. The winner's index is kept in Choice so that later poses stay on the
                    // same seat.
                    int n = -1;
                    if (!r.Pose(obj, freeRot, ref n, out var p, out var fr, out var off)) {
                        continue;
                    }
                    Kickback.Core.Reload.RailFunnel f = FunnelFor(r, obj, p, fr, off);
                    LocalPose l = Local(freePos, freeRot, p, fr, off);
                    if (!f.Captures(l.Pos, l.Rot)) {
                        continue;
                    }
                    double offRail = f.OffRail(l.Pos);
                    // The comparison is strict, so on a tie the receiver listed first keeps the
                    // object.
                    if (offRail < nearest) {
                        nearest = offRail;
                        receiver = r;
                        chosen = f;
                        choice = n;
                    }
                }
                if (receiver == null) {
                    return;  // nothing captures it: the game's own triggers take it
                }
                g = new Guide { Receiver = receiver, Funnel = chosen, Choice = choice };
                // The winner's pose values were local to the loop, so the pose is taken again
                // here, reusing its seat choice.
                receiver.Pose(obj, freeRot, ref g.Choice, out seatPos, out seatRot, out frame);
                local = Local(freePos, freeRot, seatPos, seatRot, frame);
                // The eased depth starts at the object's actual depth, so the first driven step
                // has no jump. Depths past the seat are clamped to zero.
                g.Depth = Math.Max(0.0, g.Funnel.Depth(local.Pos));
                // This is decided once, at capture, and never rechecked while guiding.
                g.AutoSlide = HandOnPath(obj.m_hand.OtherHand, seatPos, frame, g.Funnel);
                Guides[obj] = g;
                ReloadUtil.Pulse(obj.m_hand, 0.012f, 180f, 0.18f);
            } else {
                g.Receiver.Pose(obj, freeRot, ref g.Choice, out seatPos, out seatRot, out frame);
                local = Local(freePos, freeRot, seatPos, seatRot, frame);
            }
            Kickback.Core.Reload.RailFunnel funnel = g.Funnel;

            // Backed out of the funnel.
            if (funnel.Releases(local.Pos, local.Rot)) {
                Release(obj);
                return;
            }

            // How fast it went in this step, along the fitting's own axis.
            double inward = g.HasLast ? Vector3.Dot(freePos - g.LastFreePos, frame * Vector3.up) / dt : 0f;
            g.LastFreePos = freePos;
            g.HasLast = true;
            double depth = Math.Max(0.0, funnel.Depth(local.Pos));

            if (funnel.Spherical) {
                // Hysteresis: it enters within 1 cm outside the mouth and leaves only past 2 cm
                // outside. The 1 cm gap stops the state from flickering at the rim.
                if (!g.Entered && depth <= funnel.Mouth + EnterSlack && funnel.CanEnter(local.Pos, local.Rot)) {
                    g.Entered = true;
                } else if (g.Entered && depth > funnel.Mouth + ExitSlack) {
                    g.Entered = false;
                }
            } else {
                // A non-spherical funnel has no hysteresis: it is entered exactly while depth is
                // at or inside the mouth.
                g.Entered = depth <= funnel.Mouth;
            }

            if (g.AutoSlide && g.Entered) {
                StartSlide(obj, g, local, inward, dt);
                return;
            }

            // Past the mouth the pull is full; before it, it follows the funnel's weight.
            double target = g.Entered ? 1.0 : funnel.Weight(local.Pos);
            // Before a spherical funnel is entered, the target depth is held at the mouth or
            // beyond, so the eased depth cannot sink inside early.
            double targetDepth = g.Entered || !funnel.Spherical ? depth : Math.Max(depth, funnel.Mouth);
            g.Weight = RailFunnel.EaseWeight(g.Weight, target, dt);
            g.Depth = RailFunnel.EaseDepth(g.Depth, targetDepth, dt);

            // The seating test uses the eased depth, not the raw one, so a fast push still eases
            // the last few millimetres.
            if (g.Entered && g.Depth <= SeatDepth) {
                // The hands are recorded now, because Rock and Seat may run after the hand has let
                // go.
                g.ObjHand = obj.m_hand;
                g.GunHand = obj.m_hand.OtherHand;
                // A magazine well with a detent holds it there first.
                if (g.Receiver is MagWell well && well.RocksNow) {
                    Hook(obj, g);
                    return;
                }
                Seat(obj, g);
                return;
            }

            // One haptic tick per TickEvery of advance inside the mouth.
            if (g.Depth < funnel.Mouth && g.Depth < g.LastTickDepth - TickEvery) {
                g.LastTickDepth = g.Depth;
                ReloadUtil.Pulse(obj.m_hand, 0.006f, 260f, 0.12f);
            } else if (g.Depth > g.LastTickDepth + TickEvery) {
                g.LastTickDepth = g.Depth;
            }

            Vec3 radial = default(Vec3);
            Quat tilt = default(Quat);
            RailFunnel.Blend(local.Pos, local.Rot, g.Weight, g.Depth, ref radial, ref tilt);

            NoCollide(obj);
            // radial is in the seat frame, so it is turned by frame before being added to the seat
            // position.
            ReloadUtil.Drive(obj, seatPos + frame * ReloadUtil.ToUnity(radial), seatRot * ReloadUtil.ToUnity(tilt), dt);
        }

        /// <summary>The free pose in the funnel's own frame: position relative to
        /// the seat in the seat frame, rotation relative to the seat's rotation.</summary>
        private static LocalPose Local(Vector3 freePos, Quaternion freeRot, Vector3 seatPos, Quaternion seatRot, Quaternion frame)
        {
            return new LocalPose
            {
                Pos = ReloadUtil.ToCore(Quaternion.Inverse(frame) * (freePos - seatPos)),
                Rot = ReloadUtil.ToCore(Quaternion.Inverse(seatRot) * freeRot)
            };
        }

        /// <summary>The funnel an object rides into a receiver, memoised per
        /// receiver, kind and strength setting.</summary>
        private static Kickback.Core.Reload.RailFunnel FunnelFor(Receiver r, FistVR.FVRPhysicalObject obj, Vector3 seatPos, Quaternion seatRot, Quaternion frame)
        {
            // The strength setting is part of the key, so changing it builds new funnels instead
            // of reusing the old ones.
            string key = r.Id + "|" + ReloadUtil.Id(obj) + "|" + ReloadSettings.Strength;
            Kickback.Core.Reload.RailFunnel f;
            if (Funnels.TryGetValue(key, out f)) {
                return f;
            }
            // The funnel is built from whichever pose first meets this key, and it is reused for
            // every later pose with the same key.
            f = r.MakeFunnel(obj, seatPos, seatRot, frame);
            // The cache has no eviction. Once it holds more than 256 funnels it is emptied, and
            // they are rebuilt as needed.
            if (Funnels.Count > 256) {
                Funnels.Clear();
            }
            Funnels[key] = f;
            // Logged once per newly built funnel. Example: Mouth 0.035 and Range 0.12 print "mouth
            // 3.5 cm, range 12 cm".
            Plugin.Log.LogInfo($"[Reload] {key}: mouth {f.Mouth * 100.0:0.0} cm, range {f.Range * 100.0:0} cm{(f.Spherical ? ", spherical" : "")}");
            return f;
        }

        /// <summary>The funnel the first receiver of the gun that takes the object
        /// gives it, or null.</summary>
        public static Kickback.Core.Reload.RailFunnel Preview(FistVR.FVRFireArm gun, FistVR.FVRPhysicalObject obj,
            out Vector3 seatPos, out Quaternion frame)
        {
            seatPos = Vector3.zero;
            frame = Quaternion.identity;
            // This takes the first receiver whose Pose succeeds, not the nearest rail, and uses
            // the object's actual rotation. seatPos and frame mean something only when the result
            // is not null.
            foreach (Receiver r in Receiver.Of(gun)) {
                if (!r.Accepts(obj)) {
                    continue;
                }
                int n = -1;
                if (r.Pose(obj, obj.transform.rotation, ref n, out seatPos, out var fr, out frame)) {
                    return FunnelFor(r, obj, seatPos, fr, frame);
                }
            }
            return null;
        }

        /// <summary>Forgets the memoised funnels.</summary>
        public static void ClearFunnels()
        {
            Funnels.Clear();
        }

        /// <summary>True while the gun hand's palm stands on the insert's path:
        /// near the fitting's axis, from just before the seat to a little past
        /// the funnel's mouth.</summary>
        private static bool HandOnPath(FistVR.FVRViveHand gunHand, Vector3 seatPos, Quaternion frame, Kickback.Core.Reload.RailFunnel funnel)
        {
            if (gunHand == null || gunHand.PalmTransform == null) {
                return false;
            }
            Vector3 d = Quaternion.Inverse(frame) * (gunHand.PalmTransform.position - seatPos);
            float along = -d.y;  // depth below the seat
            float across = new Vector2(d.x, d.z).magnitude;
            // Example: with Mouth 0.04, a palm 3 cm below the seat and 2 cm off the axis gives
            // along 0.03, inside (-0.06, 0.10), and across 0.02, under 0.06, so it is on the path.
            return along > -GripClearance && along < (float)funnel.Mouth + GripClearance && across < GripClearance;
        }

        /// <summary>Starts the timed slide over the last of the travel into the
        /// fitting.</summary>
        private static void StartSlide(FistVR.FVRPhysicalObject mag, Guide g, LocalPose local, double inward, float dt)
        {
            g.Phase = Phase.Sliding;
            // The slide starts from the raw depth, not the eased one.
            g.SlideFrom = Math.Max(0.0, g.Funnel.Depth(local.Pos));
            g.SlideTime = RailFunnel.SlideTime(g.SlideFrom, inward);
            g.SlideElapsed = 0.0;
            Vec3 radial = default(Vec3);
            Quat tilt = default(Quat);
            // The weight is eased one more step toward full pull, at depth zero. Only the offset
            // across the axis is kept; SlideDepth supplies the travel along it.
            RailFunnel.Blend(local.Pos, local.Rot, RailFunnel.EaseWeight(g.Weight, 1.0, dt), 0.0, ref radial, ref tilt);
            g.SlideOffset = new Vector3((float)radial.X, 0f, (float)radial.Z);
            g.SlideTilt = ReloadUtil.ToUnity(tilt);
            g.ObjHand = mag.m_hand;
            g.GunHand = mag.m_hand.OtherHand;
            ReloadUtil.Pulse(mag.m_hand, 0.020f, 240f, 0.3f);
            // The first slide step runs in this same fixed step.
            Slide(mag, g);
        }

        private static void Slide(FistVR.FVRPhysicalObject mag, Guide g)
        {
            float dt = Time.fixedDeltaTime;
            g.SlideElapsed += dt;
            // If SlideTime is zero, u becomes infinite and the object seats on the first slide
            // step.
            double u = g.SlideElapsed / g.SlideTime;
            if (u >= 1.0) {
                if (g.Receiver is MagWell well && well.RocksNow) {
                    Hook(mag, g);
                    return;
                }
                Seat(mag, g);
                return;
            }
            // Posed from the object's current rotation, so the hand's rotation no longer sways the
            // seat during the slide.
            if (!g.Receiver.Pose(mag, mag.transform.rotation, ref g.Choice, out var p, out var r, out var q)) {
                Release(mag);
                return;
            }
            // The ramp falls from 1 to 0 as u rises, so the settling offset and tilt shrink
            // linearly. At u = 0.5 half the offset remains and the tilt is halfway slerped.
            float ramp = (float)(1.0 - u);
            Vector3 along = g.SlideOffset * ramp - Vector3.up * (float)RailFunnel.SlideDepth(g.SlideFrom, u);

            NoCollide(mag);
            ReloadUtil.Drive(mag, p + q * along, r * Quaternion.Slerp(Quaternion.identity, g.SlideTilt, ramp), dt);
        }

        private static void Hook(FistVR.FVRPhysicalObject mag, Guide g)
        {
            // Hooked is checked only outside the Sliding branch, so the phase must go back to
            // Guiding.
            g.Phase = Phase.Guiding;
            g.Hooked = true;
            // Both start at 18 degrees, so the first rock tick comes after 4 degrees of travel.
            g.Rock = g.LastRockTick = 18f;
            ReloadUtil.Pulse(mag.m_hand != null ? mag.m_hand : g.ObjHand, 0.015f, 200f, 0.25f);
            Rock(mag, g);
        }

        /// <summary>Holds a magazine over its well's detent and walks its tilt
        /// toward the one the hand gives it, seating it once that reaches
        /// LatchAt. False when the hold is gone and guiding carries on.</summary>
        private static bool Rock(FistVR.FVRPhysicalObject mag, Guide g)
        {
            MagWell w = (MagWell)g.Receiver;
            FistVR.FVRFireArmMagazine m = (FistVR.FVRFireArmMagazine)mag;
            float dt = Time.fixedDeltaTime;

            // With no hand on it the tilt walks to zero.
            float held = 0f;
            // While the other hand is on the path, or nothing holds the magazine, the hand's tilt
            // is ignored and the tilt walks to zero and seats it.
            if (mag.IsHeld && mag.m_hand != null && !g.AutoSlide) {
                ReloadUtil.FreePose(mag, out var freePos, out var freeRot);
                w.Pose(mag, freeRot, ref g.Choice, out var p, out var fr, out var off);
                // The hold breaks once the free pose is pulled more than 3 cm back from the seat
                // along the fitting's axis.
                if (Vector3.Dot(p - freePos, off * Vector3.up) > 0.030) {
                    return false;  // the hold is gone
                }
                held = w.HandTilt(m, freeRot);
            }
            // Example: at 300 degrees per second the tilt goes from 18 to the 1-degree latch in
            // about 0.057 s when the hand gives no tilt.
            g.Rock = Mathf.MoveTowards(g.Rock, held, RockSpeed * dt);
            // Ticks fire only while the tilt decreases. Tilting back raises Rock without moving
            // the tick reference.
            if (g.Rock < g.LastRockTick - RockTickEvery) {
                g.LastRockTick = g.Rock;
                ReloadUtil.Pulse(mag.m_hand != null ? mag.m_hand : g.ObjHand, 0.006f, 240f, 0.12f);
            }

            if (g.Rock <= LatchAt) {
                if (g.ObjHand == null) {
                    g.ObjHand = mag.m_hand;
                }
                if (g.GunHand == null && mag.m_hand != null) {
                    g.GunHand = mag.m_hand.OtherHand;
                }
                Seat(mag, g);
                return true;
            }

            w.RockPose(m, g.Rock, out var rp, out var rr);
            NoCollide(mag);
            ReloadUtil.Drive(mag, rp, rr, dt);
            return true;
        }

        private static void Seat(FistVR.FVRPhysicalObject mag, Guide g)
        {
            // The guide is removed first, so IsGuided no longer counts this object through the
            // guide during Load and after it.
            Guides.Remove(mag);

            FistVR.FVRViveHand objHand = mag.m_hand != null ? mag.m_hand : g.ObjHand;

            g.Receiver.FinalPose(mag, ref g.Choice, out var p, out var r);
            bool kept = g.Receiver.StaysInHand(mag);
            float remainder = g.Receiver.Thump(mag);
            // An object not kept in hand is stopped and made kinematic before it is moved, so no
            // leftover velocity carries it off the seat.
            if (!kept) {
                mag.RootRigidbody.velocity = Vector3.zero;
                mag.RootRigidbody.angularVelocity = Vector3.zero;
                mag.RootRigidbody.isKinematic = true;
            }
            mag.transform.position = p;
            mag.transform.rotation = r;

            // The object is placed at its final pose before Load.
            g.Receiver.Load(mag, g.Choice);

            // A receiver with a pin holds the object there for a few steps; one
            // that stays in hand settles as a ghost against the receiver.
            if (mag != null) {
                Transform anchor = g.Receiver.PinTo(mag);
                if (anchor != null) {
                    Pinned[mag] = new KeyValuePair<Transform, int>(anchor, PinSteps);
                } else if (kept) {
                    Transform root = g.Receiver.Anchor;
                    Ghosts[mag] = new Ghost {
                        From = p,
                        Since = Time.time,
                        Wall = root != null ? g.Receiver : null,
                        SeatLocal = root != null ? root.InverseTransformPoint(p) : Vector3.zero
                    };
                }
            }

            // Thump's remainder scales both seat pulses; the hand recorded as the gun hand gets
            // 0.8 of it.
            ReloadUtil.Pulse(objHand, 0.030f, 90f, remainder);
            ReloadUtil.Pulse(g.GunHand, 0.030f, 90f, remainder * 0.8f);
        }

        /// <summary>One step of a pin: holds the object on the pin's transform.
        /// Dropped when the object or pin is gone, the steps run out, or the
        /// object is picked up.</summary>
        private static void Pin(FistVR.FVRPhysicalObject obj, KeyValuePair<Transform, int> pin)
        {
            // A pin holds its object for PinSteps calls and is removed on the next call, when the
            // count is zero.
            if (obj == null || pin.Key == null || pin.Value <= 0 || obj.IsHeld) {
                Pinned.Remove(obj);
                return;
            }
            obj.transform.position = pin.Key.position;
            obj.transform.rotation = pin.Key.rotation;
            Pinned[obj] = new KeyValuePair<Transform, int>(pin.Key, pin.Value - 1);
        }

        /// <summary>Keeps a just-released object off collisions until it has moved
        /// clear of where it was let go or the time runs out, then restores its
        /// layers. While held against its receiver, the receiver may hold it back.</summary>
        private static void Haunt(FistVR.FVRPhysicalObject obj, Ghost ghost)
        {
            // A ghost ends once the object is more than 5 cm from where it was let go, or after
            // 1.5 s. Its layers then go back to Default.
            if (obj == null || Vector3.Distance(obj.transform.position, ghost.From) > GhostClear || Time.time - ghost.Since > GhostMaxTime) {
                Ghosts.Remove(obj);
                if (obj != null) {
                    obj.SetAllCollidersToLayer(false, "Default");
                }
                return;
            }
            NoCollide(obj);
            // Wall is null when the receiver had no Anchor at seating, so Blocks is only ever
            // asked about a receiver with an anchor.
            if (ghost.Wall != null && ghost.Wall.Anchor != null && obj.IsHeld && obj.m_hand != null && obj.RootRigidbody != null) {
                ReloadUtil.FreePose(obj, out var pos, out var rot);
                if (ghost.Wall.Blocks(obj, ghost.SeatLocal, ref pos)) {
                    ReloadUtil.Drive(obj, pos, rot, Time.fixedDeltaTime);
                }
            }
        }

        /// <summary>Moves the object's colliders onto the non-colliding layer.</summary>
        private static void NoCollide(FistVR.FVRPhysicalObject obj)
        {
            obj.SetAllCollidersToLayer(false, "NoCol");
        }

        /// <summary>Stops guiding the object. Unless a magazine is already in a
        /// gun, it is left as a short-lived ghost so its layers come back once
        /// it is clear.</summary>
        private static void Release(FistVR.FVRPhysicalObject obj)
        {
            Guides.Remove(obj);
            if (obj == null) {
                return;
            }
            if (obj is FistVR.FVRFireArmMagazine mag) {
                // These get no ghost, so this code never resets their layers.
                if (mag.FireArm != null || mag.IsNonPhysForLoad) {
                    return;  // the game owns it from here on
                }
            }
            // Since is backdated, so a released object stays a ghost for at most 0.25 s of the 1.5
            // s limit.
            Ghosts[obj] = new Ghost { From = obj.transform.position, Since = Time.time - GhostMaxTime + 0.25f };
        }

        /// <summary>Called when the switch, or the mod, goes off midway.</summary>
        public static void ReleaseAll()
        {
            // The keys are copied, because Release removes entries from Guides.
            foreach (FistVR.FVRPhysicalObject mag in new List<FistVR.FVRPhysicalObject>(Guides.Keys)) {
                Release(mag);
            }
            // Ghosts are left to expire, so their layers still come back.
            Pinned.Clear();
        }

        /// <summary>Steps one object; on failure logs it and lets go of everything.</summary>
        public static void Run(FistVR.FVRPhysicalObject obj)
        {
            try {
                Step(obj);
            } catch (Exception e) {
                Plugin.Log.LogError("Guided insert failed: " + e);
                // One failing object lets go of every guided object, not just the one that failed.
                ReleaseAll();
            }
        }
    }

    // After the game's own step.
    [HarmonyLib.HarmonyPatch(typeof(FistVR.FVRFireArmMagazine), "FVRFixedUpdate")]
    internal static class MagazineStepPatch
    {
        private static void Postfix(FistVR.FVRFireArmMagazine __instance)
        {
            GuidedInsert.Run(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(FistVR.FVRFireArmClip), "FVRFixedUpdate")]
    internal static class ClipStepPatch
    {
        private static void Postfix(FistVR.FVRFireArmClip __instance)
        {
            GuidedInsert.Run(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(FistVR.Speedloader), "FVRFixedUpdate")]
    internal static class SpeedloaderStepPatch
    {
        // Clears the loader's hovered cylinder while it is guided, before its own step.
        private static void Prefix(FistVR.Speedloader __instance)
        {
            if (GuidedInsert.IsGuided(__instance)) {
                // The loader's own step then sees no hovered cylinder while it is guided or
                // settling.
                HarmonyLib.Traverse.Create(__instance).Field("HoveredCylinder").SetValue(null);
            }
        }

        private static void Postfix(FistVR.Speedloader __instance)
        {
            GuidedInsert.Run(__instance);
        }
    }

    // While an object is guided, the game's own reload triggers ignore it, so
    // the guide decides when it is loaded.
    [HarmonyLib.HarmonyPatch(typeof(FistVR.FVRFireArmReloadTriggerMag), "OnTriggerEnter")]
    internal static class MagTriggerPatch
    {
        private static bool Prefix(FistVR.FVRFireArmReloadTriggerMag __instance)
        {
            // Returning false skips the game's trigger. Because IsGuided covers ghosts, this also
            // holds while an object settles.
            return !GuidedInsert.IsGuided(__instance.Magazine);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(FistVR.FVRFireArmClipTriggerClip), "OnTriggerEnter")]
    internal static class ClipTriggerPatch
    {
        private static bool Prefix(FistVR.FVRFireArmClipTriggerClip __instance)
        {
            return !GuidedInsert.IsGuided(__instance.Clip);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(FistVR.Speedloader), "OnTriggerEnter")]
    internal static class SpeedloaderTriggerPatch
    {
        private static bool Prefix(FistVR.Speedloader __instance)
        {
            return !GuidedInsert.IsGuided(__instance);
        }
    }
}
