/*
 * Simulates a hand-held gun as one rigid body in six degrees of freedom. Fire queues a shot and
 * applies a random kick, Advance splits time into steps sized by what is active, and each Step
 * sums shot, hand-motion, grip, contact, wrist, shake and mechanism forces before integrating
 * velocity, position and rotation. While the mechanism runs free, StepMechanism moves it along the
 * rear axis and exchanges impulses with the frame at its stops. Each shot and each stop strike is
 * queued as an Impact until DrainImpacts collects it. Build the object, optionally call SetHold,
 * then alternate Fire and Advance and read the pose properties.
 */
using System;
using System.Collections.Generic;

namespace Kickback.Core
{
    /// <summary>
    /// Six-degree-of-freedom recoil of a gun held at its contacts: shot forces, sprung hold
    /// joints with slip and creep, a cycling mechanism with rear and battery impacts, per-shot
    /// variation and shooter shake.
    /// </summary>
    public class RecoilSim
    {
        /// <summary>Step while shot forces act. Contact stiffness needs the small steps.</summary>
        public const double FineStep = 2e-6;
        /// <summary>Step while the mechanism runs free.</summary>
        public const double MechanismStep = 2e-5;
        /// <summary>Step between shots.</summary>
        public const double CoarseStep = 2e-4;

        /// <summary>
        /// Fixed for the life of the simulation; the constructor copies its inertia and the
        /// inertia's per-axis reciprocals.
        /// </summary>
        public readonly GunSpec Gun;

        /// <summary>
        /// World position of the centre of mass; it starts at the gun's own centre of mass, so
        /// GripWorld begins at zero.
        /// </summary>
        Vec3 _com;
        Vec3 _vel;
        Vec3 _omega;
        /// <summary>
        /// Rotation vector that the wrist spring's rest pose has slipped to; the spring acts on
        /// _rot measured against it.
        /// </summary>
        Vec3 _slip;
        /// <summary>
        /// True from a Fire that finds a mechanism until the battery impact; while true the
        /// mechanism's mass leaves FrameMass.
        /// </summary>
        bool _mechFree;
        double _mechS;
        /// <summary>
        /// Absolute speed of the mechanism along the rear axis; StepMechanism subtracts the frame
        /// point's speed to get relative motion.
        /// </summary>
        double _mechU;
        readonly Vec3 _invInertiaBody;
        readonly Vec3 _inertiaBody;
        /// <summary>
        /// Recomputed by SetHold from the hold's stiffness and damping ratio.
        /// </summary>
        Vec3 _linDamping;
        Vec3 _angDamping;

        /// <summary>Scale on contact creep; zero disables it.</summary>
        public double BurstWalk;
        /// <summary>Scale on shooter shake; zero disables it.</summary>
        public double PostureShake;

        /// <summary>
        /// Turns filtered noise into angular acceleration, together with PostureShake and the
        /// current shake level.
        /// </summary>
        public const double ShakeGain = 10.0;
        /// <summary>Decay time of the shake level (s).</summary>
        public const double ShakeDecay = 0.08;
        /// <summary>Wrist bend past which a stiff end stop acts (rad).</summary>
        public const double WristLimit = Math.PI / 3;
        /// <summary>
        /// End-stop torque per radian of bend past WristLimit.
        /// </summary>
        public const double WristLimitStiffness = 300;
        /// <summary>
        /// Applied only while the bend is still growing, so the stop does not resist the return.
        /// </summary>
        public const double WristLimitDamping = 15;
        /// <summary>
        /// Upper bound on _shakeLevel.
        /// </summary>
        public const double ShakeLevelMax = 6;
        /// <summary>
        /// Corner frequency of the first-order filter applied to the shake noise.
        /// </summary>
        public const double ShakeHz = 9;

        /// <summary>
        /// Rises with absorbed force times dt over gun mass and decays over ShakeDecay.
        /// </summary>
        double _shakeLevel;
        Vec3 _shakeNoise;

        /// <summary>Scale on shot-to-shot variation; zero makes every shot identical.</summary>
        public double ShotVariation;

        /// <summary>
        /// Seeded, so the same seed and the same sequence of calls reproduce the same shots.
        /// </summary>
        readonly Random _rng;

        /// <summary>
        /// These sigmas are multiplied by ShotVariation; StrengthSigma is also clamped to ±0.08 in
        /// Fire.
        /// </summary>
        const double StrengthSigma = 0.03;
        const double LineOffsetSigmaY = 0.0015;
        const double TiltSigma = 0.005;

