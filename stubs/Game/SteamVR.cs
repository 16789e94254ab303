// Stand-in for the VR runtime's Unity binding (Valve.VR) as the game ships it: the input sources,
// the haptic action (every pulse asked of it is kept in Pulses) and the pose behaviour that puts a
// tracked device's pose on its object, relative to an origin. Written from the plug-in's calls.
using System.Collections.Generic;
using UnityEngine;

namespace Valve.VR
{
    public enum SteamVR_Input_Sources
    {
        Any,
        LeftHand,
        RightHand
    }

    /// <summary>A haptic action. Every pulse asked of it is kept, in order, in Pulses.</summary>
    public class SteamVR_Action_Vibration
    {
        /// <summary>One pulse: when it was asked (game time), its delay, length, frequency, strength and device.</summary>
        public struct Pulse
        {
            public float Time;
            public float SecondsFromNow;
            public float DurationSeconds;
            public float Frequency;
            public float Amplitude;
            public SteamVR_Input_Sources Source;
        }

        public readonly List<Pulse> Pulses = new List<Pulse>();

        public void Execute(float secondsFromNow, float durationSeconds, float frequency, float amplitude, SteamVR_Input_Sources inputSource)
        {
            Pulses.Add(new Pulse
            {
                Time = UnityEngine.Time.time,
                SecondsFromNow = secondsFromNow,
                DurationSeconds = durationSeconds,
                Frequency = frequency,
                Amplitude = amplitude,
                Source = inputSource,
            });
        }
    }

    /// <summary>
    /// Puts a tracked device's pose (set by the host, as the runtime would report it) on this
    /// object each frame: relative to origin when there is one, else as its local pose.
    /// </summary>
    public class SteamVR_Behaviour_Pose : MonoBehaviour
    {
        public Transform origin;

        /// <summary>The device's pose in the tracking space.</summary>
        public Vector3 TrackedPosition;
        public Quaternion TrackedRotation = Quaternion.identity;

        private void Update()
        {
            if (origin != null)
            {
                transform.position = origin.TransformPoint(TrackedPosition);
                transform.rotation = origin.rotation * TrackedRotation;
            }
            else
            {
                transform.localPosition = TrackedPosition;
                transform.localRotation = TrackedRotation;
            }
        }
    }
}
