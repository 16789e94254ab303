/*
 * Turns a batch of simulated recoil impacts into controller vibration and, for shouldered shots, a
 * brief head shake. Play picks a primary and an optional support hand, Pulse maps each impact's
 * kind and impulse to amplitude, frequency and duration, and Vibrate sends that to each hand
 * present. HeadKick reaches the game's screen shake through a reflected non-public method and does
 * nothing when it or the shake objects are absent.
 */
using System.Collections.Generic;
using System.Reflection;
using FistVR;
using UnityEngine;
using Valve.VR;
using Kickback.Core;

namespace Kickback
{
    internal static class Feel
    {
        /// <summary>
        /// Looked up once; it is null when no matching method exists, which HeadKick checks before
        /// each use.
        /// </summary>
        static readonly MethodInfo EnableShake =
            typeof(ScreenShake).GetMethod("EnableShake", BindingFlags.Instance | BindingFlags.NonPublic);

        // A two-handed rifle is one body, but each grip that holds it absorbs a share
        // of the impulse instead of the primary hand carrying all of it.
        const float SupportShare = 0.7f;

        public static void Play(FVRFireArm gun, List<RecoilSim.Impact> impacts, bool shouldered)
        {
            if (impacts.Count == 0) return;

            bool hapticsOn = Settings.HapticsScale > 0f && GM.Options.ControlOptions.HapticsState != ControlOptions.HapticsMode.Disabled;
            var primary = gun.m_hand;
            FVRViveHand support = null;
            // An alternate grip takes precedence; if it exists but holds no hand, support stays
            // null and Vibrate skips it.
            if (gun.AltGrip != null) support = gun.AltGrip.m_hand;
            else if (gun.IsTwoHandStabilized() && primary != null) support = primary.OtherHand;

            foreach (var impact in impacts)
            {
                if (hapticsOn)
                {
                    Pulse(impact, out float amp, out float freq, out float dur);
                    // The user scale is applied before the support share, so amp 0.85 at scale 1
                    // gives the support hand 0.595; anything above 1 is clamped in Vibrate.
                    amp *= Settings.HapticsScale;
                    Vibrate(primary, dur, freq, amp);
                    Vibrate(support, dur, freq, amp * SupportShare);
                }
                // The firing impulse kicks the head too, but only when the gun is shouldered.
                if (impact.Kind == RecoilSim.ImpactKind.Shot && shouldered && Settings.HeadKickScale > 0f)
                    HeadKick(Mathf.Min(1.5f, 0.08f * (float)impact.Impulse) * Settings.HeadKickScale);
            }
        }

        static void HeadKick(float magnitude)
        {
            var shake = ScreenShake.instance;
            if (shake == null || shake.vrShake == null || EnableShake == null) return;
            shake.vrShake.Shake(new ScreenShake.ShakeProfile(magnitude, 0.15f, 2f), ScreenShake.VignetteProfile.None);
            EnableShake.Invoke(shake, new object[] { 0.15f });
        }

        static void Pulse(RecoilSim.Impact i, out float amp, out float freq, out float dur)
        {
            float k = (float)i.Impulse;
            switch (i.Kind)
            {
                case RecoilSim.ImpactKind.Shot:
                    // For a Shot with impulse 10 and peak pressure 2e8: amp 0.2+0.65 = 0.85, freq
                    // 120+120×0.5 = 180, dur min(0.06, 0.045) = 0.045; its head kick is min(1.5,
                    // 0.8) = 0.8 before scaling.
                    amp = Mathf.Clamp01(0.2f + 0.065f * k);
                    freq = 120f + 120f * Mathf.Clamp01((float)(i.PeakPressure / 4e8));
                    dur = Mathf.Min(0.06f, 0.025f + 0.002f * k);
                    break;
                case RecoilSim.ImpactKind.RearStop:
                    amp = Mathf.Clamp01(0.15f + 0.3f * k);
                    freq = 260f;
                    dur = 0.015f;
                    break;
                default:
                    amp = Mathf.Clamp01(0.1f + 0.25f * k);
                    freq = 320f;
                    dur = 0.012f;
                    break;
            }
        }

        internal static void Vibrate(FVRViveHand hand, float duration, float frequency, float amplitude)
        {
            if (hand == null || hand.Vibration == null || amplitude < 0.01f) return;
            hand.Vibration.Execute(0f, duration, frequency, Mathf.Clamp01(amplitude), hand.HandSource);
        }
    }
}