        /// <summary>
        /// Caps impulse divided by gun mass at 1 before Kick scales it.
        /// </summary>
        public const double KickVelocityCap = 1;
        /// <summary>
        /// Kick multiplier when any contact only pushes forward.
        /// </summary>
        public const double ShoulderedKickShare = 0.3;
        /// <summary>
        /// KickWeightShare ramps linearly from KickLightShare at 0.8 kg to 1 at 2 kg.
        /// </summary>
        public const double KickLightMass = 0.8;
        public const double KickFullMass = 2;
        public const double KickLightShare = 0.3;
        /// <summary>
        /// OneHandRollShare ramps from 0 at 1.4 kg to 1 at 2 kg.
        /// </summary>
        public const double OneHandRollFromMass = 1.4;
        public const double OneHandRollFullMass = 2;
        /// <summary>
        /// Natural frequency and damping ratio of the one-handed rocking oscillator; RockGain
        /// scales the roll rate fed into it.
        /// </summary>
        public const double OneHandRockHz = 8;
        public const double OneHandRockDamping = 0.3;
        public const double RockGain = 2.8;

        /// <summary>
        /// Rocking angle in radians about the gun's X axis, applied in the gun frame before _rot.
        /// </summary>
        double _rock;
        double _rockRate;

        const double LineOffsetSigmaZ = 0.002;
        const double RollLeverSigma = 0.002;

        /// <summary>
        /// Set by SetHandMotion and kept until the next call.
        /// </summary>
        Vec3 _handAcc;
        Vec3 _handAngAcc;

        public HoldSpec Hold { get; private set; }
        public double Time { get; private set; }
        public int MechanismHits { get; private set; }

        /// <summary>Impacts recorded since the last call.</summary>
        public List<Impact> DrainImpacts()
        {
            // Copies the list before clearing it, so the caller owns the returned list.
            var drained = new List<Impact>(_impacts);
            _impacts.Clear();
            return drained;
        }

        public double ShakeLevel { get { return _shakeLevel; } }

        public Vec3 ContactCreep(int i)
        {
            // Index follows Hold.Contacts; an index outside the array throws.
            return _creep[i];
        }

        public double RockDeg { get { return _rock * 180.0 / Math.PI; } }

        /// <summary>Share of a one-handed kick's roll that goes into the hand's rocking mode.</summary>
        public static double OneHandRollShare(double mass)
        {
            // Example: a 1.7 kg gun gives (1.7 - 1.4) / 0.6 = 0.5; results are clamped to 0–1.
            return Math.Max(0, Math.Min(1, (mass - OneHandRollFromMass) / (OneHandRollFullMass - OneHandRollFromMass)));
        }

        /// <summary>
        /// Composed on the right of _rot, so the rock turns gun-frame points before the main
        /// rotation does.
        /// </summary>
        Quat RockQuat { get { return Quat.FromRotationVector(new Vec3(_rock, 0, 0)); } }

        /// <summary>Share of the impact kick a gun of this mass passes on.</summary>
        public static double KickWeightShare(double mass)
        {
            // Example: 1.4 kg gives 0.3 + 0.7 · (0.6 / 1.2) = 0.65; below 0.8 kg it stays at 0.3,
            // above 2 kg at 1.
            return KickLightShare + (1 - KickLightShare)
                * Math.Max(0, Math.Min(1, (mass - KickLightMass) / (KickFullMass - KickLightMass)));
        }

        /// <summary>
        /// Parallel to _creep, so SetHold can match creep to contacts by name.
        /// </summary>
        string[] _creepNames = new string[0];
        Quat _rot = Quat.Identity;
        readonly List<Impact> _impacts = new List<Impact>();
        Vec3[] _contactLinDamping = new Vec3[0];
        Vec3[] _contactAngDamping = new Vec3[0];
        /// <summary>
        /// Per-contact offset of the torque lever, drawn in Fire when ShotVariation is positive and
        /// kept until the next such shot.
        /// </summary>
        Vec3[] _bearing = new Vec3[0];
        Vec3[] _creep = new Vec3[0];
        /// <summary>
        /// Shots still producing force; Step removes each once it is past its curve's duration.
        /// </summary>
        readonly List<Shot> _shots = new List<Shot>();

        public RecoilSim(GunSpec gun, HoldSpec hold, int seed = 12345)
        {
            Gun = gun;
            _rng = new Random(seed);
            _com = gun.CenterOfMass;
            _inertiaBody = gun.Inertia;
            // Each inertia component must be nonzero, or its reciprocal is infinite.
            _invInertiaBody = new Vec3(1.0 / gun.Inertia.X, 1.0 / gun.Inertia.Y, 1.0 / gun.Inertia.Z);
            SetHold(hold);
        }

