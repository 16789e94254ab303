/*
 * Keeps the round details captured when each gun fired, keyed by the gun's instance ID, and
 * returns them only during that same frame.
 */
using System.Collections.Generic;
using FistVR;

namespace Kickback
{
    /// <summary>What we knew about the round at the instant the gun fired.</summary>
    internal struct RoundInfo
    {
        /// <summary>
        /// False when no round was in the chamber; the round fields then stay at their defaults.
        /// </summary>
        public bool Known;
        public int Frame;
        public FireArmRoundType Type;
        public FireArmRoundClass Class;
        public double ProjectileMass, MuzzleVelocity, ProjectileDiameter;
        public float BarrelLength;
        public float ChamberVelMult;
        public float VelMult;   // velocity multiplier passed to the fire call
        public int NumProjectiles;
    }

    internal static class Rounds
    {
        private static readonly Dictionary<int, RoundInfo> Last = new Dictionary<int, RoundInfo>();

        public static void Note(FVRFireArm gun, RoundInfo info)
        {
            Last[gun.GetInstanceID()] = info;
        }

        public static RoundInfo ThisFrame(FVRFireArm gun)
        {
            RoundInfo info;
            // An entry from an earlier frame, or no entry at all, yields a default value with
            // Known false and every number zero.
            return Last.TryGetValue(gun.GetInstanceID(), out info) && info.Frame == UnityEngine.Time.frameCount
                ? info
                : default(RoundInfo);
        }
    }
}
