using System;
using FistVR;
using UnityEngine;
using HarmonyLib;
using Kickback.Core;

namespace Kickback
{
    /// <summary>
    /// Runs the recoil step around the game's own follow step, once per physics tick.
    /// </summary>
    [HarmonyPatch(typeof(FVRPhysicalObject), "FU")]
    internal static class FollowPatch
    {
        static void Prefix(FVRPhysicalObject __instance)
        {
            var gun = __instance as FVRFireArm;
            if (gun == null) return;
            // A simulation is created only for a held gun. One that already exists keeps stepping
            // after the gun is let go.
            var sim = Driver.For(gun) ?? (gun.IsHeld ? Driver.Ensure(gun) : null);
            if (sim == null) return;
            try
            {
                sim.BeforeFollow(Time.fixedDeltaTime);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Kickback step failed: " + e);
                // The exception is kept out of the game's physics step; it is logged and
                // Driver.ResetAll is called instead.
                Driver.ResetAll();
            }
        }

        static void Postfix(FVRPhysicalObject __instance)
        {
            var gun = __instance as FVRFireArm;
            // Unlike the prefix, the after-step runs only while the gun is held.
            if (gun == null || !gun.IsHeld) return;
            Driver.For(gun)?.AfterFollow();
        }
    }

    /// <summary>
    /// FVRFixedUpdate assigns the root velocity, so the support reaction applies after it.
    /// </summary>
    [HarmonyPatch(typeof(FVRFireArm), "FVRFixedUpdate")]
    internal static class FireArmFixedUpdatePatch
    {
        static void Postfix(FVRFireArm __instance)
        {
            Driver sim = Driver.For(__instance);
            if (sim == null) return;
            sim.ApplyHolder();
            sim.ApplyBipod();
        }
    }
}