        /// <summary>Switches to a new hold; creep carries over for contacts of the same name.</summary>
        public void SetHold(HoldSpec hold)
        {
            Hold = hold;
            var mass = new Vec3(Gun.Mass, Gun.Mass, Gun.Mass);
            // Linear grip damping uses the whole gun mass on every axis.
            _linDamping = DampingCoefficients(hold.LinearStiffness, mass, hold.LinearDamping);
            // Angular damping uses inertia about the gun-frame origin, where the grip sits.
            _angDamping = DampingCoefficients(hold.AngularStiffness, InertiaAbout(Vec3.Zero), hold.AngularDamping);
            int count = hold.Contacts.Count;
            _contactLinDamping = new Vec3[count];
            _contactAngDamping = new Vec3[count];
            Vec3[] oldCreep = _creep;
            // When there was no creep, no names are matched, so the first hold starts with zero
            // creep.
            string[] oldNames = _creep.Length != 0 ? _creepNames : new string[0];
            _bearing = new Vec3[count];
            _creep = new Vec3[count];
            _creepNames = new string[count];
            for (int i = 0; i < count; i++)
            {
                _creepNames[i] = hold.Contacts[i].Name;
                // IndexOf returns the first match, so with repeated names in the old hold the
                // earliest one's creep is kept.
                int old = Array.IndexOf(oldNames, _creepNames[i]);
                if (old >= 0 && old < oldCreep.Length)
                    _creep[i] = oldCreep[old];
            }
            for (int i = 0; i < count; i++)
            {
                Contact c = hold.Contacts[i];
                _contactLinDamping[i] = DampingCoefficients(c.LinearStiffness, mass, c.LinearDamping);
                // Each contact's angular damping uses inertia about its own point.
                _contactAngDamping[i] = DampingCoefficients(c.AngularStiffness, InertiaAbout(c.Point), c.AngularDamping);
            }
        }

        /// <summary>Scales the pitch damping while the gun is returning from an upward tilt.</summary>
        static Vec3 Returning(Vec3 damping, Vec3 tilt, Vec3 omega, double returning)
        {
            // Damping is left alone unless the gun is pitched up and pitching back down; the
            // negated comparisons also leave it alone for NaN. Only the pitch component is scaled.
            if (returning == 1 || !(tilt.Z > 0) || !(omega.Z < 0)) return damping;
            return new Vec3(damping.X, damping.Y, damping.Z * returning);
        }

        Vec3 InertiaAbout(Vec3 point)
        {
            // Parallel-axis shift of the diagonal inertia; off-diagonal products are not formed.
            Vec3 d = Gun.CenterOfMass - point;
            return new Vec3(
                Gun.Inertia.X + Gun.Mass * (d.Y * d.Y + d.Z * d.Z),
                Gun.Inertia.Y + Gun.Mass * (d.X * d.X + d.Z * d.Z),
                Gun.Inertia.Z + Gun.Mass * (d.X * d.X + d.Y * d.Y));
        }

        static Vec3 DampingCoefficients(Vec3 k, Vec3 m, double zeta)
        {
            // Per axis 2·ζ·√(k·m). Example: k = 1000, m = 1, ζ = 0.5 gives about 31.6.
            return new Vec3(
                2 * zeta * Math.Sqrt(k.X * m.X),
                2 * zeta * Math.Sqrt(k.Y * m.Y),
                2 * zeta * Math.Sqrt(k.Z * m.Z));
        }

