/*
 * Replaces vanilla recoil on supported firearms with a per-gun recoil simulation. Each Driver sits
 * in the static Drivers map under its gun's instance ID and owns a GunModel built from the gun and
 * a RecoilSim seeded per gun. TryTakeShot handles one shot: it resolves the round into a loading
 * and recoil curve, creates the driver on first use, rebuilds the hold from hands, shoulder and
 * bipod, applies posture and settings, and fires the simulation. BeforeFollow feeds hand motion,
 * advances the simulation and writes the result into the RecoilingPoseHolder. ApplyBipod and
 * AfterFollow hand the offset and velocities to the bipod and rigidbody, and Prune removes drivers
 * for guns put down or left settled.
 */
using System;
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace Kickback
{
    internal class Driver
    {
        /// <summary>
        /// One driver per gun instance ID; entries stay until Prune or ResetAll removes them.
        /// </summary>
        private static readonly Dictionary<int, Driver> Drivers = new Dictionary<int, Driver>();
        public static bool IsHandgun(FVRFireArm gun)
        {
            return gun is Handgun || gun is Revolver || gun is SingleActionRevolver || gun is Derringer;
        }

        // The shapes Kickback knows how to simulate; everything else keeps vanilla recoil.
        public static bool Handles(FVRFireArm gun)
        {
            return IsHandgun(gun) || gun is ClosedBoltWeapon || gun is OpenBoltReceiver || gun is BoltActionRifle || gun is TubeFedShotgun || gun is LeverActionFirearm || gun is BreakActionWeapon || gun is RevolvingShotgun || gun is RollingBlock;
        }

        /// <summary>
        /// Returns null for a gun that has no driver yet.
        /// </summary>
        public static Driver For(FVRFireArm gun)
        {
            Driver d;
            Drivers.TryGetValue(gun.GetInstanceID(), out d);
            return d;
        }

        // How the off hand supports the gun.
        private enum Support
        {
            None,
            Cup,
            Grab
        }

        /// <summary>
        /// Keys built in UpdateHold are never negative, so -1 makes the first UpdateHold always
        /// build a hold.
        /// </summary>
        private int _holdKey = -1;
        private string _holdName = "";
        private readonly FVRFireArm _gun;
        private readonly GunModel _model;
        private readonly Kickback.Core.RecoilSim _sim;
        /// <summary>
        /// The holder's rest position, captured once at creation; ApplyHolder rebuilds the vanilla
        /// pose from it every frame.
        /// </summary>
        private readonly Vector3 _holderRestPos;
        private float _idleTime;
        private Kickback.Core.HoldSpec _baseHold;
        private bool _shouldered;
        /// <summary>
        /// Set when the mechanism is enabled but the driver was made without a curve, as Ensure
        /// does; the next shot then builds the mechanism.
        /// </summary>
        private bool _mechanismPending;
        private Vector3 _lastHandVel, _lastHandAngVel, _handAcc, _handAngAcc;
        private bool _hasHandVel;

        /// <summary>
        /// Cutoff of the low-pass filter in FeedHand; the two limits below cap the filtered linear
        /// and angular accelerations.
        /// </summary>
        private const float HeftFilterHz = 15f;
        private const float MaxHandAcc = 80f;
        private const float MaxHandAngAcc = 400f;

        private static bool HeftOn { get { return Settings.Enabled && Settings.HeftScale > 0f; } }

        private Driver(FVRFireArm gun, Vector3 holderRestPos, Kickback.Core.Loading firstLoad, Kickback.Core.RecoilCurve firstCurve)
        {
            _gun = gun;
            _holderRestPos = holderRestPos;
            _model = GunModel.Build(gun);
            if (Settings.MechanismEnabled && firstCurve != null) _model.Spec.Mechanism = GunModel.BuildMechanism(gun, _model.Spec, firstLoad, firstCurve);
            else _mechanismPending = Settings.MechanismEnabled;
            // XOR-ing the instance ID with the tick count gives each driver its own random seed.
            _sim = new Kickback.Core.RecoilSim(_model.Spec, Settings.CurrentHold(), gun.GetInstanceID() ^ Environment.TickCount);
            Kickback.Core.Mechanism mech = _model.Spec.Mechanism;
            Plugin.Log.LogInfo("Kickback driving " + _model.Spec.Name + ": mass " + _model.Spec.Mass.ToString("0.00") + " kg (" + _model.MassSource + "), "
                + "grip " + _model.GripSource + ", bore " + _model.Spec.BoreOrigin + ", CoM " + _model.Spec.CenterOfMass + ", roll lean " + _model.Spec.KickRollBias.ToString("0.00") + ", "
                + (mech == null ? "no mechanism" : mech.Kind + " " + mech.Mass.ToString("0.000") + " kg over " + (mech.Travel * 1000).ToString("0") + " mm, spring " + mech.SpringPreload.ToString("0") + " N + " + mech.SpringRate.ToString("0") + " N/m"));
        }

        // The per-shot entry point. Returns false to leave the shot to vanilla.
        public static bool TryTakeShot(FVRFireArm gun)
        {
            // If any of these checks fails, the shot goes to vanilla: Kickback disabled,
            // unsupported gun, no pose holder, or no hand holding the gun.
            if (!Settings.Enabled || !Handles(gun) || gun.RecoilingPoseHolder == null || gun.m_hand == null) return false;
            RoundInfo round = Rounds.ThisFrame(gun);
            if (!round.Known) return false;
            Kickback.Core.Loading load = Calibers.ToLoading(round);
            // The bullet's travel is the barrel length less 1 cm, with a floor of 2 cm; a 0.10 m
            // barrel gives 0.09 m.
            double shotLength = Math.Max(0.02, round.BarrelLength - 0.01);
            Kickback.Core.RecoilCurve curve = Kickback.Core.Ballistics.Solve(load, shotLength, load.MuzzleVelocity);
            Driver d = For(gun) ?? Create(gun, load, curve);
            // A driver made without a curve gets its mechanism from this shot's loading and curve.
            if (d._mechanismPending) { d._model.Spec.Mechanism = GunModel.BuildMechanism(gun, d._model.Spec, load, curve); d._mechanismPending = false; }
            d.UpdateHold();
            PostureScore.Result q = Settings.PostureEnabled ? PostureScore.Measure(gun, d._shouldered) : new PostureScore.Result { Quality = 1f, ArmLine = 1f, Cant = 1f, Gaze = 1f };
            double instability;
            // Posture adjusts the base hold by the measured quality and reports an instability
            // that sets the shake below.
            d._sim.SetHold(Kickback.Core.Posture.Apply(d._baseHold, d._model.Spec, q.Quality, out instability));
            Settings.ReportPosture(q.Quality);
            d._sim.ShotVariation = Settings.WobbleScale;
            d._sim.BurstWalk = Settings.WalkScale;
            d._sim.PostureShake = Settings.ShakeScale * instability;
            // The curve is scaled by the kick setting times the gun's reduction factor; Scaled
            // passes it through untouched when that product is one.
            d._sim.Fire(Scaled(curve, Settings.KickScale * gun.GetReductionFactor()));
            // A shot restarts the idle timer that Prune uses.
            d._idleTime = 0;
            ShotLog.Note(gun, d._model, load, curve, d._holdName + " " + q);
            Readout.Shot(gun, d._model, load, curve, q.Quality, d._holdName);
            return true;
        }

        private static Driver Create(FVRFireArm gun, Kickback.Core.Loading load, Kickback.Core.RecoilCurve curve)
        {
            Vector3 restPos = RecoilState.HolderRestPosition(gun);
            // The holder is put back at its rest pose with no rotation before the driver is built
            // around it.
            gun.RecoilingPoseHolder.localPosition = restPos;
            gun.RecoilingPoseHolder.localRotation = Quaternion.identity;
            Driver d = new Driver(gun, restPos, load, curve);
            Drivers[gun.GetInstanceID()] = d;
            return d;
        }

        // Hefting keeps a gun awake while it is held and idle, so its hands visibly weigh it.
        public static Driver Ensure(FVRFireArm gun)
        {
            if (!HeftOn || !Handles(gun) || gun.RecoilingPoseHolder == null || gun.m_hand == null || !gun.IsHeld) return null;
            // Ensure passes no loading or curve, so the mechanism waits for the first shot. Create
            // stores the new driver under the gun's ID, replacing any entry already there.
            Driver d = Create(gun, null, null);
            d.UpdateHold();
            // Hefting uses the bare hold, with no posture adjustment.
            d._sim.SetHold(d._baseHold);
            return d;
        }

        // Supports are declared at their own contacts, so their offsets already carry the grip geometry. Returns false when the hold has not changed.
        private bool UpdateHold()
        {
            Support kind = Support.None;
            Transform supportPalm = null;
            FVRAlternateGrip grip = _gun.AltGrip;
            if (grip != null && grip.m_hand != null) { kind = Support.Grab; supportPalm = grip.m_hand.PalmTransform; }
            else if (_gun.IsTwoHandStabilized() && _gun.m_hand.OtherHand != null) { kind = Support.Cup; supportPalm = _gun.m_hand.OtherHand.PalmTransform; }
            bool shouldered = _gun.IsShoulderStabilized() && _gun.StockPos != null;
            bool bipod = _gun.Bipod != null && _gun.Bipod.IsBipodActive;
            // Packs the hold into one number: support kind in the hundreds, shoulder in the tens,
            // bipod in the ones. A cupped, shouldered gun without a bipod gives 110, and a gripped
            // gun on a bipod gives 201.
            int key = (int)kind * 100 + (shouldered ? 10 : 0) + (bipod ? 1 : 0);
            if (key == _holdKey) return false;
            _holdKey = key;

            var contacts = new List<Kickback.Core.Contact>();
            var labels = new List<string> { "hand" };
            if (kind != Support.None && supportPalm != null)
            {
                // Contact points are made grip-relative in gun space by PointOf, and the wrist
                // setting scales the support's stiffness.
                Kickback.Core.Contact c = (kind == Support.Grab ? Kickback.Core.References.SupportGrab : Kickback.Core.References.SupportCup).At(PointOf(supportPalm.position));
                c.LinearStiffness *= Settings.WristScale;
                c.AngularStiffness *= Settings.WristScale;
                c.ReturnDamping = Settings.ReturnDamping(c.ReturnDamping);
                contacts.Add(c);
                labels.Add(kind == Support.Grab ? "support" : "cup");
            }
            if (shouldered)
            {
                contacts.Add(Kickback.Core.References.Shoulder.At(PointOf(_gun.StockPos.position)));
                labels.Add("shoulder");
            }
            if (bipod)
            {
                Kickback.Core.Contact c = Kickback.Core.References.Bipod.At(PointOf(_gun.Bipod.transform.position));
                // The bipod is preloaded with half the gun's weight; a 4 kg gun gives 0.5 × 4 ×
                // 9.81 = 19.62 N.
                c.Preload = 0.5 * _model.Spec.Mass * 9.81;
                contacts.Add(c);
                labels.Add("bipod");
            }

            _baseHold = Settings.CurrentHold().With(contacts.ToArray());
            // TorsoTwist's sign follows the holding hand: +1 for right, -1 for left.
            _baseHold.TorsoTwist = _gun.m_hand.IsThisTheRightHand ? 1 : -1;
            _shouldered = shouldered;
            _holdName = string.Join("+", labels.ToArray());
            return true;
        }

        private Kickback.Core.Vec3 PointOf(Vector3 world)
        {
            // Measures a gun-local point from the grip, then converts it to the core's axes.
            return Frames.ToCore(_gun.transform.InverseTransformPoint(world) - _model.GripLocal);
        }

        // Scales the recoil curve, keeping it as it is when the scale is effectively one.
        private static Kickback.Core.RecoilCurve Scaled(Kickback.Core.RecoilCurve c, float scale)
        {
            return Math.Abs(scale - 1f) < 0.0001f ? c : c.Scaled(scale);
        }

        public void BeforeFollow(float dt)
        {
            // With heft on, the hold is rechecked every frame, and SetHold runs only when the hold
            // key changed.
            if (HeftOn && _gun.m_hand != null && UpdateHold()) _sim.SetHold(_baseHold);
            FeedHand(dt);
            _sim.Advance(dt);
            ApplyHolder();
            // Impacts gathered during this step are drained once and passed to both Feel and
            // Readout.
            List<Kickback.Core.RecoilSim.Impact> impacts = _sim.DrainImpacts();
            Feel.Play(_gun, impacts, _shouldered);
            Readout.Track(_gun, _sim, impacts);
        }

        // Heft is the hand's own motion in the gun's frame: controller velocity differentiated with a low-pass filter. Bipoded guns skip it.
        private void FeedHand(float dt)
        {
            FVRViveHand hand = _gun.m_hand;
            bool bipoded = _gun.Bipod != null && _gun.Bipod.IsBipodActive;
            // With heft off, no hand or rig, or a planted bipod, hand motion is zeroed and the
            // velocity history dropped. The next active frame then starts from zero acceleration
            // instead of differencing against a stale velocity.
            if (!HeftOn || hand == null || hand.WholeRig == null || bipoded)
            {
                _sim.SetHandMotion(Kickback.Core.Vec3.Zero, Kickback.Core.Vec3.Zero);
                _hasHandVel = false;
                return;
            }
            Vector3 vel = hand.Input.VelLinearLocal, angVel = hand.Input.VelAngularLocal;
            if (_hasHandVel)
            {
                // Exponential smoothing factor for this frame. At 90 Hz (dt ≈ 0.0111 s), k = 1 −
                // e^(−1.047) ≈ 0.65, so each frame moves about two thirds of the way toward the
                // new finite-difference acceleration.
                float k = 1f - Mathf.Exp(-dt * 2f * Mathf.PI * HeftFilterHz);
                _handAcc += ((vel - _lastHandVel) / dt - _handAcc) * k;
                _handAngAcc += ((angVel - _lastHandAngVel) / dt - _handAngAcc) * k;
            }
            else _handAcc = _handAngAcc = Vector3.zero;
            _lastHandVel = vel; _lastHandAngVel = angVel; _hasHandVel = true;

            // The accelerations go from the rig's local frame to world and are capped at 80 and
            // 400. They are then rotated into the gun's frame with the simulated recoil rotation
            // taken back out.
            Vector3 accRig = Vector3.ClampMagnitude(hand.WholeRig.TransformDirection(_handAcc), MaxHandAcc);
            Vector3 angRig = Vector3.ClampMagnitude(hand.WholeRig.TransformDirection(_handAngAcc), MaxHandAngAcc);
            Quaternion toGun = Quaternion.Inverse(_gun.transform.rotation * Quaternion.Inverse(Frames.RotationToUnity(_sim.Rotation)));
            float scale = Settings.HeftScale;
            _sim.SetHandMotion(Frames.ToCore(toGun * accRig) * scale, Frames.ToCore(toGun * angRig) * scale);
        }

        // A kicked body tips, so a planted bipod tips with it: the bipod's recoil factor grows by the backward recoil offset.
        public void ApplyBipod()
        {
            FVRFireArmBipod b = _gun.Bipod;
            if (b == null || !b.IsBipodActive) return;
            // A backward offset has negative z in Unity axes, so it raises RecoilFactor; the
            // factor is added to, not set.
            b.RecoilFactor += -Frames.ToUnity(_sim.Offset).z;
        }

        // Real impulse on the body: the simulated velocities are added to the gun's rigidbody.
        public void AfterFollow()
        {
            Rigidbody rb = _gun.RootRigidbody;
            if (rb == null) return;
            // The reverse of the FeedHand frame change: core vectors are turned into Unity axes,
            // then into world space.
            Quaternion toWorld = _gun.transform.rotation * Quaternion.Inverse(Frames.RotationToUnity(_sim.Rotation));
            rb.angularVelocity += toWorld * Frames.ToUnity(_sim.AngularVelocity);
            rb.velocity += toWorld * Frames.ToUnity(_sim.Velocity);
        }

        // The holder's parent is the hand controller, so the rest pose is rebuilt from the weapon rather than overwritten: the value written last frame is the parent's own input and must never be read back. The recoil offset and rotation are applied about the grip.
        public void ApplyHolder()
        {
            Transform h = _gun.RecoilingPoseHolder;
            Transform gunTf = _gun.transform;
            Transform controller = h.parent;
            Vector3 vanillaPos;
            Quaternion vanillaRot;
            RecoilState.VanillaHolderPose(_gun, _holderRestPos, out vanillaPos, out vanillaRot);
            // The vanilla pose is given in the controller's space and is converted here into
            // gun-local space.
            Vector3 gunPos = gunTf.InverseTransformPoint(controller.TransformPoint(vanillaPos));
            Quaternion gunRot = Quaternion.Inverse(gunTf.rotation) * controller.rotation * vanillaRot;

            Vector3 grip = _model.GripLocal;
            Vector3 offset = Frames.ToUnity(_sim.Offset);
            Quaternion inv = Quaternion.Inverse(Frames.RotationToUnity(_sim.Rotation));
            // The position is shifted by the offset and turned about the grip point by the inverse
            // simulated rotation; the orientation gets the same rotation.
            gunPos = grip + inv * (gunPos - grip - offset);
            gunRot = inv * gunRot;

            // The result is written back in world space, so the holder's local values are never
            // read.
            h.position = gunTf.TransformPoint(gunPos);
            h.rotation = gunTf.rotation * gunRot;
        }

        private bool Settled
        {
            // Only offset, rotation and angular velocity are checked against these thresholds;
            // linear velocity is not.
            get { return _sim.Offset.Length < 0.0002 && _sim.Rotation.Length < 0.0002 && _sim.AngularVelocity.Length < 0.002; }
        }

        /// <summary>
        /// A reused list of IDs to remove, because the dictionary can't be changed while it is
        /// being enumerated.
        /// </summary>
        private static readonly List<int> Dead = new List<int>();

        // Drops drivers for guns no longer held, and for guns that have sat settled for over two seconds while heft is off.
        public static void Prune(float dt)
        {
            Dead.Clear();
            foreach (KeyValuePair<int, Driver> kv in Drivers)
            {
                Driver d = kv.Value;
                if (d._gun == null || !d._gun.IsHeld) Dead.Add(kv.Key);
                else
                {
                    // Idle time grows only while the gun is settled and drops back to zero on any
                    // motion.
                    d._idleTime = d.Settled ? d._idleTime + dt : 0;
                    if (d._idleTime > 2f && !HeftOn) Dead.Add(kv.Key);
                }
            }
            foreach (int id in Dead) Drivers.Remove(id);
        }

        public static void ResetAll()
        {
            // Drops every driver; the next shot or heft builds fresh ones with new simulations.
            Drivers.Clear();
        }
    }
}
