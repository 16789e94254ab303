using FistVR;
using UnityEngine;

namespace Kickback.Movement
{
    // Seated mode: raises you by the difference between your real sitting eye
    // height and your standing eye height, so that when you sit down your
    // viewpoint is where it is when you are standing in the game.
    //
    // If the ceiling gets in the way the rise is cancelled (HeightRig.Blocked).
    //
    // Calibration takes the player's own head height over a short window and
    // stores the peak reading.
    internal static class Seated
    {
        private const float CalibrationSeconds = 2.5f;

        // How much seated mode raises you. 0 when off or not calibrated.
        public static float Offset => MovementSettings.SeatedOn && MovementSettings.SeatedEyes > 0f
            ? (float)Kickback.Core.Movement.Stance.SeatedOffset(MovementSettings.StandingEyes, MovementSettings.SeatedEyes) : 0f;

        // -----------------------------------------------------------------------
        // Calibration

        // -1 = idle; otherwise the time the current reading closes at.
        private static float _calibrateUntil = -1f;
        private static float _highest;

        /// <summary>
        /// StartCalibration always sets a time past zero, so -1 marks idle.
        /// </summary>
        public static bool Calibrating => _calibrateUntil > 0f;

        /// <summary>
        /// Rounded up: 2.1 s left shows as 3.
        /// </summary>
        public static int SecondsLeft => Mathf.CeilToInt(Mathf.Max(0f, _calibrateUntil - Time.time));

        // Why the last calibration did not take, for the button to repeat.
        public static string LastProblem { get; private set; }

        public static void StartCalibration()
        {
            _calibrateUntil = Time.time + CalibrationSeconds;
            _highest = 0f;
            LastProblem = null;
        }

        public static void Tick()
        {
            FVRPlayerBody body = Rig.Body;
            if (Calibrating)
            {
                // Local y, so the player's position in the scene does not count. With no head
                // reading, the peak stays 0.
                if (body != null && body.Head != null) _highest = Mathf.Max(_highest, body.Head.localPosition.y);
                if (Time.time >= _calibrateUntil)
                {
                    _calibrateUntil = -1f;
                    // When refused, a peak above 1.6 m is reported as a standing reading.
                    if (Kickback.Core.Movement.Stance.PlausibleSeatedEyes(_highest))
                    {
                        MovementSettings.SetSeatedEyes(_highest);
                        Plugin.Log.LogInfo($"[Move] seated height set: eyes at {_highest * 100f:0} cm sitting, raised {Offset * 100f:0} cm to " +
                                           $"{MovementSettings.StandingEyes * 100f:0} cm.");
                    }
                    else
                    {
                        // Keep the previous measurement, and say why this one was refused.
                        LastProblem = _highest > 1.6f ? "you seem to be standing" : "could not read your height";
                        Plugin.Log.LogInfo($"[Move] seated calibration rejected: highest reading {_highest * 100f:0} cm ({LastProblem}).");
                    }
                }
            }

            // Set every tick, so turning seated mode off or losing the measurement brings the base
            // back to zero and the rig eases down.
            HeightRig.SetBase(Offset);
        }
    }
}