        public void Fire(RecoilCurve curve)
        {
            // Starting with the frame's own rearward speed makes relative mechanism speed zero; a
            // shot while already free leaves travel and speed as they are.
            if (Gun.Mechanism != null && !_mechFree)
            {
                _mechFree = true;
                _mechS = 0;
                _mechU = Vec3.Dot(PointVelocity(MechPoint()), RearAxis());
            }
            _impacts.Add(new Impact { Time = Time, Kind = ImpactKind.Shot, Impulse = curve.TotalImpulse, PeakPressure = curve.PeakPressure });
            double variation = ShotVariation;
            // Without variation the force acts along the gun's -X axis with full strength and no
            // offsets.
            var shot = new Shot { Start = Time, Curve = curve, Strength = 1, Direction = new Vec3(-1, 0, 0) };
            if (variation > 0)
            {
                // Example: a Gauss draw of 2 at variation 1 gives 1.06; a draw of 3 would give
                // 1.09 and is clamped to 1.08.
                shot.Strength = 1 + Clamp(Gauss() * StrengthSigma * variation, -0.08, 0.08);
                shot.LineOffset = new Vec3(0, Gauss() * LineOffsetSigmaY * variation, 0);
                var dir = new Vec3(-1, Gauss() * TiltSigma * variation, Gauss() * TiltSigma * variation);
                // Normalised so tilt changes direction only, not magnitude.
                shot.Direction = dir / dir.Length;
                shot.LineOffset.Z = Gauss() * LineOffsetSigmaZ * variation;
                shot.RollLever = Gauss() * RollLeverSigma * variation;
                for (int i = 0; i < _bearing.Length; i++)
                {
                    Vec3 spread = Hold.Contacts[i].BearingSpread;
                    _bearing[i] = new Vec3(0, Gauss() * spread.Y * variation, Gauss() * spread.Z * variation);
                }
            }
            _shots.Add(shot);
            // _mechFree is already set above whenever a mechanism exists, so in that case the kick
            // uses only the frame's share of the impulse.
            Kick(curve.TotalImpulse * (_mechFree ? 1 - Gun.Mechanism.DriveFraction : 1));
        }

        double Gauss()
        {
            // 1 - NextDouble lies in (0, 1], so the logarithm never sees zero; this is the
            // Box–Muller transform for one standard normal draw.
            double u1 = 1.0 - _rng.NextDouble();
            double u2 = _rng.NextDouble();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2);
        }

        static double Clamp(double x, double lo, double hi)
        {
            if (x < lo) return lo;
            if (x > hi) return hi;
            return x;
        }

        /// <summary>
        /// Displacement of the grip point from where it started.
        /// </summary>
        public Vec3 Offset { get { return GripWorld(); } }
        /// <summary>
        /// Includes the rocking angle, unlike the rotation used for forces.
        /// </summary>
        public Vec3 Rotation { get { return (_rot * RockQuat).ToRotationVector(); } }
        public Vec3 Slip { get { return _slip; } }

        public Vec3 PointWorld(Vec3 gunPoint)
        {
            return GripWorld() + _rot.Rotate(RockQuat.Rotate(gunPoint));
        }

        public Vec3 AngularVelocity { get { return _omega; } }
        public Vec3 Velocity { get { return _vel; } }
        public double PitchDeg { get { return Rotation.Z * 180.0 / Math.PI; } }
        public double YawDeg { get { return Rotation.Y * 180.0 / Math.PI; } }
        public double RollDeg { get { return Rotation.X * 180.0 / Math.PI; } }

        public double KineticEnergy
        {
            // Translational plus rotational energy, the latter using the rotated inertia tensor.
            get { return 0.5 * Gun.Mass * Vec3.Dot(_vel, _vel) + 0.5 * Vec3.Dot(_omega, InertiaWorld(_omega)); }
        }

        public Vec3 Momentum
        {
            get
            {
                // While free, the mechanism's momentum is added using its slide velocity.
                return _vel * FrameMass
                    + (_mechFree ? SlideVelocity(MechPoint(), RearAxis()) * Gun.Mechanism.Mass : Vec3.Zero);
            }
        }

        public double MechanismPosition { get { return _mechFree ? _mechS : 0; } }

        double FrameMass { get { return _mechFree ? Gun.Mass - Gun.Mechanism.Mass : Gun.Mass; } }

        /// <summary>Motion of the hand frame, felt by the gun as inertial torque.</summary>
        public void SetHandMotion(Vec3 acceleration, Vec3 angularAcceleration)
        {
            _handAcc = acceleration;
            _handAngAcc = angularAcceleration;
        }

        public void Advance(double seconds)
        {
            double end = Time + seconds;
            // The 1e-12 tolerance avoids a vanishing last step from rounding; the last step is
            // trimmed to land on end. Example: 1 ms with a shot active runs 500 fine steps.
            while (Time < end - 1e-12)
            {
                double dt = ForceActive() ? FineStep : _mechFree ? MechanismStep : CoarseStep;
                if (Time + dt > end) dt = end - Time;
                Step(dt);
            }
        }

        bool ForceActive()
        {
            for (int i = 0; i < _shots.Count; i++)
            {
                // True while any queued shot is within its curve's duration.
                if (Time - _shots[i].Start < _shots[i].Curve.Duration) return true;
            }
            return false;
        }

