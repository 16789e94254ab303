using System.Collections.Generic;
using FistVR;
using HarmonyLib;
using UnityEngine;
using Kickback.Core.Reload;

namespace Kickback.Reload
{
    /// Ejects the magazine of a held gun when the other hand's held object
    /// strikes the magazine release paddle.
    internal static class PaddleFlick
    {
        /// How close the other hand's object is to the paddle before it counts
        /// as contact.
        private const float Touch = 0.012f;

        /// A fingertip arriving rather than a hand resting on it for a moment.
        private const float MinSpeed = 0.5f;

        /// Once is one flick; a fresh flick needs a fresh approach.
        private const float Cooldown = 0.5f;

        /// Time of the last flick per gun, and every gun seen with a paddle.
        private static readonly Dictionary<FVRFireArm, float> Last = new Dictionary<FVRFireArm, float>();
        private static readonly HashSet<FVRFireArm> Paddled = new HashSet<FVRFireArm>();

        public static bool HasPaddle(FVRFireArm gun) =>
            gun != null && Paddled.Contains(gun);

        public static void Step(PhysicalMagazineReleaseLatch latch)
        {
            FVRFireArm gun = latch.FireArm;
            // The gun is recorded before the setting check, so HasPaddle still answers while
            // flicks are turned off.
            if (gun != null && !Paddled.Contains(gun))
            {
                // Only destroyed guns are pruned, and only once the set grows past 128.
                if (Paddled.Count > 128)
                    Paddled.RemoveWhere(g => g == null);
                Paddled.Add(gun);
            }

            if (!ReloadSettings.PaddleFlick) return;
            if (gun == null || gun.Magazine == null || !gun.IsHeld
                || gun.m_hand == null || gun.RootRigidbody == null) return;

            float last;
            // Within half a second of a flick on this gun, nothing else is checked.
            if (Last.TryGetValue(gun, out last) && Time.time - last < Cooldown) return;

            FVRViveHand hand = gun.m_hand.OtherHand;
            FVRPhysicalObject finger = hand == null ? null : hand.CurrentInteractable as FVRPhysicalObject;
            if (finger == null || finger == gun || finger.RootRigidbody == null) return;

            // Distance to the whole paddle collider rather than the latch's
            // position.
            Collider[] paddleColliders = latch.GetComponentsInChildren<Collider>();
            Vector3 at = latch.transform.position;
            float near = float.MaxValue;
            foreach (Collider mine in paddleColliders)
            {
                if (mine.isTrigger) continue;
                foreach (Collider theirs in finger.GetComponentsInChildren<Collider>())
                {
                    if (theirs.isTrigger) continue;
                    Vector3 point;
                    float gap = Gap(theirs, mine, out point);
                    if (gap < near) { near = gap; at = point; }
                }
            }
            // With no solid collider on either side, near stays at float.MaxValue, so no flick
            // happens.
            if (near > Touch) return;

            // Velocity is taken relative to the gun at the contact point, so both hands moving
            // together does not count. For example, a finger at 0.8 m/s forward against a gun
            // point at 0.2 gives 0.6, which is enough.
            Vector3 velocity = finger.RootRigidbody.velocity
                - gun.RootRigidbody.GetPointVelocity(at);
            if (Vector3.Dot(velocity, gun.transform.forward) < MinSpeed) return;

            // Clearing every entry past 32 also drops cooldowns that are still running.
            if (Last.Count > 32) Last.Clear();
            Last[gun] = Time.time;
            gun.EjectMag(true);
            ReloadUtil.Pulse(hand, 0.020f, 220f, 0.45f);
            ReloadUtil.Pulse(gun.m_hand, 0.020f, 220f, 0.35f);
        }

        /// The size of the gap between the two shapes and the point on the
        /// paddle's side of it; zero when they overlap. Where penetration cannot
        /// be computed, the closest points are walked down from the paddle's
        /// bounds instead.
        private static float Gap(Collider held, Collider paddle, out Vector3 at)
        {
            Vector3 direction;
            float distance;
            at = paddle.bounds.center;
            try
            {
                if (Physics.ComputePenetration(held, held.transform.position, held.transform.rotation,
                                               paddle, paddle.transform.position, paddle.transform.rotation,
                                               out direction, out distance))
                    return 0f;
            }
            catch (System.Exception) { }

            // Two rounds of projecting back and forth, starting from the paddle's bounds centre,
            // approach the nearest pair of points.
            Vector3 onHeld = Closest(held, at);
            at = Closest(paddle, onHeld);
            onHeld = Closest(held, at);
            at = Closest(paddle, onHeld);
            return Vector3.Distance(onHeld, at);
        }

        private static Vector3 Closest(Collider c, Vector3 p)
        {
            MeshCollider mesh = c as MeshCollider;
            // Physics.ClosestPoint takes only box, sphere, capsule and convex mesh colliders, so
            // other meshes use their bounds.
            if (mesh != null && !mesh.convex) return c.ClosestPointOnBounds(p);
            try { return Physics.ClosestPoint(p, c, c.transform.position, c.transform.rotation); }
            catch (System.Exception) { return c.ClosestPointOnBounds(p); }
        }
    }

    [HarmonyPatch(typeof(PhysicalMagazineReleaseLatch), "FixedUpdate")]
    internal static class PaddleFlickPatch
    {
        private static void Postfix(PhysicalMagazineReleaseLatch __instance)
        {
            try { PaddleFlick.Step(__instance); }
            catch (System.Exception ex)
            {
                Plugin.Log.LogError("Paddle flick failed: " + ex);
            }
        }
    }
}
