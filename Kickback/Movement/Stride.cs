using FistVR;
using Kickback.Core.Movement;
using UnityEngine;

namespace Kickback.Movement
{
    /// <summary>
    /// Gives smooth locomotion inertia and load. The game moves the player at the stick's speed
    /// at once (the wish); this eases a speed of its own towards the wish times the load's share
    /// (the given speed), and moves the rig by the difference. With Inertia and Weight both 0 the
    /// game's own speed stands.
    /// </summary>
    internal static class Stride
    {
        private static readonly HarmonyLib.AccessTools.FieldRef<FVRMovementManager, bool> Grounded =
            HarmonyLib.AccessTools.FieldRefAccess<FVRMovementManager, bool>("m_isGrounded");

        /// <summary>
        /// The velocity the game moves the rig by this frame. GetFilteredVel trails it by a tenth
        /// of a second, which would let the rig outrun the given speed at a start and fall short of
        /// it at a stop.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<FVRMovementManager, Vector3> Velocity =
            HarmonyLib.AccessTools.FieldRefAccess<FVRMovementManager, Vector3>("m_smoothLocoVelocity");

        /// <summary>
        /// How fast the acceleration itself may change at Inertia 1 and no load, in m/s³: a start
        /// from rest to 3 m/s, or a stop from it, takes half a second. Inertia 2 doubles that time,
        /// and the load's Rate divides it.
        /// </summary>
        private const double Jerk = 48d;

        private static FVRMovementManager _mm;
        // The given velocity on the ground plane, and the rate each part of it changes at.
        private static double _x, _z, _ax, _az;

        /// <summary>
        /// The ground speed the game's smooth locomotion asks for, in m/s.
        /// </summary>
        public static float WishSpeed { get; private set; }

        /// <summary>
        /// The ground speed given after inertia and load, in m/s.
        /// </summary>
        public static float GivenSpeed { get; private set; }

        public static bool IsGrounded(FVRMovementManager mm) => Grounded(mm);

        /// <summary>
        /// Vertical speed, up positive.
        /// </summary>
        public static float UpSpeed(FVRMovementManager mm) => Velocity(mm).y;

        public static void Tick()
        {
            var body = Rig.Body;
            var mm = Rig.Movement;
            var dt = Time.deltaTime;
            // A new movement manager starts from rest.
            if (mm != _mm)
            {
                _mm = mm;
                _x = _z = _ax = _az = 0d;
            }

            if (body == null || mm == null || dt <= 0f)
            {
                return;
            }

            var wish = Velocity(mm);
            wish.y = 0f;
            WishSpeed = wish.magnitude;
            // Off, or not walking with the stick: the given speed is the game's, so a later
            // start eases from it.
            if (!mm.IsSmoothLoco() || (MovementSettings.Inertia <= 0f && MovementSettings.Weight <= 0f))
            {
                Follow(wish);
                return;
            }

            var load = Carry.Effect;
            // Wished speeds up to a run take the load's Speed share; from a run to a sprint it
            // turns into the Sprint share.
            var share = Mathf.Lerp((float)load.Speed, (float)load.Sprint, Mathf.InverseLerp((float)Gait.RunSpeed, (float)Gait.SprintSpeed, WishSpeed));
            var target = wish * share;
            if (MovementSettings.Inertia <= 0f)
            {
                Follow(target);
            }
            else
            {
                var rate = load.Rate / MovementSettings.Inertia;
                var jerk = Jerk * rate * rate;
                Glide.Step(ref _x, ref _ax, target.x, jerk, dt);
                Glide.Step(ref _z, ref _az, target.z, jerk, dt);
            }

            var given = new Vector3((float)_x, 0f, (float)_z);
            // The game has moved the rig at the wish; the rig takes the rest of the way.
            var extra = (given - wish) * dt;
            body.transform.position += extra;
            GivenSpeed = given.magnitude;
        }

        /// <summary>
        /// Sets the given velocity outright, at rest in its change.
        /// </summary>
        private static void Follow(Vector3 v)
        {
            _x = v.x;
            _z = v.z;
            _ax = _az = 0d;
            GivenSpeed = v.magnitude;
        }
    }
}
