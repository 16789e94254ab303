namespace Kickback.Core
{
    /// <summary>
    /// Scales a hold by posture quality, from 0 (every joint at its worst) to 1 (the hold as
    /// authored). Each quantity moves linearly from its worst-case value to full strength.
    /// </summary>
    public static class Posture
    {
        /// <summary>Fraction of wrist stiffness kept at the worst posture.</summary>
        public const double WristAtWorst = 0.15;
        /// <summary>Fraction of the arm's translational stiffness kept at the worst posture.</summary>
        public const double ArmAtWorst = 0.5;
        public const double GripAtWorst = 0.35;
        public const double SupportAtWorst = 0.4;
        public const double YieldAtWorst = 0.35;
        /// <summary>Shake multiplier at the worst posture; falls to 1 at the best.</summary>
        public const double ShakeAtWorst = 2.5;

        /// <summary>Reference mass and reach for the drift scale below.</summary>
        public const double DriftReferenceMass = 3.0;
        public const double DriftReferenceReach = 0.12;

        /// <summary>
        /// Full weight at quality 1 and atWorst at 0. For example, the wrist at quality 0.5 keeps
        /// 0.15 + 0.85 · 0.5 = 0.575.
        /// </summary>
        static double Lerp(double atWorst, double quality)
        {
            return atWorst + (1.0 - atWorst) * quality;
        }

        /// <param name="shakeScale">Out: multiplier on the hold's posture shake.</param>
        public static HoldSpec Apply(HoldSpec hold, GunSpec gun, double quality, out double shakeScale)
        {
            // Quality outside 0..1 acts as the nearer end.
            double q = System.Math.Max(0, System.Math.Min(1, quality));
            var h = hold.With(new Contact[0]);
            h.AngularStiffness = hold.AngularStiffness * Lerp(WristAtWorst, q);
            h.LinearStiffness = hold.LinearStiffness * Lerp(ArmAtWorst, q);
            h.SlipTorque = hold.SlipTorque * Lerp(GripAtWorst, q);
            // Yield thresholds scale with posture and with the gun's mass and reach.
            double drift = Lerp(YieldAtWorst, q) * GunDrift(hold, gun);
            var cs = new System.Collections.Generic.List<Contact>();
            foreach (var c in hold.Contacts)
            {
                var n = c.At(c.Point);
                // Only two-way contacts lose stiffness; push-only contacts keep theirs. Every
                // contact's yield force is scaled.
                if (c.PushOnly == PushOnly.None)
                {
                    double s = Lerp(SupportAtWorst, q);
                    n.LinearStiffness = c.LinearStiffness * s;
                    n.AngularStiffness = c.AngularStiffness * s;
                }
                n.YieldForce = c.YieldForce * drift;
                cs.Add(n);
            }
            h.Contacts = cs;
            shakeScale = Lerp(ShakeAtWorst, q);
            return h;
        }

        /// <summary>
        /// Scale on contact yield for guns whose mass and reach differ from the reference:
        /// heavier guns, and guns whose centre of mass sits further from the nearest two-way
        /// contact, drift less. Clamped to 0.5–1.3.
        /// </summary>
        public static double GunDrift(HoldSpec hold, GunSpec gun)
        {
            // Reach starts as the centre of mass's distance from the gun origin, and drops to its
            // distance from the nearest two-way contact.
            double reach = gun.CenterOfMass.Length;
            foreach (var c in hold.Contacts)
            {
                if (c.PushOnly == PushOnly.None)
                    reach = System.Math.Min(reach, (gun.CenterOfMass - c.Point).Length);
            }
            // Mass is floored at 0.3 kg. A 1 kg gun gives 3^0.3 ≈ 1.39, which the clamp brings
            // down to 1.3. At 3 kg the factor is 1.
            double massFactor = System.Math.Pow(DriftReferenceMass / System.Math.Max(0.3, gun.Mass), 0.3);
            // There is no effect up to the reference reach. At twice it, 0.24 m, leverage is 1/1.5
            // ≈ 0.67.
            double leverage = 1.0 / (1.0 + 0.5 * System.Math.Max(0, reach - DriftReferenceReach) / DriftReferenceReach);
            return System.Math.Max(0.5, System.Math.Min(1.3, massFactor * leverage));
        }
    }
}
