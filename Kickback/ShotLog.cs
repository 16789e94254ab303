/*
 * Keeps the mass, loading, impulse, peak pressure and hold the sim used for each gun's latest
 * shot, keyed by instance ID; ThisFrame returns it only in the frame it was noted.
 */
using System.Collections.Generic;
using FistVR;
using Kickback.Core;
using UnityEngine;

namespace Kickback
{
    /// <summary>What the sim applied for the shot a gun fired this frame: gun mass,
    /// loading, impulse, peak pressure and hold.</summary>
    internal static class ShotLog
    {
        public struct Entry
        {
            public int Frame;
            public double Mass, BulletMass, Velocity, Impulse, PeakPressure;
            public string Hold;
        }

        private static readonly Dictionary<int, Entry> Last = new Dictionary<int, Entry>();

        public static void Note(FVRFireArm gun, GunModel model, Loading loading, RecoilCurve curve, string hold)
        {
            // Each shot replaces the gun's previous entry, so only the latest one is kept.
            Last[gun.GetInstanceID()] = new Entry
            {
                Frame = Time.frameCount,
                Mass = model.Spec.Mass,
                BulletMass = loading.BulletMass,
                Velocity = loading.MuzzleVelocity,
                Impulse = curve.TotalImpulse,
                PeakPressure = curve.PeakPressure,
                Hold = hold,
            };
        }

        public static Entry ThisFrame(FVRFireArm gun)
        {
            Entry e;
            // Otherwise returns a default entry, with every number zero and Hold null.
            return Last.TryGetValue(gun.GetInstanceID(), out e) && e.Frame == Time.frameCount
                ? e
                : default(Entry);
        }
    }
}