        void Step(double dt)
        {
            Vec3 force = Vec3.Zero;
            Vec3 torque = Vec3.Zero;
            Mechanism mech = Gun.Mechanism;
            double frameShare = _mechFree ? 1 - mech.DriveFraction : 1;
            double drive = 0;

            // Runs backwards so RemoveAt does not skip the next shot.
            for (int i = _shots.Count - 1; i >= 0; i--)
            {
                Shot s = _shots[i];
                double t = Time - s.Start;
                if (t > s.Curve.Duration)
                {
                    _shots.RemoveAt(i);
                    continue;
                }
                double shotForce = s.Curve.Force(t) * s.Strength;
                if (shotForce == 0) continue;
                // While free, the DriveFraction share drives the mechanism and only the remainder
                // reaches the frame.
                if (_mechFree) drive += shotForce * mech.DriveFraction;
                shotForce *= frameShare;
                Vec3 shotWorld = _rot.Rotate(s.Direction * shotForce);
                // Lever from the centre of mass to the shot's line, including the per-shot offset;
                // RollLever adds roll torque in proportion to force.
                Vec3 boreArm = _rot.Rotate(Gun.BoreOrigin + s.LineOffset - Gun.CenterOfMass);
                force += shotWorld;
                torque += Vec3.Cross(boreArm, shotWorld) + _rot.Rotate(new Vec3(shotForce * s.RollLever, 0, 0));
            }

            // Hand-frame acceleration adds torque only, and is skipped when both vectors are zero.
            if (_handAcc.X != 0 || _handAcc.Y != 0 || _handAcc.Z != 0
                || _handAngAcc.X != 0 || _handAngAcc.Y != 0 || _handAngAcc.Z != 0)
            {
                Vec3 comArm = _com - GripWorld();
                Vec3 inertial = -(_handAcc + Vec3.Cross(_handAngAcc, comArm)) * Gun.Mass;
                torque += Vec3.Cross(comArm, inertial) - InertiaWorld(_handAngAcc);
            }

            Vec3 grip = GripWorld();
            Vec3 gripArm = grip - _com;
            Vec3 gripVel = _vel + Vec3.Cross(_omega, gripArm);
            // The grip spring pulls the grip point toward the world origin.
            Vec3 gripForce = -Vec3.Scale(Hold.LinearStiffness, grip) - Vec3.Scale(_linDamping, gripVel);
            force += gripForce;
            Vec3 rear = RearAxis();
            // Sum of rearward force magnitudes taken by grip and contacts; it feeds the shake
            // level.
            double absorbed = Math.Abs(Vec3.Dot(gripForce, rear));
            torque += Vec3.Cross(gripArm, gripForce);

            // The torso turns with the rearward creep of the forward-pushing contacts.
            double pushBack = 0;
            for (int i = 0; i < Hold.Contacts.Count; i++)
            {
                if (Hold.Contacts[i].PushOnly == PushOnly.Forward)
                    pushBack = Math.Max(pushBack, -_creep[i].X);
            }
            var twist = new Vec3(0, 0, -Hold.TorsoTwist * pushBack);

            for (int i = 0; i < Hold.Contacts.Count; i++)
            {
                Contact c = Hold.Contacts[i];
                Vec3 contactArm = _rot.Rotate(c.Point - Gun.CenterOfMass);
                Vec3 contactPos = _com + contactArm;
                Vec3 contactVel = _vel + Vec3.Cross(_omega, contactArm);
                // Anchor is the rest point moved by accumulated creep, plus the twist where it
                // applies.
                Vec3 anchor = c.Point + _creep[i]
                    + (c.PushOnly == PushOnly.None && c.Point.X > 0 ? twist : Vec3.Zero);
                Vec3 fc = Contact.Force(contactPos - anchor, contactVel, c.LinearStiffness,
                                        _contactLinDamping[i], c.PushOnly, c.Preload);
                force += fc;
                absorbed += Math.Abs(Vec3.Dot(fc, rear));
                // Creep reads this step's contact force, so the anchor moves only on later steps.
                if (BurstWalk > 0) Creep(i, c, fc, dt);
                // The per-shot bearing offset changes the lever arm but not the force.
                torque += Vec3.Cross(_rot.Rotate(c.Point + _bearing[i] - Gun.CenterOfMass), fc);
                if (c.AngularStiffness.X != 0 || c.AngularStiffness.Y != 0 || c.AngularStiffness.Z != 0)
                {
                    // Contact angular springs act on the whole rotation, not on the wrist error.
                    Vec3 tilt = _rot.ToRotationVector();
                    torque += -Vec3.Scale(c.AngularStiffness, tilt)
                        - Vec3.Scale(Returning(_contactAngDamping[i], tilt, _omega, c.ReturnDamping), _omega);
                }
            }

            // Wrist error is the rotation measured from the slipped rest pose.
            Quat wrist = _rot * Quat.FromRotationVector(_slip).Conjugate;
            Vec3 err = wrist.ToRotationVector();
            Vec3 spring = -Vec3.Scale(Hold.AngularStiffness, err);
            torque += spring - Vec3.Scale(Returning(_angDamping, err, _omega, Hold.ReturnDamping), _omega);
            double bend = err.Length;
            // Example: a bend of 1.2 rad is 0.153 rad past π/3, adding about 46 N·m against the
            // bend, plus damping while it grows.
            if (bend > WristLimit)
            {
                Vec3 bendAxis = err / bend;
                double bendRate = Vec3.Dot(_omega, bendAxis);
                torque += bendAxis * (-WristLimitStiffness * (bend - WristLimit)
                                      - (bendRate > 0 ? WristLimitDamping * bendRate : 0));
            }
            // Slip uses this step's spring torque, so the rest pose moves for the next step.
            UpdateSlip(err, spring, dt);

            // The shake level is fed only while shot forces or the mechanism are active; otherwise
            // it only decays.
            if (PostureShake > 0)
                torque += Shake(ForceActive() || _mechFree ? absorbed : 0, dt);

            if (_mechFree)
            {
                // The spring pushes the frame rearward and slows the mechanism by the same force.
                double springForce = mech.SpringPreload + mech.SpringRate * _mechS;
                Vec3 mechAxis = RearAxis();
                Vec3 mechArm = _rot.Rotate(MechPoint() - Gun.CenterOfMass);
                force += mechAxis * springForce;
                torque += Vec3.Cross(mechArm, mechAxis * springForce);
                _mechU += (drive - springForce) / mech.Mass * dt;
            }

            // Velocity is updated first and the new velocity moves the position; the gyroscopic
            // term is removed from torque.
            _vel += force * (dt / FrameMass);
            _com += _vel * dt;
            Vec3 gyro = Vec3.Cross(_omega, InertiaWorld(_omega));
            _omega += InvInertiaWorld(torque - gyro) * dt;
            _rot = _rot.Integrate(_omega, dt);

            // Runs after the frame update, so relative speed uses the new frame velocity.
            if (_mechFree) StepMechanism(dt);

            if (_rock != 0 || _rockRate != 0)
            {
                double w = 2 * Math.PI * OneHandRockHz;
                _rockRate += (-w * w * _rock - 2 * OneHandRockDamping * w * _rockRate) * dt;
                _rock += _rockRate * dt;
                // Snaps tiny motion to zero so the rocking branch stops running.
                if (Math.Abs(_rock) < 1e-6 && Math.Abs(_rockRate) < 1e-5)
                    _rock = _rockRate = 0;
            }

            Time += dt;
        }

