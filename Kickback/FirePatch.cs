using System;
using FistVR;
using Kickback.Core;
using UnityEngine;

namespace Kickback
{
    /// <summary>
    /// Every round that leaves every gun, with what it was: round type, projectile mass,
    /// muzzle velocity, diameter, pellet count, barrel length.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(FVRFireArm), "Fire")]
    internal static class FirePatch
    {
        /// <summary>
        /// Runs before vanilla Fire. Because doBuzz is passed by ref, clearing it changes what
        /// vanilla receives.
        /// </summary>
        private static void Prefix(FVRFireArm __instance,
            FVRFireArmChamber chamber, Transform muzzle, float velMult, ref bool doBuzz)
        {
            // Vanilla's controller buzz is switched off only while our own haptics stand
            // in for it, and only on guns we take over: a gun we refuse keeps vanilla haptics.
            if (doBuzz && Settings.Enabled && Settings.HapticsScale > 0f && Driver.Handles(__instance))
                doBuzz = false;

            // A failed capture is logged and the gun still fires normally. The buzz decision above
            // is made outside this block, so it happens first.
            try
            {
                RoundInfo info = new RoundInfo
                {
                    Frame = Time.frameCount,
                    VelMult = velMult,
                };

                FVRFireArmRound round = chamber != null ? chamber.GetRound() : null;
                if (round != null)
                {
                    info.Known = true;
                    info.Type = round.RoundType;
                    info.Class = round.RoundClass;
                    info.NumProjectiles = round.NumProjectiles;
                    BallisticProjectile bp = round.BallisticProjectilePrefab != null
                        ? round.BallisticProjectilePrefab.GetComponent<BallisticProjectile>()
                        : null;
                    if (bp != null)
                    {
                        info.ProjectileMass = bp.Mass;
                        info.MuzzleVelocity = bp.MuzzleVelocityBase;
                        // A zero area leaves the diameter at 0 rather than taking a square root of
                        // nothing. The formula is the circle relation d = 2·sqrt(A/π), so an area
                        // of π·r² gives 2r.
                        if (bp.FrontArea > 0f)
                            info.ProjectileDiameter = 2f * Mathf.Sqrt(bp.FrontArea / Mathf.PI);
                    }
                    if (muzzle != null)
                    {
                        // Chamber-to-muzzle distance in world units, used here as the barrel
                        // length.
                        info.BarrelLength = Vector3.Distance(chamber.transform.position, muzzle.position);
                        // What vanilla multiplies the round's speed by before firing it.
                        info.ChamberVelMult = AM.GetChamberVelMult(round.RoundType, info.BarrelLength);
                    }
                }

                // Noted even with no round, with Known false, so an empty chamber still leaves a
                // this-frame entry.
                Rounds.Note(__instance, info);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Fire capture failed: " + ex);
            }
        }
    }
}
