/*
 * Hooks GuidedRounds into three game callbacks: each round's fixed update, the Winchester 1873
 * loading gate's Update, and round trigger entry. BeforeGameStep runs before the game's round step
 * and Step after it for unspent rounds, and a throw from Step is logged and answered with
 * ReleaseAll.
 */
using FistVR;
using HarmonyLib;
using Kickback.Core.Reload;

namespace Kickback.Reload
{
    [HarmonyPatch(typeof(FVRFireArmRound), "FVRFixedUpdate")]
    internal static class RoundStepPatch
    {
        private static void Prefix(FVRFireArmRound __instance)
        {
            GuidedRounds.BeforeGameStep(__instance);
        }

        private static void Postfix(FVRFireArmRound __instance)
        {
            // Step is skipped for a null or spent round, although BeforeGameStep has already run
            // for it.
            if (__instance == null || __instance.IsSpent) return;
            try { GuidedRounds.Step(__instance); }
            catch (System.Exception ex)
            {
                // Never strand a round when we throw.
                Plugin.Log.LogError("Guided round failed: " + ex);
                GuidedRounds.ReleaseAll();
            }
        }
    }

    [HarmonyPatch(typeof(Winchester1873LoadingGate), "Update")]
    internal static class LoadingGateFlapPatch
    {
        private static void Postfix(Winchester1873LoadingGate __instance)
        {
            try { GuidedRounds.AfterGameFlap(__instance); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Loading gate flap failed: " + ex);
            }
        }
    }

    /// Guided rounds skip the game's own trigger handling.
    [HarmonyPatch(typeof(FVRFireArmRound), "OnTriggerEnter")]
    internal static class RoundTriggerPatch
    {
        /// <summary>
        /// Returning false skips the game's OnTriggerEnter for any round IsGuided reports, so only
        /// unguided rounds get the game's own handling.
        /// </summary>
        private static bool Prefix(FVRFireArmRound __instance) =>
            !GuidedRounds.IsGuided(__instance);
    }
}