        void StepMechanism(double dt)
        {
            Mechanism mech = Gun.Mechanism;
            Vec3 axis = RearAxis();
            Vec3 point = MechPoint();
            double rel = _mechU - Vec3.Dot(PointVelocity(point), axis);
            _mechS += rel * dt;

            // Rear stop: impulse (1 + e)·m_eff·rel reverses relative speed. Example: e = 0.3,
            // m_eff = 0.2 kg, rel = 5 m/s gives 1.3 N·s.
            if (_mechS >= mech.Travel && rel > 0)
            {
                _mechS = mech.Travel;
                double j = (1 + mech.RearRestitution) * EffectiveMass(point, axis) * rel;
                Hit(point, axis, j);
                _impacts.Add(new Impact { Time = Time, Kind = ImpactKind.RearStop, Impulse = j });
                return;
            }
            // Under gas the mechanism is stopped at zero with an impulse that only cancels
            // relative speed, no strike and no hit count.
            if (_mechS <= 0 && rel < 0 && ForceActive())
            {
                // Still under gas: the mechanism rides against the frame without a strike.
                _mechS = 0;
                Exchange(point, axis, EffectiveMass(point, axis) * rel);
                return;
            }
            if (_mechS <= 0 && rel < 0)
            {
                _mechS = 0;
                // rel is negative here, so j is negative and the record stores its magnitude.
                double j = (1 + mech.FrontRestitution) * EffectiveMass(point, axis) * rel;
                Hit(point, axis, j);
                _impacts.Add(new Impact { Time = Time, Kind = ImpactKind.Battery, Impulse = -j });
                Vec3 slide = SlideVelocity(point, axis);
                // Frame and mechanism velocities merge by mass before the mechanism locks to the
                // frame.
                _vel = (_vel * FrameMass + slide * mech.Mass) / Gun.Mass;
                _mechFree = false;
            }
        }

