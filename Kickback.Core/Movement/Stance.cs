using System;

namespace Kickback.Core.Movement
{
    /// <summary>
    /// Body height rules: the seated lift, the crouch's depth, and how much a crouch quiets the
    /// steps. Heights in metres above the floor.
    /// </summary>
    public static class Stance
    {
        /// <summary>A seated eye reading above this is someone standing.</summary>
        const double MaxSeatedEyes = 1.6;
        /// <summary>A seated eye reading below this is no reading at all.</summary>
        const double MinSeatedEyes = 0.5;
        /// <summary>A full crouch takes a third of the standing head height: 0.55 m at 1.65 m.</summary>
        const double CrouchFraction = 1.0 / 3.0;
        /// <summary>Step volume kept at a full crouch.</summary>
        const double CrouchedVolume = 0.6;
        /// <summary>Loudness and range kept for sosigs at a full crouch.</summary>
        const double CrouchedHearing = 0.5;

        /// <summary>
        /// How far seated mode raises the player: from the seated eyes up to the standing eyes.
        /// Never negative, so a reading taken standing raises nothing.
        /// </summary>
        public static double SeatedOffset(double standingEyes, double seatedEyes)
        {
            return Math.Max(0, standingEyes - seatedEyes);
        }

        /// <summary>
        /// Whether a measured peak can be seated eyes: 1.6 m or below, and not so low that the
        /// head was never read (0.5 m and up).
        /// </summary>
        public static bool PlausibleSeatedEyes(double height)
        {
            return height >= MinSeatedEyes && height <= MaxSeatedEyes;
        }

        /// <summary>How far a full crouch lowers the head, from the standing head height.</summary>
        public static double Depth(double standingHeight)
        {
            return standingHeight * CrouchFraction;
        }

        /// <summary>
        /// Scale on the step sound for a crouch amount (0 standing, 1 full depth): 1 standing,
        /// 0.6 at full depth.
        /// </summary>
        public static double StepVolume(double crouchAmount)
        {
            return 1.0 - (1.0 - CrouchedVolume) * crouchAmount;
        }

        /// <summary>
        /// Scale on what sosigs hear (loudness and range) for a crouch amount: 1 standing, 0.5 at
        /// full depth.
        /// </summary>
        public static double HearingFactor(double crouchAmount)
        {
            return 1.0 - (1.0 - CrouchedHearing) * crouchAmount;
        }
    }
}
