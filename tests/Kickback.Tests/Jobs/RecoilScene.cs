using System.Collections.Generic;
using System.Reflection;
using FistVR;
using Kickback.Example;
using UnityEngine;
using Valve.VR;
using Xunit;

namespace Kickback.Tests.Jobs
{
    /// <summary>Scene steps the recoil job tests share: settings, a measured shot, supports, putting the player back.</summary>
    internal static class RecoilScene
    {
        /// <summary>Clicks the Recoil section's button round until its label starts with the given text.</summary>
        public static void Set(string label) => PluginFixture.Set("Recoil", label);

        /// <summary>
        /// Chambers a round, fires, and gives the muzzle's largest turn away from its aim in the
        /// next 0.4 s (degrees); then lets the gun settle for 0.6 s.
        /// </summary>
        public static float Kick(FVRFireArm gun)
        {
            Host.Chamber(gun);
            Vector3 aim = gun.GetMuzzle().forward;
            Assert.True(Host.Fire(gun));
            float peak = 0f;
            for (int i = 0; i < 36; i++)
            {
                Host.Frames(1);
                peak = Mathf.Max(peak, Vector3.Angle(aim, gun.GetMuzzle().forward));
            }
            Host.Frames(54);
            return peak;
        }

        /// <summary>One of vanilla recoil's private accumulators.</summary>
        public static float Accumulator(FVRFireArm gun, string field) =>
            (float)typeof(FVRFireArm).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(gun);

        /// <summary>The pulses a hand has had since the count given.</summary>
        public static List<SteamVR_Action_Vibration.Pulse> PulsesSince(FVRViveHand hand, int count) =>
            hand.Vibration.Pulses.GetRange(count, hand.Vibration.Pulses.Count - count);

        /// <summary>Puts the left hand's palm under the front of the gun: near enough to steady it.</summary>
        public static void Cup(FVRFireArm gun)
        {
            Host.LeftHand.transform.position = gun.transform.TransformPoint(new Vector3(0f, -0.1f, 0.03f));
        }

        /// <summary>A stock at the gun's back end, 0.45 m behind it: with the pistol in the right hand it is at the shoulder.</summary>
        public static void Stock(FVRFireArm gun, bool active)
        {
            if (gun.StockPos == null) gun.StockPos = Host.Child(gun.transform, "Stock", new Vector3(0f, 0f, -0.45f));
            gun.HasActiveShoulderStock = active;
        }

        /// <summary>Lets go of the gun, destroys it and puts the hands and the head back where the scene has them.</summary>
        public static void Clear(FVRFireArm gun)
        {
            if (gun != null)
            {
                if (gun.AltGrip != null) gun.AltGrip.EndInteraction(gun.AltGrip.m_hand);
                if (gun.m_hand != null) gun.EndInteraction(gun.m_hand);
                Object.Destroy(gun.gameObject);
            }
            Host.LeftHand.transform.localPosition = Host.LeftHandHome;
            Host.RightHand.transform.localPosition = Host.RightHandHome;
            Host.LeftHand.transform.localRotation = Host.RightHand.transform.localRotation = Host.Body.Head.localRotation = Quaternion.identity;
            Host.Frames(2);
        }
    }
}