        void Hit(Vec3 point, Vec3 axis, double j)
        {
            Exchange(point, axis, j);
            MechanismHits++;
            // Every stop strike also gives a random kick sized by its impulse magnitude.
            Kick(Math.Abs(j));
        }

        /// <summary>Random angular kick from an impulse, scaled by shot variation.</summary>
        void Kick(double impulse)
        {
            if (ShotVariation <= 0) return;
            // Scale is capped speed times variation times mass share, reduced further if any
            // contact only pushes forward.
            double scale = Math.Min(KickVelocityCap, impulse / Gun.Mass) * ShotVariation * KickWeightShare(Gun.Mass);
            foreach (Contact c in Hold.Contacts)
            {
                if (c.PushOnly == PushOnly.Forward)
                {
                    scale *= ShoulderedKickShare;
                    break;
                }
            }
            Vec3 kick = Hold.ImpactKick;
            double roll = kick.X * scale * (Gauss() + Gun.KickRollBias);
            // Only holds with no contacts send part of the roll into rocking.
            double rockShare = Hold.Contacts.Count == 0 ? OneHandRollShare(Gun.Mass) : 0;
            _rockRate += roll * rockShare * RockGain;
            _omega += _rot.Rotate(new Vec3(roll * (1 - rockShare), Gauss() * kick.Y * scale, Gauss() * kick.Z * scale));
        }

        void Exchange(Vec3 point, Vec3 axis, double j)
        {
            // Equal and opposite: the mechanism loses j over its mass while the frame gains j
            // along the axis and the matching angular change.
            _mechU -= j / Gun.Mechanism.Mass;
            Vec3 impulse = axis * j;
            _vel += impulse / FrameMass;
            _omega += InvInertiaWorld(Vec3.Cross(_rot.Rotate(point - Gun.CenterOfMass), impulse));
        }

        double EffectiveMass(Vec3 point, Vec3 axis)
        {
            Vec3 arm = _rot.Rotate(point - Gun.CenterOfMass);
            Vec3 cross = Vec3.Cross(arm, axis);
            // Frame's inverse mass at the point along the axis, translation plus the rotation
            // about the centre of mass.
            double frameInv = 1.0 / FrameMass + Vec3.Dot(Vec3.Cross(InvInertiaWorld(cross), arm), axis);
            // Reduced mass of mechanism against frame. Example ignoring rotation: 0.3 kg against
            // 0.6 kg gives 1 / (3.33 + 1.67) = 0.2 kg.
            return 1.0 / (1.0 / Gun.Mechanism.Mass + frameInv);
        }

        Vec3 SlideVelocity(Vec3 point, Vec3 axis)
        {
            Vec3 v = PointVelocity(point);
            // The frame point's velocity with its axial part replaced by the mechanism's own
            // speed.
            return v - axis * Vec3.Dot(v, axis) + axis * _mechU;
        }

        Vec3 RearAxis()
        {
            return _rot.Rotate(new Vec3(-1, 0, 0));
        }

        Vec3 MechPoint()
        {
            // Mechanism line: bore origin's X, the mechanism's LineHeight, zero Z.
            return new Vec3(Gun.BoreOrigin.X, Gun.Mechanism.LineHeight, 0);
        }

        Vec3 PointVelocity(Vec3 gunPoint)
        {
            return _vel + Vec3.Cross(_omega, _rot.Rotate(gunPoint - Gun.CenterOfMass));
        }

        /// <summary>
        /// Shake torque: the level follows the force the hold absorbs and decays over
        /// <see cref="ShakeDecay" />; it drives low-pass filtered noise near <see cref="ShakeHz" />.
        /// </summary>
        Vec3 Shake(double absorbedForce, double dt)
        {
            // Level decays exponentially and gains absorbed force·dt / mass, capped at
            // ShakeLevelMax.
            _shakeLevel = Math.Min(ShakeLevelMax, _shakeLevel * Math.Exp(-dt / ShakeDecay) + absorbedForce * dt / Gun.Mass);
            double tau = 1.0 / (2 * Math.PI * ShakeHz);
            double decay = Math.Exp(-dt / tau);
            // With decay = e^(−dt/τ), this drive keeps the filtered noise at unit variance for any
            // dt; at 9 Hz τ is about 17.7 ms.
            double drive = Math.Sqrt(1 - decay * decay);
            _shakeNoise = new Vec3(
                _shakeNoise.X * decay + drive * Gauss(),
                _shakeNoise.Y * decay + drive * Gauss(),
                _shakeNoise.Z * decay + drive * Gauss());
            Vec3 accel = Vec3.Scale(ShakeAxes, _shakeNoise) * (ShakeGain * PostureShake * _shakeLevel);
            // Angular acceleration is multiplied by body inertia, then rotated to world, to give
            // torque.
            return _rot.Rotate(Vec3.Scale(_inertiaBody, accel));
        }

