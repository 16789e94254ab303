using System;
using FistVR;
using Kickback.Core;
using UnityEngine;

namespace Kickback
{
    /// <summary>
    /// Firing a round kicks the gun through Recoil(). Either vanilla does that, or the
    /// physics takes the shot and vanilla is skipped. With tracing on, the recoil
    /// accumulators are recorded before and after the shot.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(FVRFireArm), "Recoil")]
    internal static class RecoilPatch
    {
        private struct ShotState { public RecoilState Before; public bool Kickback; }

        /// <summary>
        /// Harmony hands the same __state to Postfix, carrying the before-snapshot and whether the
        /// physics took the shot.
        /// </summary>
        private static bool Prefix(FVRFireArm __instance, out ShotState __state)
        {
            // The snapshot is read only when tracing. Otherwise Before stays zero and is never
            // used.
            __state = new ShotState { Before = Plugin.TraceEnabled ? RecoilState.Read(__instance) : default(RecoilState) };

            try
            {
                // Any exception from the driver falls back to vanilla recoil for this shot.
                __state.Kickback = Driver.TryTakeShot(__instance);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Kickback shot failed, using vanilla: " + ex);
                __state.Kickback = false;
            }

            // Returning false skips vanilla Recoil, but Harmony still runs Postfix, so tracing
            // sees both paths.
            return !__state.Kickback; // skip vanilla when we have taken the shot
        }

        private static void Postfix(FVRFireArm __instance,
            bool twoHandStabilized, bool foregripStabilized, bool shoulderStabilized,
            FVRFireArmRecoilProfile overrideprofile, float VerticalRecoilMult,
            ShotState __state)
        {
            if (!Plugin.TraceEnabled) return;

            try
            {
                // Read after vanilla ran, or was skipped, so the trace holds the accumulators on
                // both sides of the shot.
                RecoilState after = RecoilState.Read(__instance);
                TraceRecorder.Instance.NoteShot(__instance, twoHandStabilized, foregripStabilized,
                    shoulderStabilized, overrideprofile, VerticalRecoilMult, __state.Before, after, __state.Kickback);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Recoil capture failed: " + ex);
            }
        }
    }

    /// <summary>Vanilla's recoil accumulators, read from the gun's private fields.</summary>
    internal struct RecoilState
    {
        public float X;
        public float Y;
        public float Z;
        public float LinearZ;
        public float MassDrift;
        public Vector2 LinearXY;

        /// <summary>
        /// Each field is looked up by name once. Every later read is a direct access to that
        /// private field.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<FVRFireArm, float> RX = HarmonyLib.AccessTools.FieldRefAccess<FVRFireArm, float>("m_recoilX");
        private static readonly HarmonyLib.AccessTools.FieldRef<FVRFireArm, float> RY = HarmonyLib.AccessTools.FieldRefAccess<FVRFireArm, float>("m_recoilY");
        private static readonly HarmonyLib.AccessTools.FieldRef<FVRFireArm, float> RZ = HarmonyLib.AccessTools.FieldRefAccess<FVRFireArm, float>("m_recoilZ");
        private static readonly HarmonyLib.AccessTools.FieldRef<FVRFireArm, float> RLZ = HarmonyLib.AccessTools.FieldRefAccess<FVRFireArm, float>("m_recoilLinearZ");
        private static readonly HarmonyLib.AccessTools.FieldRef<FVRFireArm, Vector2> RLXY = HarmonyLib.AccessTools.FieldRefAccess<FVRFireArm, Vector2>("m_recoilLinearXY");
        private static readonly HarmonyLib.AccessTools.FieldRef<FVRFireArm, float> RMD = HarmonyLib.AccessTools.FieldRefAccess<FVRFireArm, float>("m_massDriftInstability");

        public static RecoilState Read(FVRFireArm g)
        {
            return new RecoilState
            {
                X = RX(g), Y = RY(g), Z = RZ(g),
                LinearZ = RLZ(g), LinearXY = RLXY(g),
                MassDrift = RMD(g)
            };
        }

        private static readonly HarmonyLib.AccessTools.FieldRef<FVRFireArm, Vector3> RestPos =
            HarmonyLib.AccessTools.FieldRefAccess<FVRFireArm, Vector3>("m_recoilPoseHolderLocalPosStart");

        /// <summary>The holder's rest position (zero linear recoil).</summary>
        public static Vector3 HolderRestPosition(FVRFireArm g)
        {
            return RestPos(g);
        }

        /// <summary>
        /// Vanilla's holder pose from the current accumulators: linear recoil offset from
        /// the rest position, and the rotation with yaw and roll scaled by 0.8.
        /// </summary>
        public static void VanillaHolderPose(FVRFireArm g, Vector3 rest,
            out Vector3 localPos, out Quaternion localRot)
        {
            var s = Read(g);
            localPos = new Vector3(rest.x + s.LinearXY.x, rest.y + s.LinearXY.y, s.LinearZ);
            // Pitch is used as is, while yaw and roll are scaled by 0.8, so an accumulated yaw of
            // 10 gives 8°.
            localRot = Quaternion.Euler(s.X, s.Y * 0.8f, s.Z * 0.8f);
        }
    }
}
