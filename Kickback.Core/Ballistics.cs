using System;

namespace Kickback.Core
{
    /// <summary>Per-round load data. SI units throughout: kg, m, s, Pa.</summary>
    public class Loading
    {
        public string Name;
        public double BulletMass;
        /// <summary>At the muzzle, metres per second.</summary>
        public double MuzzleVelocity;
        /// <summary>Powder mass in kilograms. Zero if not weighed.</summary>
        public double ChargeMass;
        public double BoreDiameter;
        /// <summary>Peak pressure. Zero if unknown.</summary>
        public double MaxPressure;
        public double CaseVolume;
        /// <summary>Scale on the gas momentum leaving the muzzle after the bullet.</summary>
        public double GasFactor = 1.5;

        /// <summary>Case volume, or an estimate from the charge mass.</summary>
        public double EffectiveCaseVolume(double charge)
        {
            // With no case volume given, the estimate grows linearly with the charge: 0.002 kg
            // gives 0.002 / 900 / 0.9 ≈ 2.47e-6 m³.
            return CaseVolume > 0 ? CaseVolume : charge / 900.0 / 0.9;
        }

        /// <summary>Charge mass estimated from the bullet's muzzle energy.</summary>
        public static double EstimateCharge(double bulletMass, double velocity)
        {
            // Linear in muzzle energy: 0.008 kg at 350 m/s carries 490 J, giving about 4.1e-4 kg.
            // A zero velocity gives a zero charge.
            return 0.5 * bulletMass * velocity * velocity / 1.2e6;
        }
    }

    /// <summary>One shot: gas force against time, and its impulse.</summary>
    public class RecoilCurve
    {
        public double PeakPressure;
        public double TimeToPeak;
        public double ExitTime;
        /// <summary>Gas pressure term at bullet exit.</summary>
        public double ExitPressure;
        public double GasTau;

        const double GasCutoff = 12.0;

        double _boreScale;
        double _gasF0;

        public double BoreImpulse { get; private set; }
        public double GasImpulse { get; private set; }
        public double TotalImpulse { get { return BoreImpulse + GasImpulse; } }
        /// <summary>
        /// The gas tail is cut off after twelve time constants, and Force returns zero from then
        /// on.
        /// </summary>
        public double Duration { get { return ExitTime + GasCutoff * GasTau; } }

        /// <summary>
        /// Both impulses and both force scales change together, so Force still integrates to
        /// TotalImpulse. Times and pressures are left as they are.
        /// </summary>
        public RecoilCurve Scaled(double scale)
        {
            var c = (RecoilCurve)MemberwiseClone();
            c.BoreImpulse *= scale;
            c.GasImpulse *= scale;
            c._boreScale *= scale;
            c._gasF0 *= scale;
            return c;
        }

        /// <summary>
        /// The bore phase peaks at t = TimeToPeak with value _boreScale. After ExitTime the gas
        /// phase decays from _gasF0.
        /// </summary>
        public double Force(double t)
        {
            if (t < 0 || t > Duration) return 0;
            if (t < ExitTime)
            {
                double u = t / TimeToPeak;
                return _boreScale * u * Math.Exp(1.0 - u);
            }
            return _gasF0 * Math.Exp(-(t - ExitTime) / GasTau);
        }

        internal static RecoilCurve Create(double peakPressure, double tp, double exitU,
                                           double boreForceScale, double boreImpulse, double gasImpulse,
                                           double exitPressure, double gasTau)
        {
            // _gasF0 is chosen so that the exponential over the cut-off window integrates to
            // exactly gasImpulse.
            return new RecoilCurve
            {
                PeakPressure = peakPressure,
                TimeToPeak = tp,
                ExitTime = exitU * tp,
                ExitPressure = exitPressure,
                GasTau = gasTau,
                BoreImpulse = boreImpulse,
                GasImpulse = gasImpulse,
                _boreScale = boreForceScale,
                _gasF0 = gasImpulse / (gasTau * (1.0 - Math.Exp(-GasCutoff))),
            };
        }
    }

    /// <summary>
    /// Interior ballistics in closed form: the force-time curve of a loading fired through a
    /// barrel of given travel, a bore phase followed by an exponentially decaying gas phase
    /// after bullet exit.
    /// </summary>
    /// <remarks>
    /// The exit position is either a default or solved so that the model's peak reproduces a
    /// fraction of the loading's listed maximum pressure.
    /// </remarks>
    public static class Ballistics
    {
        /// <summary>Fraction of the listed maximum pressure the model's peak is solved to.</summary>
        const double PressureTargetFraction = 0.90;

        /// <summary>Used when no peak pressure is known.</summary>
        const double DefaultExitU = 4.5;

