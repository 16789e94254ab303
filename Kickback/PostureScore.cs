using FistVR;
using UnityEngine;

namespace Kickback
{
    /// <summary>
    /// Scores how the shooter holds the gun from three cues: the holding arm lined up
    /// behind it, the eyes along the barrel and the gun held level.
    /// </summary>
    internal static class PostureScore
    {
        /// <summary>The shoulder's offset from the torso: to the side, forward and up.</summary>
        const float ShoulderSide = 0.15f, ShoulderForward = 0.1f, ShoulderUp = 0.1f;

        public struct Result
        {
            /// <summary>
            /// Each cue scores at most 1, and Quality is their product.
            /// </summary>
            public float Quality;
            public float ArmLine;
            public float Cant;
            public float Gaze;
            public override string ToString() =>
                "q" + Quality.ToString("0.00") + " (arm " + ArmLine.ToString("0.00")
                + ", cant " + Cant.ToString("0.00") + ", gaze " + Gaze.ToString("0.00") + ")";
        }

        public static Result Measure(FVRFireArm gun, bool shouldered)
        {
            var r = new Result { ArmLine = 1f, Cant = 1f, Gaze = 1f };
            var body = GM.CurrentPlayerBody;
            var hand = gun.m_hand;
            var forward = gun.transform.forward;

            // The gun's roll away from level about the barrel axis.
            var self = Vector3.ProjectOnPlane(gun.transform.up, forward);
            var level = Vector3.ProjectOnPlane(Vector3.up, forward);
            // With the barrel pointing straight up or down there is no level direction, so Cant
            // stays 1.
            if (self.sqrMagnitude > 1e-4f && level.sqrMagnitude > 1e-4f)
            {
                float cant = Vector3.Angle(self, level);
                // A roll of 20° or less scores 1, and 80° or more scores 0.3; 50° gives 0.65.
                r.Cant = Mathf.Lerp(0.3f, 1f, Mathf.InverseLerp(80f, 20f, cant));
            }

            if (body != null && body.Head != null)
            {
                float miss = Vector3.Angle(body.Head.forward, forward);
                // A head within 25° of the barrel scores 1, and 75° or more scores 0.5.
                r.Gaze = Mathf.Lerp(0.5f, 1f, Mathf.InverseLerp(75f, 25f, miss));
            }

            // A shouldered gun keeps ArmLine at 1. The shoulder point is estimated from the torso.
            if (!shouldered && body != null && body.Torso != null && hand != null && hand.PalmTransform != null)
            {
                var t = body.Torso;
                float side = hand.IsThisTheRightHand ? ShoulderSide : -ShoulderSide;
                var shoulder = t.position + t.right * side + t.forward * ShoulderForward + t.up * ShoulderUp;
                var toPalm = hand.PalmTransform.position - shoulder;
                if (toPalm.magnitude < 0.12f)
                    r.ArmLine = 0.6f;   // the palm is too close to the shoulder to give a direction
                else
                {
                    float dev = Vector3.Angle(toPalm, forward);
                    // A deviation of 25° or less from the barrel scores 1, and 85° or more scores
                    // 0.
                    r.ArmLine = Mathf.Lerp(0f, 1f, Mathf.InverseLerp(85f, 25f, dev));
                }
            }

            // Example: cant 0.65, gaze 1 and arm 0.5 give a quality of 0.325.
            r.Quality = Mathf.Clamp01(r.ArmLine * r.Cant * r.Gaze);
            return r;
        }
    }
}
