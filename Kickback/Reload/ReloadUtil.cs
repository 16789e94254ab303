using System.Reflection;
using FistVR;
using HarmonyLib;
using UnityEngine;
using Kickback.Core;

namespace Kickback.Reload
{
    // Free-pose read-back and velocity driving. The pose targets are private to FVRPhysicalObject,
    // so they are read by reflection.
    internal static class ReloadUtil
    {
        /// <summary>
        /// Looked up once. Each call below invokes them by reflection.
        /// </summary>
        private static readonly MethodInfo PosTarget =
            AccessTools.Method(typeof(FVRPhysicalObject), "GetPosTarget");
        private static readonly MethodInfo RotTarget =
            AccessTools.Method(typeof(FVRPhysicalObject), "GetRotTarget");
        private static readonly MethodInfo GrabPos =
            AccessTools.Method(typeof(FVRPhysicalObject), "GetGrabPos");
        private static readonly MethodInfo GrabRot =
            AccessTools.Method(typeof(FVRPhysicalObject), "GetGrabRot");

        // Where the object ended up, expressed with its offset from the hand target kept - a magazine
        // the player grabs at some point along its length stays grabbed there while the guide drives
        // it.
        public static void FreePose(FVRPhysicalObject obj, out Vector3 pos, out Quaternion rot)
        {
            Vector3 target = (Vector3)PosTarget.Invoke(obj, null);
            Quaternion rawTarget = (Quaternion)RotTarget.Invoke(obj, null);
            Vector3 gp = (Vector3)GrabPos.Invoke(obj, null);
            Quaternion gr = (Quaternion)GrabRot.Invoke(obj, null);
            // Adds the hand's pull (target minus grab point) to the current pose, so the grab
            // offset along the object is kept.
            pos = obj.transform.position + (target - gp);
            rot = rawTarget * Quaternion.Inverse(gr) * obj.transform.rotation;
        }

        public static void Drive(FVRPhysicalObject obj, Vector3 pos, Quaternion rot, float dt)
        {
            Rigidbody r = obj.RootRigidbody;
            // Velocities that reach the pose in one step of dt, so dt must be above zero.
            r.velocity = (pos - obj.transform.position) / dt;
            float angle;
            Vector3 axis;
            (rot * Quaternion.Inverse(obj.transform.rotation)).ToAngleAxis(out angle, out axis);
            // Takes the short way round, so 350 degrees becomes -10.
            if (angle > 180f) angle -= 360f;
            // A near-identity turn can give an infinite axis, so it is treated as no spin.
            r.angularVelocity = Mathf.Abs(angle) < 0.001f || float.IsInfinity(axis.x)
                ? Vector3.zero : axis * (angle * Mathf.Deg2Rad / dt);
        }

        // The gun in the other hand, held directly or by an alternate grip.
        public static FVRFireArm GunInOtherHand(FVRViveHand hand)
        {
            // A null hand or an empty other hand gives null.
            FVRViveHand other = hand != null ? hand.OtherHand : null;
            FVRInteractiveObject interactable = other != null ? other.CurrentInteractable : null;
            FVRFireArm direct = interactable as FVRFireArm;
            if (direct != null) return direct;
            FVRAlternateGrip grip = interactable as FVRAlternateGrip;
            return grip != null ? grip.PrimaryObject as FVRFireArm : null;
        }

        // The object's item id, or its name when it has no wrapper.
        public static string Id(FVRPhysicalObject obj)
        {
            return obj.ObjectWrapper != null ? obj.ObjectWrapper.ItemID : obj.name;
        }

        public static void Pulse(FVRViveHand hand, float duration, float frequency, float amplitude)
        {
            if (ReloadSettings.Haptics) Feel.Vibrate(hand, duration, frequency, amplitude);
        }

        // Core Vec3/Quat beside UnityEngine's Vector3/Quaternion.
        public static Vec3 ToCore(Vector3 v)
        {
            return new Vec3(v.x, v.y, v.z);
        }

        public static Quat ToCore(Quaternion q)
        {
            // Core Quat takes w first, while Unity's Quaternion takes w last.
            return new Quat(q.w, q.x, q.y, q.z);
        }

        public static Vector3 ToUnity(Vec3 v)
        {
            // Core components are doubles, so they are narrowed to float.
            return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
        }

        public static Quaternion ToUnity(Quat q)
        {
            return new Quaternion((float)q.X, (float)q.Y, (float)q.Z, (float)q.W);
        }
    }
}