        const double JetThrustCoefficient = 1.25;

        /// <summary>Isentropic index of the gas expansion after burnout.</summary>
        const double GasGamma = 1.25;

        const double BurnoutU = 2.0;

        /// <summary>
        /// G is the integral of u·e^(1−u) from 0 to u, and H is the integral of G. Together they
        /// give the bore force shape, its velocity and its travel, in units of the time to peak.
        /// </summary>
        static double G(double u) { return Math.E * (1.0 - (1.0 + u) * Math.Exp(-u)); }
        static double H(double u) { return Math.E * (u - 2.0 + (2.0 + u) * Math.Exp(-u)); }

        /// <summary>
        /// <paramref name="muzzleVelocity" />, if positive, overrides the loading's own figure.
        /// </summary>
        public static RecoilCurve Solve(Loading l, double travel, double muzzleVelocity = 0)
        {
            if (travel <= 0) throw new ArgumentException("barrel travel must be positive", "travel");

            double v = muzzleVelocity > 0 ? muzzleVelocity : l.MuzzleVelocity;
            double charge = l.ChargeMass > 0 ? l.ChargeMass : Loading.EstimateCharge(l.BulletMass, v);
            double area = Math.PI / 4 * l.BoreDiameter * l.BoreDiameter;

            // The charge adds a third of its mass to the accelerated mass here, but half of it to
            // the recoiling momentum below.
            double mEff = l.BulletMass + charge / 3.0;
            double exitU = DefaultExitU;
            if (l.MaxPressure > 0)
                exitU = SolveExitU(PressureTargetFraction * l.MaxPressure, v, travel, mEff, area);

            // Time scale and peak for the given exit position.
            double timeToPeak = travel / v * G(exitU) / H(exitU);
            // This is the model's peak pressure, from solving travel and exit velocity for the
            // time to peak. It is passed on as PeakPressure.
            double peakPressure = v / (timeToPeak * G(exitU)) * mEff / area;
            double boreImpulse = (l.BulletMass + charge / 2.0) * v;
            // The bore phase integrates to boreImpulse by exit: boreForceScale · timeToPeak · G(exitU)
            // equals (BulletMass + charge/2) · v.
            double boreForceScale = peakPressure * area * (l.BulletMass + charge / 2.0) / mEff;

            // Gas impulse after bullet exit, from the charge momentum scaled by the gas factor.
            double gasImpulse = charge * v * Math.Max(0.0, l.GasFactor - 0.5);

            // Position and pressure at burnout.
            double uB = Math.Min(BurnoutU, exitU);
            // H rises with u and uB never exceeds exitU, so z never exceeds travel and the volume
            // ratio below is at least 1.
            double z = travel * H(uB) / H(exitU);
            // Model pressure at burnout, read off the bore curve at uB.
            double burnoutPressure = peakPressure * uB * Math.Exp(1.0 - uB);

            // Expand the burnout pressure isentropically to the volume at bullet exit.
            double caseVolume = l.EffectiveCaseVolume(charge);
            double volumeAtExit = caseVolume + area * travel;
            double volumeAtBurnout = caseVolume + area * z;
            double volumeRatio = volumeAtExit / volumeAtBurnout;
            double exitPressure = burnoutPressure * Math.Pow(volumeRatio, -GasGamma);

            // The gas force starts at about GasGamma · exitPressure · area. With no gas impulse the
            // small constant keeps the curve finite, and the tail then carries zero force.
            double gasTau = gasImpulse > 0
                ? gasImpulse / (GasGamma * exitPressure * area)
                : 1e-4;

            return RecoilCurve.Create(peakPressure, timeToPeak, exitU,
                                      boreForceScale, boreImpulse, gasImpulse,
                                      exitPressure, gasTau);
        }

        /// <summary>
        /// Bisect on the exit position until the model's peak pressure hits the target.
        /// </summary>
        static double SolveExitU(double targetPeak, double v, double travel, double mEff, double area)
        {
            // The bracket is in units of the time to peak. A target beyond the peaks reachable in
            // it returns a value near the nearer end.
            double lo = 1.2;
            double hi = 14.0;
            // Sixty halvings of a bracket 12.8 wide end far below double precision.
            for (int i = 0; i < 60; i++)
            {
                double mid = 0.5 * (lo + hi);
                double timeToPeak = travel / v * G(mid) / H(mid);
                double peak = v / (timeToPeak * G(mid)) * mEff / area;
                // This assumes the peak rises with the exit position, so a peak that is too low
                // moves the lower bound up.
                if (peak < targetPeak) lo = mid; else hi = mid;
            }
            return 0.5 * (lo + hi);
        }
    }
}