        void Creep(int i, Contact c, Vec3 fc, double dt)
        {
            double rate = c.CreepRate * BurstWalk;
            double decay = c.CreepBleedTime > 0 ? Math.Exp(-dt / c.CreepBleedTime) : 1;
            // Load is the negated contact force, so creep follows the force on the hand.
            _creep[i] = new Vec3(
                CreepAxis(_creep[i].X, -fc.X, c.YieldForce.X, c.LinearStiffness.X, rate, c.CreepMax, decay, dt),
                CreepAxis(_creep[i].Y, -fc.Y, c.YieldForce.Y, c.LinearStiffness.Y, rate, c.CreepMax, decay, dt),
                CreepAxis(_creep[i].Z, -fc.Z, c.YieldForce.Z, c.LinearStiffness.Z, rate, c.CreepMax, decay, dt));
        }

        /// <summary>
        /// Only load beyond yield creeps, at rate·excess/k per second. Example: load 60, yield 40,
        /// k 2000, rate 1, dt 1 ms gives 1e-5 m; then bleed and clamp to ±max.
        /// </summary>
        static double CreepAxis(double creep, double load, double yield, double k, double rate, double max, double decay, double dt)
        {
            if (yield > 0 && k > 0)
            {
                double excess = Math.Abs(load) - yield;
                if (excess > 0)
                    creep += Math.Sign(load) * rate * (excess / k) * dt;
            }
            creep *= decay;
            return Math.Max(-max, Math.Min(max, creep));
        }

        void UpdateSlip(Vec3 err, Vec3 springTorque, double dt)
        {
            _slip = new Vec3(
                SlipAxis(_slip.X, err.X, springTorque.X, Hold.SlipTorque.X, Hold.AngularStiffness.X, dt),
                SlipAxis(_slip.Y, err.Y, springTorque.Y, Hold.SlipTorque.Y, Hold.AngularStiffness.Y, dt),
                SlipAxis(_slip.Z, err.Z, springTorque.Z, Hold.SlipTorque.Z, Hold.AngularStiffness.Z, dt));
        }

        /// <summary>
        /// Slip grows with spring torque past the limit, in the direction of the error, then bleeds
        /// and is clamped to ±SlipMax.
        /// </summary>
        double SlipAxis(double slip, double err, double torque, double limit, double k, double dt)
        {
            if (limit > 0 && k > 0)
            {
                double excess = Math.Abs(torque) - limit;
                if (excess > 0)
                    slip += Math.Sign(err) * Hold.SlipRate * (excess / k) * dt;
            }
            if (Hold.SlipBleedTime > 0)
                slip *= Math.Exp(-dt / Hold.SlipBleedTime);
            return Math.Max(-Hold.SlipMax, Math.Min(Hold.SlipMax, slip));
        }

        Vec3 GripWorld()
        {
            // Offset of the gun-frame origin from its starting spot.
            return _com - _rot.Rotate(Gun.CenterOfMass);
        }

        /// <summary>
        /// Diagonal body inertia applied in the body frame, then rotated back.
        /// </summary>
        Vec3 InertiaWorld(Vec3 v)
        {
            Vec3 body = _rot.Conjugate.Rotate(v);
            return _rot.Rotate(Vec3.Scale(_inertiaBody, body));
        }

        Vec3 InvInertiaWorld(Vec3 v)
        {
            Vec3 body = _rot.Conjugate.Rotate(v);
            return _rot.Rotate(Vec3.Scale(_invInertiaBody, body));
        }

        /// <summary>
        /// Shake weights per axis: roll 0.6, yaw 1.0, pitch 0.8.
        /// </summary>
        static readonly Vec3 ShakeAxes = new Vec3(0.6, 1.0, 0.8);

        public struct Impact
        {
            public double Time;
            public ImpactKind Kind;
            public double Impulse;
            /// <summary>
            /// Set only for shot records.
            /// </summary>
            public double PeakPressure;
        }

        public enum ImpactKind
        {
            Shot = 0,
            RearStop = 1,
            Battery = 2,
        }

        struct Shot
        {
            public double Start;
            public RecoilCurve Curve;
            public double Strength;
            public Vec3 LineOffset;
            public Vec3 Direction;
            public double RollLever;
        }
    }
}
