/*
 * Guides a loose round held in one hand into a tube magazine or a chamber of the gun held in the
 * other hand. Step, which runs on the fixed time step, looks for targets that accept the round and
 * builds a rail for each: a seat point, an approach frame, a nose direction and a mouth depth.
 * Once a funnel captures the round, Step tracks its depth along that rail, eases it onto the rail
 * through Drive and hands it to Seat at the bottom. Guides, the per-gun caches and the
 * loading-gate flap states are static and shared. AfterGameFlap must run after the gate's own
 * update. Seating a round while another round sits in the same hand starts a stacked stroke for
 * that next round.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using Kickback.Core;
using Kickback.Core.Reload;
using FistVR;
using UnityEngine;

namespace Kickback.Reload {
    internal static class GuidedRounds {
        /// <summary>
        /// Seconds after the tube last took a round before another may be seated; until then a
        /// guided round is held at the mouth.
        /// </summary>
        const float PortCooldown = 0.1f;
        /// <summary>
        /// Eased depth, in metres along the rail, at or below which an entered round is seated.
        /// </summary>
        const double SeatDepth = 0.004;
        /// <summary>
        /// Depth travel between haptic ticks, 1 cm.
        /// </summary>
        const double TickEvery = 0.01;
        /// <summary>
        /// Entry and exit margins beyond the mouth form a hysteresis band: with a 0.07 mouth a
        /// round enters at 0.08 or less and leaves only past 0.09.
        /// </summary>
        const double EnterSlack = 0.01;
        const double ExitSlack = 0.02;
        /// <summary>
        /// Seconds a gun's chamber list is reused before it is read again.
        /// </summary>
        const float ChamberCacheSeconds = 2f;
        /// <summary>
        /// Distance outside the mouth at which a stacked round starts its stroke.
        /// </summary>
        const double StackArriveFrom = 0.03;
        /// <summary>
        /// Largest change per second of a stacked round's depth; at a 0.02 s step that is 0.01 per
        /// step.
        /// </summary>
        const double StackSlideSpeed = 0.5;
        /// <summary>
        /// Lever-gun geometry in the gun's local space, used by EntryOf: least sideways offset of a
        /// loading gate from the tube, cap on how far back from the gate's front the opening sits,
        /// and the placement of an estimated side opening.
        /// </summary>
        const float FlapOffAxis = 0.004f;
        const float FlapFrontInset = 0.01f;
        const float SideGateBehindPort = 0.025f;
        const float SideWall = 0.018f;
        /// <summary>
        /// Mouth depth for rounds laid into an open lever action, and the lower bound of a
        /// bolt-face chamber mouth.
        /// </summary>
        const float DropIn = 0.035f;
        /// <summary>
        /// Fraction of lever travel toward LeverAngleRange.x at which LeverOpen reports open.
        /// </summary>
        const float LeverOpenShare = 0.6f;
        /// <summary>
        /// Seconds for the gate flap to swing fully open or closed.
        /// </summary>
        const float FlapTime = 0.1f;

        /// <summary>
        /// One guide per round; presence here is what IsGuided reports.
        /// </summary>
        static readonly Dictionary<FVRFireArmRound, Guide> Guides = new Dictionary<FVRFireArmRound, Guide>();
        /// <summary>
        /// Port collider per gun found by TubeOf; an entry holding null is searched again on the
        /// next call. Each cache here is simply emptied once it grows past its bound.
        /// </summary>
        static readonly Dictionary<FVRFireArm, Collider> Ports = new Dictionary<FVRFireArm, Collider>();
        /// <summary>
        /// Chamber list per gun, paired with the Time.time it was read.
        /// </summary>
        static readonly Dictionary<FVRFireArm, KeyValuePair<float, FVRFireArmChamber[]>> Chambers = new Dictionary<FVRFireArm, KeyValuePair<float, FVRFireArmChamber[]>>();
        /// <summary>
        /// Gun-and-style keys already printed by LogStyle.
        /// </summary>
        static readonly HashSet<string> LoggedStyles = new HashSet<string>();

        /// <summary>
        /// One place a round can go: either Tube with its Port, or Chamber; Gun is set for both,
        /// and Accepts and Rail branch on which one is set.
        /// </summary>
        class Target {
            public FVRFireArm Gun;
            public FVRFireArmMagazine Tube;
            public Collider Port;
            public FVRFireArmChamber Chamber;
        }

        /// <summary>
        /// Per-round guidance. Depth is the eased distance from the seat along the rail, Weight the
        /// eased blend toward the rail pose, Entered whether the round is inside the mouth; Stack
        /// is non-null only for rounds started by StartStack.
        /// </summary>
        class Guide {
            public Target Target;
            public RailFunnel Funnel;
            public double Weight;
            public double Depth;
            public bool Entered;
            public double Length;
            public StackStroke Stack;
            /// <summary>
            /// Starting at MaxValue makes the first step inside the mouth tick.
            /// </summary>
            public double LastTickDepth = double.MaxValue;
        }

        /// <summary>
        /// Lazily yields the tube first, when the gun has one that accepts the round, then each
        /// accepting chamber in ChambersOf order; rail and funnel tests are left to the caller.
        /// </summary>
        static IEnumerable<Target> TargetsOf(FVRFireArm gun, FVRFireArmRound round) {
            var tube = TubeOf(gun, out var port);
            if (tube != null) {
                var t = new Target { Gun = gun, Tube = tube, Port = port };
                if (Accepts(t, round)) yield return t;
            }
            var chambers = ChambersOf(gun);
            for (int i = 0; i < chambers.Length; i++) {
                var t = new Target { Gun = gun, Chamber = chambers[i] };
                if (Accepts(t, round)) yield return t;
            }
        }

        public static bool IsGuided(FVRFireArmRound round) {
            return round != null && Guides.ContainsKey(round);
        }

        /// <summary>
        /// Seats a just-released guided round, drops guidance when the gun or target no longer
        /// fits, captures a new target when none is held, then advances depth along the rail and
        /// drives the round.
        /// </summary>
        public static void Step(FVRFireArmRound round) {
            Guide g;
            Guides.TryGetValue(round, out g);
            // An entered round the hand has let go of seats at once, provided the tube cooldown
            // has passed; a stacked round must also be at least 5 mm inside the mouth.
            if (g != null && g.Entered && !round.IsHeld && round.QuickbeltSlot == null
                && Accepts(g.Target, round)) {
                bool handFed = g.Stack == null || g.Depth < g.Funnel.Mouth - 0.005;
                bool tube = g.Target.Tube == null || g.Target.Tube.TimeSinceRoundInserted > PortCooldown;
                if (handFed && tube) {
                    Seat(round, g, 0);
                    return;
                }
            }

            // Eligible needs a held round, so a round dropped outside the mouth gets no gun here
            // and its guidance is released below.
            var gun = Eligible(round) ? ReloadUtil.GunInOtherHand(round.m_hand) : null;
            if (g != null && (gun != g.Target.Gun || !Accepts(g.Target, round))) {
                Release(round);
                g = null;
            }
            if (gun == null) return;

            float dt = Time.fixedDeltaTime;
            Vector3 freePos;
            Quaternion freeRot;
            ReloadUtil.FreePose(round, out freePos, out freeRot);

            // Capture: of the targets whose funnel captures the round's pose in rail coordinates,
            // the one with the smallest off-rail distance wins; its guide starts at zero weight
            // and at the current depth floored at zero.
            if (g == null) {
                double length = RoundLength(round);
                double best = double.MaxValue;
                string bestStyle = null;
                foreach (var t in TargetsOf(gun, round)) {
                    Vector3 seat;
                    Quaternion frame, seatRot;
                    double mouth;
                    string style;
                    Rail(t, freeRot, length, out seat, out frame, out seatRot, out mouth, out style);
                    var f = RailFunnel.ShellPreset(ReloadSettings.Strength, mouth);
                    var here = ReloadUtil.ToCore(Quaternion.Inverse(frame) * (freePos - seat));
                    var hereRot = ReloadUtil.ToCore(Quaternion.Inverse(seatRot) * freeRot);
                    if (!f.Captures(here, hereRot)) continue;
                    double off = f.OffRail(here);
                    if (off >= best) continue;
                    best = off;
                    g = new Guide { Target = t, Funnel = f, Length = length, Weight = 0, Depth = Math.Max(0, f.Depth(here)) };
                    bestStyle = style;
                }
                if (g == null) return;
                LogStyle(g.Target, bestStyle);
                Guides[round] = g;
                ClearHover(round);
                ReloadUtil.Pulse(round.m_hand, 0.01f, 200, 0.12f);
            }

            Vector3 seatPos;
            Quaternion frameRot, seatRot2;
            double mouthPos;
            string styleName;
            // The rail is rebuilt each step because seat, frame and roll follow the current poses
            // of the gun and the round, and lever rails also follow the lever angle.
            Rail(g.Target, freeRot, g.Length, out seatPos, out frameRot, out seatRot2, out mouthPos, out styleName);
            Vector3 localPos = Quaternion.Inverse(frameRot) * (freePos - seatPos);
            Quaternion localRot = Quaternion.Inverse(seatRot2) * freeRot;
            var p = ReloadUtil.ToCore(localPos);
            var pr = ReloadUtil.ToCore(localRot);
            var funnel = g.Funnel;

            // Leaving the funnel's release region ends guidance and restores the colliders.
            if (funnel.Releases(p, pr)) {
                Release(round);
                return;
            }

            double depthNow = funnel.Depth(p);
            double departure = Math.Max(0, depthNow);
            // False while the tube is in its cooldown, which keeps the round from passing the
            // mouth.
            bool looseTube = g.Target.Tube == null || g.Target.Tube.TimeSinceRoundInserted > PortCooldown;

            // Stacked rounds take their target depth from StackStroke given the hand's raw depth,
            // pulse whenever it returns true, and always count as entered.
            if (g.Stack != null) {
                if (g.Stack.Step(depthNow, funnel.Mouth, out departure)) ReloadUtil.Pulse(round.m_hand, 0.006f, 240, 0.12f);
                if (!looseTube) departure = funnel.Mouth;
                g.Entered = true;
            } else {
                // Otherwise the hysteresis band decides Entered; outside the mouth, or during
                // cooldown, the target depth is floored at the mouth so the round waits there.
                if (!g.Entered) {
                    if (departure <= funnel.Mouth + EnterSlack && funnel.CanEnter(p, pr)) g.Entered = true;
                } else if (departure > funnel.Mouth + ExitSlack) {
                    g.Entered = false;
                }
                departure = g.Entered && looseTube ? departure : Math.Max(departure, funnel.Mouth);
            }
            // Weight eases toward 1 once entered, otherwise toward the funnel's weight for the
            // pose; stacked rounds ease at half the rate.
            g.Weight = RailFunnel.EaseWeight(g.Weight, g.Entered ? 1 : funnel.Weight(p), g.Stack != null ? dt * 0.5 : dt);
            // Stacked depth changes by at most StackSlideSpeed·dt: at dt 0.02 a gap of 0.03 closes
            // in three steps.
            if (g.Stack != null) {
                double limit = StackSlideSpeed * dt;
                g.Depth += Math.Max(-limit, Math.Min(limit, departure - g.Depth));
            } else {
                g.Depth = RailFunnel.EaseDepth(g.Depth, departure, dt);
            }

            // Seating tests the eased depth; the hand's raw depth is passed on so a following
            // stacked round starts from it.
            if (g.Entered && looseTube && g.Depth <= SeatDepth) {
                Seat(round, g, depthNow);
                return;
            }

            // Each further centimetre inward inside the mouth pulses once; backing out by more
            // than a centimetre only moves the mark, so pushing in again ticks again.
            if (g.Depth < funnel.Mouth && g.Depth < g.LastTickDepth - TickEvery) {
                g.LastTickDepth = g.Depth;
                ReloadUtil.Pulse(round.m_hand, 0.006f, 320, 0.1f);
            } else if (g.Depth > g.LastTickDepth + TickEvery) {
                g.LastTickDepth = g.Depth;
            }
            PushFlap(g.Target, g);

            // Blend mixes the hand's local pose with the rail pose by Weight at Depth; the result
            // is mapped back to world through the seat point, frame and seat rotation after the
            // colliders are set to NoCol.
            Vec3 outPos = default(Vec3);
            Quat outRot = default(Quat);
            RailFunnel.Blend(p, pr, g.Weight, g.Depth, ref outPos, ref outRot);
            NoCollide(round);
            ReloadUtil.Drive(round, seatPos + frameRot * ReloadUtil.ToUnity(outPos),
                seatRot2 * ReloadUtil.ToUnity(outRot), dt);
        }

        /// <summary>
        /// Held in a hand, unspent, outside a quickbelt slot, with a root rigidbody, and loadable
        /// by a setting that is switched on.
        /// </summary>
        static bool Eligible(FVRFireArmRound round) {
            return round.IsHeld && round.m_hand != null && !round.IsSpent
                && round.QuickbeltSlot == null && round.RootRigidbody != null
                && ((ReloadSettings.GuidedShells && round.isMagazineLoadable)
                    || (ReloadSettings.GuidedChambering && round.isManuallyChamberable));
        }

        /// <summary>
        /// Tube targets must be the gun's current magazine, match the round type, not be full, and
        /// be drop-in loadable when attached; top-entry lever tubes also need the lever open. On
        /// lever guns with a tube, a chamber qualifies only when that tube is full, and never when
        /// the action ejects sideways.
        /// </summary>
        static bool Accepts(Target t, FVRFireArmRound round) {
            var lever = t.Gun as LeverActionFirearm;
            if (t.Tube != null) {
                if (!ReloadSettings.GuidedShells || !round.isMagazineLoadable
                    || t.Gun.Magazine != t.Tube || t.Tube.RoundType != round.RoundType || t.Tube.IsFull()
                    || (t.Tube.FireArm != null && !t.Tube.IsDropInLoadable)) return false;
                return lever == null || EntryOf(lever, t).Kind != LeverKind.Top || LeverOpen(lever);
            }
            var c = t.Chamber;
            if (!ReloadSettings.GuidedChambering || !round.isManuallyChamberable
                || c == null || !c.IsManuallyChamberable || !c.IsAccessible || c.IsFull ||
                c.RoundType != round.RoundType) return false;
            if (lever == null) return true;
            Collider port;
            var tube = TubeOf(lever, out port);
            if (tube == null) return true;
            if (EntryOf(lever, new Target { Gun = lever, Tube = tube, Port = port }).EjectsSideways) return false;
            return tube.IsFull();
        }

        /// <summary>
        /// Only tube shotguns and lever guns with an integrated magazine qualify, and only when a
        /// reload trigger for that magazine, not a clip, speed-loader or remote-chamber trigger,
        /// has a collider; that collider is the port.
        /// </summary>
        static FVRFireArmMagazine TubeOf(FVRFireArm gun, out Collider port) {
            port = null;
            if (!(gun is TubeFedShotgun) && !(gun is LeverActionFirearm)) return null;
            var mag = gun.Magazine;
            if (mag == null || !mag.IsIntegrated) return null;
            if (!Ports.TryGetValue(gun, out port) || port == null) {
                port = null;
                foreach (var trig in gun.GetComponentsInChildren<FVRFireArmMagazineReloadTrigger>()) {
                    if (trig.Magazine != mag || trig.IsClipTrigger || trig.IsSpeedloaderTrigger
                        || trig.IsRemoteGunChamber) continue;
                    port = trig.GetComponent<Collider>();
                    if (port != null) break;
                }
                if (Ports.Count > 64) Ports.Clear();
                Ports[gun] = port;
            }
            return port != null ? mag : null;
        }

        /// <summary>
        /// Includes inactive chambers; the list is read again once it is 2 s old.
        /// </summary>
        static FVRFireArmChamber[] ChambersOf(FVRFireArm gun) {
            KeyValuePair<float, FVRFireArmChamber[]> e;
            if (Chambers.TryGetValue(gun, out e) && Time.time - e.Key < ChamberCacheSeconds) return e.Value;
            if (Chambers.Count > 64) Chambers.Clear();
            var all = gun.GetComponentsInChildren<FVRFireArmChamber>(true);
            Chambers[gun] = new KeyValuePair<float, FVRFireArmChamber[]>(Time.time, all);
            return all;
        }

        /// <summary>
        /// frame has its up axis along Approach and its forward axis across it, built from gun
        /// right or, when that is parallel, gun up. seatRot faces Nose and keeps the round's own
        /// roll by projecting its up onto the plane normal to Nose, falling back to gun up, then
        /// gun right.
        /// </summary>
        static void Rail(Target t, Quaternion rot, double length, out Vector3 seat, out Quaternion frame,
                out Quaternion seatRot, out double mouth, out string style) {
            var line = t.Chamber != null ? ChamberLine(t, length) : TubeLine(t, length);
            seat = line.Seat;
            mouth = line.Mouth;
            style = line.Style;
            var gun = t.Gun.transform;
            var side = Vector3.Cross(gun.right, line.Approach);
            if (side.sqrMagnitude < 1e-6f) side = Vector3.Cross(gun.up, line.Approach);
            frame = Quaternion.LookRotation(side.normalized, line.Approach);
            var up = Vector3.ProjectOnPlane(rot * Vector3.up, line.Nose);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.ProjectOnPlane(gun.up, line.Nose);
            if (up.sqrMagnitude < 1e-6f) up = Vector3.ProjectOnPlane(gun.right, line.Nose);
            seatRot = Quaternion.LookRotation(line.Nose, up);
        }

        /// <summary>
        /// Straight rail: approach and nose share one direction and the mouth is one round length.
        /// </summary>
        static Line Coaxial(Vector3 seat, Vector3 into, double length, string style) {
            return new Line { Seat = seat, Approach = into, Nose = into, Mouth = length, Style = style };
        }

        static Line ChamberLine(Target t, double length) {
            var c = t.Chamber.transform;
            var lever = t.Gun as LeverActionFirearm;
            // For a lever gun's main chamber with both ejection path points, u is 0 with the lever
            // at LeverAngleRange.y and 1 at .x; seat and nose are interpolated between the forward
            // and rearward path points by it.
            if (lever != null && t.Chamber == lever.Chamber
                && lever.ReceiverEjectionPathForward != null && lever.ReceiverEjectionPathRearward != null) {
                var fwd = lever.ReceiverEjectionPathForward;
                var rear = lever.ReceiverEjectionPathRearward;
                float u = Mathf.InverseLerp(lever.LeverAngleRange.y, lever.LeverAngleRange.x, LeverRot(lever));
                var dir = Quaternion.Slerp(fwd.rotation, rear.rotation, u) * Vector3.forward;
                // The round comes in opposite the ejection point's offset from the rear path
                // point, with its part along the nose removed; under 5 mm the gun's up is used
                // instead.
                var rim = lever.ReceiverEjectionPoint != null
                    ? lever.ReceiverEjectionPoint.position - rear.position
                    : Vector3.zero;
                rim -= dir * Vector3.Dot(rim, dir);
                if (rim.magnitude < 0.005f) rim = Vector3.ProjectOnPlane(t.Gun.transform.up, dir);
                return new Line { Seat = Vector3.Lerp(fwd.position, rear.position, u),
                    Approach = -rim.normalized, Nose = dir, Mouth = DropIn, Style = "chamber, laid into the open action" };
            }
            // A chamber under a bolt handle root rides the bolt and is approached sideways,
            // opposite the ejection point's offset across the bore, or 3 cm along gun right. Mouth
            // is that offset plus 1 cm, clamped to 0.035–0.08: a 5 cm offset gives 0.06. Other
            // chambers are entered straight from behind.
            var bolt = t.Gun as BoltActionRifle;
            var head = bolt != null && bolt.BoltHandle != null ? bolt.BoltHandle.BoltActionHandleRoot : null;
            if (head == null || !c.IsChildOf(head)) return Coaxial(c.position, c.forward, length, "chamber, from behind");
            var away = bolt.EjectionPos != null ? bolt.EjectionPos.position - c.position : t.Gun.transform.right;
            away -= c.forward * Vector3.Dot(away, c.forward);
            if (away.magnitude < 0.005f) away = t.Gun.transform.right * 0.03f;
            return new Line { Seat = c.position, Approach = -away.normalized, Nose = c.forward, Mouth = Mathf.Clamp(away.magnitude + 0.01f, DropIn, 0.08f), Style = "chamber on the bolt, from the ejection side" };
        }

        /// <summary>
        /// The seat is the port centre unless the display bullets and their start positions, read
        /// by reflection, line up. Then it is the display column's end nearer the port, and the
        /// approach runs toward the other end when that points forward along the gun.
        /// </summary>
        static Line TubeLine(Target t, double length) {
            var tf = t.Gun.transform;
            var port = t.Port.bounds.center;
            var approach = tf.forward;
            var seat = port;
            var gate = false;
            var m = t.Tube.DisplayBullets;
            var o = Traverse.Create(t.Tube).Field("m_DisplayStartPositions").GetValue<Vector3[]>();
            if (m != null && m.Length > 0 && m[0] != null && o != null && o.Length == m.Length) {
                var r = m[0].transform.parent;
                var a = r.TransformPoint(o[0]);
                var b = r.TransformPoint(o[o.Length - 1]);
                seat = (a - port).sqrMagnitude <= (b - port).sqrMagnitude ? a : b;
                gate = true;
                var axis = (a == seat ? b : a) - seat;
                if (axis.sqrMagnitude > 1e-6f && Vector3.Dot(axis, tf.forward) > 0) approach = axis.normalized;
            }
            // Front-loaded lever tubes are approached rearward with the nose forward, seated at
            // the display end or half a round length behind the port; top entry follows the lower
            // receiver path from rear to front when that points forward.
            var lever = t.Gun as LeverActionFirearm;
            if (lever == null) return Coaxial(seat, approach, length, "tube, from behind");
            var nose = tf.forward;
            var e = EntryOf(lever, t);
            switch (e.Kind) {
                case LeverKind.Front:
                    return new Line { Seat = gate ? seat : port - nose * (float)length / 2, Approach = -nose,
                        Nose = nose, Mouth = length, Style = e.Style };
                case LeverKind.Top: {
                    var e1 = lever.ReceiverLowerPathForward;
                    var e2 = lever.ReceiverLowerPathRearward;
                    var topPath = e1 != null && e2 != null ? e1.position - e2.position : Vector3.zero;
                    var topApproach = topPath.sqrMagnitude > 1e-6f && Vector3.Dot(topPath, nose) > 0
                        ? topPath.normalized : approach;
                    return new Line { Seat = gate ? seat : e1 != null ? e1.position : seat, Approach = topApproach,
                        Nose = topApproach, Mouth = length, Style = e.Style };
                }
            }
            // Gate and side entries: AngledEntry.Solve takes the opening in world space, the inner
            // point, gun forward and the outward direction, and returns the seat and the direction
            // used as both approach and nose; its depth output is unused here.
            var into = gate ? seat : t.Tube.transform.position;
            Vec3 entrySeat = default(Vec3), entryDir = default(Vec3);
            double entryDepth = 0;
            AngledEntry.Solve(ReloadUtil.ToCore(tf.TransformPoint(e.OpeningLocal)), ReloadUtil.ToCore(into),
                ReloadUtil.ToCore(nose), ReloadUtil.ToCore(tf.TransformDirection(e.OutwardLocal)), length,
                ref entrySeat, ref entryDir, ref entryDepth);
            var entry = ReloadUtil.ToUnity(entryDir);
            return new Line { Seat = ReloadUtil.ToUnity(entrySeat), Approach = entry, Nose = entry,
                Mouth = length, Style = e.Style };
        }

        /// <summary>
        /// Seat is the rail's end, Approach the travel direction into it, Nose the way the round
        /// faces there, Mouth the depth at which it counts as inside, Style the text LogStyle
        /// prints.
        /// </summary>
        struct Line { public Vector3 Seat, Approach, Nose; public double Mouth; public string Style; }
        enum LeverKind { Front, Gate, Side, Top }

        /// <summary>
        /// How a lever gun's tube is entered; OpeningLocal and OutwardLocal are in the gun's local
        /// space, and only Gate and Side set an opening.
        /// </summary>
        class LeverEntry {
            public LeverKind Kind;
            public Vector3 OpeningLocal;
            public Vector3 OutwardLocal;
            public bool EjectsSideways;
            public Winchester1873LoadingGate Gate;
            public string Style;
        }

        static readonly Dictionary<FVRFireArm, LeverEntry> Entries = new Dictionary<FVRFireArm, LeverEntry>();
        /// <summary>
        /// Reflection accessor for the lever's current rotation, compared against LeverAngleRange.
        /// </summary>
        static readonly AccessTools.FieldRef<LeverActionFirearm, float> LeverRot =
            AccessTools.FieldRefAccess<LeverActionFirearm, float>("m_curLeverRot");

        /// <summary>
        /// Cached per gun using the port and tube of the first target passed in; kinds are tried in
        /// the order Front, Gate, Side, Top.
        /// </summary>
        static LeverEntry EntryOf(LeverActionFirearm lever, Target t) {
            LeverEntry e;
            if (Entries.TryGetValue(lever, out e) && e != null) return e;
            if (Entries.Count > 64) Entries.Clear();
            var tf = lever.transform;
            var port = t.Port.bounds.center;
            var local = tf.InverseTransformPoint(port);
            e = new LeverEntry();
            var rim = lever.ReceiverEjectionPoint != null && lever.ReceiverEjectionPathRearward != null
                ? tf.InverseTransformPoint(lever.ReceiverEjectionPoint.position) - tf.InverseTransformPoint(lever.ReceiverEjectionPathRearward.position)
                : Vector3.zero;
            // Sideways means the ejection point's offset from the rear path point is mostly along
            // local x and over 5 mm.
            e.EjectsSideways = Mathf.Abs(rim.x) > Mathf.Abs(rim.y) && Mathf.Abs(rim.x) > 0.005f;
            var muzzle = lever.GetMuzzle();
            if (muzzle != null && lever.Chamber != null) {
                // Front when the port lies more than halfway from chamber to muzzle: chamber z 0.1
                // and muzzle z 0.7 need port z past 0.4.
                float chamber = tf.InverseTransformPoint(lever.Chamber.transform.position).z;
                float mouthFront = tf.InverseTransformPoint(muzzle.position).z - chamber;
                if (mouthFront > 0.05f && local.z - chamber > 0.5f * mouthFront) {
                    e.Kind = LeverKind.Front;
                    e.Style = "tube, from the front";
                    return Entries[lever] = e;
                }
            }
            var mouth = tf.InverseTransformPoint(t.Tube.transform.position);
            var gate = lever.GetComponentInChildren<Winchester1873LoadingGate>(true);
            var gateMesh = gate != null && gate.LoadingGateObject != null ? gate.LoadingGateObject.GetComponentInChildren<MeshFilter>() : null;
            // The gate mesh's eight bound corners are taken into gun space; a gate counts when its
            // centre is at least 4 mm across from the tube. The opening sits at its outer edge and
            // mid height, set back from the front by the lesser of 1 cm and 30% of its length: a 2
            // cm gate gives 6 mm.
            if (gateMesh != null && gateMesh.sharedMesh != null) {
                var m = gateMesh.sharedMesh.bounds;
                var min = Vector3.one * float.MaxValue;
                var max = Vector3.one * float.MinValue;
                for (int k = 0; k < 8; k++) {
                    var corner = m.center + Vector3.Scale(m.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    var p = tf.InverseTransformPoint(gateMesh.transform.TransformPoint(corner));
                    min = Vector3.Min(min, p);
                    max = Vector3.Max(max, p);
                }
                float across = (min.x + max.x) / 2 - mouth.x;
                if (Mathf.Abs(across) >= FlapOffAxis) {
                    float capIn = Mathf.Min(FlapFrontInset, 0.3f * (max.z - min.z));
                    e.Kind = LeverKind.Gate;
                    e.Gate = gate;
                    e.OutwardLocal = across > 0 ? Vector3.right : Vector3.left;
                    e.OpeningLocal = new Vector3(across > 0 ? max.x : min.x, (min.y + max.y) / 2, max.z - capIn);
                    e.Style = "tube, through the loading gate";
                    return Entries[lever] = e;
                }
            }
            // Estimated opening: at the tube's x and the port's height, 2.5 cm behind the port,
            // pushed 1.8 cm out on the ejection side.
            if (e.EjectsSideways) {
                e.Kind = LeverKind.Side;
                e.OutwardLocal = rim.x > 0 ? Vector3.right : Vector3.left;
                e.OpeningLocal = new Vector3(mouth.x, local.y, local.z - SideGateBehindPort) + e.OutwardLocal * SideWall;
                e.Style = "tube, through the side (gate position estimated)";
                return Entries[lever] = e;
            }
            // Top entry leaves OpeningLocal at zero.
            e.Kind = LeverKind.Top;
            e.OutwardLocal = Vector3.up;
            e.Style = "tube, from above into the open action and forward";
            return Entries[lever] = e;
        }

        static bool LeverOpen(LeverActionFirearm lever) {
            return Mathf.InverseLerp(lever.LeverAngleRange.y, lever.LeverAngleRange.x, LeverRot(lever)) >= LeverOpenShare;
        }

        /// <summary>
        /// Only lever guns whose entry found a loading gate. The requested opening ramps over 2 cm
        /// of depth, closed 5 mm outside the mouth and full 15 mm inside: with a 0.07 mouth, depth
        /// 0.065 asks for 0.5.
        /// </summary>
        static void PushFlap(Target t, Guide g) {
            if (t.Tube == null) return;
            var lever = t.Gun as LeverActionFirearm;
            LeverEntry e;
            if (lever == null || !Entries.TryGetValue(lever, out e) || e == null || e.Gate == null) return;
            FlapState f;
            if (!Flaps.TryGetValue(e.Gate, out f)) {
                if (Flaps.Count > 32) Flaps.Clear();
                Flaps[e.Gate] = f = new FlapState();
            }
            double reach = g.Funnel.Mouth;
            f.Target = Mathf.Clamp01((float)((reach + 0.005 - g.Depth) / 0.02));
            f.Touched = Time.time;
        }

        static readonly Dictionary<Winchester1873LoadingGate, FlapState> Flaps = new Dictionary<Winchester1873LoadingGate, FlapState>();
        static readonly AccessTools.FieldRef<Winchester1873LoadingGate, float> FlapGameOpen = AccessTools.FieldRefAccess<Winchester1873LoadingGate, float>("curRot");

        /// <summary>
        /// Open is the applied opening from 0 to 1, Target what guidance asks for, Touched the last
        /// Time.time PushFlap ran.
        /// </summary>
        class FlapState { public float Open, Target, Touched; }

        /// <summary>
        /// Runs at the end of the gate's Update: while a round has been near the opening,
        /// the loading gate is held open at least as far as the guidance asks.
        /// </summary>
        public static void AfterGameFlap(Winchester1873LoadingGate gate) {
            FlapState f;
            if (gate.LoadingGateObject == null || !Flaps.TryGetValue(gate, out f)) return;
            // A gate not pushed for 50 ms is asked to close; Open then moves toward Target at one
            // full swing per FlapTime.
            if (Time.time - f.Touched > 0.05f) f.Target = 0;
            f.Open = Mathf.MoveTowards(f.Open, f.Target, Time.deltaTime / FlapTime);
            // The game's own gate rotation, doubled and clamped, is compared, and the larger
            // opening wins, so guidance can only open the gate further.
            float game = Mathf.Clamp01(FlapGameOpen(gate) * 2);
            float o = Mathf.Max(f.Open, game);
            gate.LoadingGateObject.localEulerAngles = new Vector3(0, Mathf.Lerp(gate.LoadingGateRotRange.x, gate.LoadingGateRotRange.y, o), 0);
            // The state is dropped once the flap has fully closed with nothing asking.
            if (f.Open <= 0 && f.Target <= 0) Flaps.Remove(gate);
        }

        /// <summary>
        /// Logs each gun-and-style pair once; the set is emptied past 256 entries.
        /// </summary>
        static void LogStyle(Target t, string style) {
            if (style == null) return;
            var key = ReloadUtil.Id(t.Gun) + "|" + style;
            if (LoggedStyles.Count > 256) LoggedStyles.Clear();
            if (LoggedStyles.Add(key)) Plugin.Log.LogInfo("[Reload] " + ReloadUtil.Id(t.Gun) + ": rounds go into the " + style);
        }

        /// <summary>
        /// Measures along the round's local z the bounds of the first mesh filter that has a mesh;
        /// outside 1–20 cm, or with no mesh, 0.07 is used.
        /// </summary>
        static double RoundLength(FVRFireArmRound round) {
            var root = round.transform;
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var f in round.GetComponentsInChildren<MeshFilter>()) {
                var sm = f.sharedMesh;
                if (sm == null) continue;
                var m = root.worldToLocalMatrix * f.transform.localToWorldMatrix;
                var b = sm.bounds;
                for (int k = 0; k < 8; k++) {
                    var corner = b.center + Vector3.Scale(b.extents, new Vector3((k & 1) == 0 ? -1 : 1, (k & 2) == 0 ? -1 : 1, (k & 4) == 0 ? -1 : 1));
                    var p = m.MultiplyPoint3x4(corner);
                    lo = Mathf.Min(lo, p.z);
                    hi = Mathf.Max(hi, p.z);
                }
                break;
            }
            float extent = hi - lo;
            return extent > 0.01f && extent < 0.2f ? extent : 0.07;
        }

        /// <summary>
        /// Both hands are read before the round is handed off and destroyed, and the guide is
        /// removed first. A chamber is filled before any proxy cycle, a tube after it. A different
        /// eligible round then in the hand starts a stacked stroke from handDepth.
        /// </summary>
        static void Seat(FVRFireArmRound round, Guide g, double handDepth) {
            var hand = round.m_hand;
            var other = hand != null ? hand.OtherHand : null;
            Guides.Remove(round);
            if (g.Target.Chamber != null) {
                round.Chamber(g.Target.Chamber, true);
                if (round.ProxyRounds.Count > 0 && round.m_hand != null)
                    round.CycleToProxy(true, false);
            } else {
                if (round.ProxyRounds.Count > 0 && round.m_hand != null)
                    round.CycleToProxy(true, false);
                g.Target.Tube.AddRound(round, true, true, true);
            }
            round.ForceBreakInteraction();
            UnityEngine.Object.Destroy(round.gameObject);
            ReloadUtil.Pulse(hand, 0.02f, 160, 0.4f);
            ReloadUtil.Pulse(other, 0.02f, 160, 0.3f);
            var next = hand != null ? hand.CurrentInteractable as FVRFireArmRound : null;
            if (next != null && next != round && Eligible(next))
                StartStack(next, g, handDepth);
        }

        /// <summary>
        /// Reuses the previous target and funnel when they still accept the new round; otherwise
        /// picks the nearest target within 1.25 times its funnel's range, with no capture test, and
        /// takes the start depth from it. The guide starts entered, 3 cm outside the mouth.
        /// </summary>
        static void StartStack(FVRFireArmRound next, Guide last, double handDepth) {
            double length = RoundLength(next);
            Vector3 pos;
            Quaternion rot;
            ReloadUtil.FreePose(next, out pos, out rot);
            Target chosen = null;
            RailFunnel cf = null;
            if (Accepts(last.Target, next)) {
                chosen = last.Target;
                cf = last.Funnel;
            } else {
                double best = double.MaxValue;
                foreach (var t in TargetsOf(last.Target.Gun, next)) {
                    Vector3 seat;
                    Quaternion frame, seatRot;
                    double mouth;
                    string style;
                    Rail(t, rot, length, out seat, out frame, out seatRot, out mouth, out style);
                    var f = RailFunnel.ShellPreset(ReloadSettings.Strength, mouth);
                    var here = ReloadUtil.ToCore(Quaternion.Inverse(frame) * (pos - seat));
                    double off = f.OffRail(here);
                    if (off >= best || off > f.Range * 1.25) continue;
                    best = off;
                    chosen = t; cf = f;
                    handDepth = f.Depth(here);
                    LogStyle(t, style);
                }
            }
            if (chosen == null) return;
            Guides[next] = new Guide { Target = chosen, Funnel = cf, Length = length, Weight = 0,
                Depth = cf.Mouth + StackArriveFrom, Entered = true, Stack = new StackStroke(handDepth) };
            ClearHover(next);
            NoCollide(next);
        }

        /// <summary>
        /// Guided rounds sit on the NoCol layer; Release puts them back on Default.
        /// </summary>
        static void NoCollide(FVRFireArmRound round) {
            round.SetAllCollidersToLayer(false, "NoCol");
        }

        static void ClearHover(FVRFireArmRound round) {
            Traverse.Create(round).Field("m_hoverOverReloadTrigger").SetValue(null);
            round.HoveredOverChamber = null;
        }

        /// <summary>
        /// Colliders are restored only while the round's object still exists.
        /// </summary>
        static void Release(FVRFireArmRound round) {
            Guides.Remove(round);
            if (round != null && round.gameObject != null)
                round.SetAllCollidersToLayer(false, "Default");
        }

        public static void ReleaseAll() {
            // Keys are copied because Release removes entries from Guides.
            foreach (var round in new List<FVRFireArmRound>(Guides.Keys)) Release(round);
        }

        /// <summary>
        /// Keeps the hovered reload trigger and chamber fields cleared for a guided round before
        /// the game's own step.
        /// </summary>
        public static void BeforeGameStep(FistVR.FVRFireArmRound round) {
            if (IsGuided(round)) ClearHover(round);
        }
    }
}
