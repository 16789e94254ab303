/*
 * Rewrites five game methods so that each read of a Transform's localPosition inside them goes to
 * HeightRig.LocalPosition, which is how the crouch offset reaches the game's own head-height
 * logic. Apply hands the transpiler to Harmony once per target. It skips any target that cannot be
 * found, and it logs each failure along with a final count.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using FistVR;
using HarmonyLib;
using UnityEngine;

namespace Kickback.Movement
{
    /// <summary>
    /// Points the game's readers of the head's height at HeightRig.LocalPosition instead of
    /// Transform.localPosition, so the crouch drop is accounted for where they read it.
    /// </summary>
    internal static class HeadHeightPatch
    {
        private static readonly MethodInfo LocalPositionGetter =
            AccessTools.PropertyGetter(typeof(Transform), "localPosition");

        private static readonly MethodInfo Helper =
            AccessTools.Method(typeof(HeightRig), nameof(HeightRig.LocalPosition));

        private static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions)
        {
            foreach (var ci in instructions)
            {
                // A getter can be reached through either call or callvirt, so both forms are
                // matched. Only the exact localPosition getter is swapped; localPosition setters
                // and other calls pass through untouched.
                if ((ci.opcode == OpCodes.Callvirt || ci.opcode == OpCodes.Call)
                    && ci.operand is MethodInfo m && m == LocalPositionGetter)
                {
                    // The helper is static, so the call becomes a plain call. The Transform that
                    // was already pushed for the instance getter stays on the stack and becomes
                    // the helper's argument.
                    ci.opcode = OpCodes.Call;
                    ci.operand = Helper;
                }

                yield return ci;
            }
        }

        public static void Apply(Harmony harmony)
        {
            var targets = new[]
            {
                AccessTools.Method(typeof(FVRPlayerBody), "PlayerEntityUpdate"),
                AccessTools.Method(typeof(FVRMovementManager), "UpdateSmoothLocomotion"),
                AccessTools.Method(typeof(FVRMovementManager), "FindValidPointCurved"),
                AccessTools.Method(typeof(FVRMovementManager), "FindValidPointCurvedForRotatedTeleport"),
                AccessTools.Method(typeof(TacticalCardboardBox), "FVRUpdate"),
            };
            var transpiler = new HarmonyMethod(typeof(HeadHeightPatch), nameof(Transpile));

            var done = 0;
            foreach (var m in targets)
            {
                // AccessTools.Method gives null for a method it cannot find. That target is left
                // out of the patched count, so the log then reads fewer than five.
                if (m == null)
                {
                    continue;
                }

                try
                {
                    harmony.Patch(m, transpiler: transpiler);
                    done++;
                }
                catch (System.Exception ex)
                {
                    Plugin.Log.LogWarning($"[Move] head-height reader {m.DeclaringType.Name}.{m.Name} not patched: {ex.Message}");
                }
            }

            Plugin.Log.LogInfo($"[Move] head-height readers patched: {done} of {targets.Length}.");
        }
    }
}
