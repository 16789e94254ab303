using System;
using System.Linq;
using Kickback.Core;
using Xunit;

namespace Kickback.Tests.Core
{
    /// <summary>
    /// A 9×19 shot from a 0.9 kg pistol, built and fired through Kickback.Core the way the
    /// plug-in's Driver does it.
    /// </summary>
    public class RecoilSimTests
    {
        const double Grain = 6.479891e-05;
        const double Psi = 6894.757;

        // Calibers.cs's 9×19 row for a stock round: 124 gr bullet, 5.5 gr charge, 9.02 mm bore,
        // 35000 psi, 0.86 cc, 350 m/s.
        static Loading NineByNineteen()
        {
            return new Loading
            {
                Name = "9x19",
                BulletMass = 124 * Grain,
                MuzzleVelocity = 350,
                ChargeMass = 5.5 * Grain,
                BoreDiameter = 0.00902,
                MaxPressure = 35000 * Psi,
                CaseVolume = 0.86e-6,
            };
        }

        static RecoilCurve Shot()
        {
            Loading load = NineByNineteen();
            // 0.117 m under pressure: a 0.127 m barrel less 1 cm.
            return Ballistics.Solve(load, 0.117, load.MuzzleVelocity);
        }

        // A 0.20 × 0.13 × 0.03 m pistol; points relative to the grip in the core frame.
        static GunSpec Pistol()
        {
            return new GunSpec
            {
                Name = "pistol",
                Mass = 0.9,
                Length = 0.2,
                CenterOfMass = new Vec3(0.03, 0.02, 0),
                BoreOrigin = new Vec3(0.12, 0.045, 0),
                Inertia = GunSpec.BoxInertia(0.9, 0.2, 0.13, 0.03),
                KickRollBias = 0.25,
            };
        }

        /// <summary>Fires one shot and follows the pitch for a second.</summary>
        static (double peak, double atOneSecond) Fire(GunSpec gun, HoldSpec hold)
        {
            var sim = new RecoilSim(gun, hold);
            sim.Fire(Shot());
            double peak = double.MinValue;
            for (int i = 0; i < 1000; i++)
            {
                sim.Advance(0.001);
                peak = Math.Max(peak, sim.PitchDeg);
            }
            return (peak, sim.PitchDeg);
        }

        [Fact]
        public void OneHand_FlipsUpAndComesBack_SupportAndShoulderKickLess()
        {
            var (peak, end) = Fire(Pistol(), References.OneHandFirm);
            Assert.InRange(peak, 2, 20);
            Assert.InRange(end, -1, 1);

            // Placed as the driver places them: a copy of the reference at a grip-relative point.
            var cup = References.OneHandFirm.With(new[] { References.SupportCup.At(new Vec3(0, -0.07, 0)) });
            var shoulder = References.OneHandFirm.With(new[] { References.Shoulder.At(new Vec3(-0.25, 0.03, 0)) });
            Assert.True(Fire(Pistol(), cup).peak < peak);
            Assert.True(Fire(Pistol(), shoulder).peak < peak);
        }

        [Fact]
        public void Mechanism_ImpactsAreShotThenRearStopThenBattery()
        {
            RecoilCurve curve = Shot();
            GunSpec gun = Pistol();
            // As GunModel.BuildMechanism sizes a slide: 28% of the mass, 3 cm stroke, 85% drive.
            gun.Mechanism = Mechanism.Sized("slide", 0.28 * gun.Mass, 0.03, 0.85, gun.BoreOrigin.Y, curve.TotalImpulse, gun.Mass);
            var sim = new RecoilSim(gun, References.OneHandFirm);
            sim.Fire(curve);
            sim.Advance(0.2);
            var kinds = sim.DrainImpacts().Select(i => i.Kind).ToArray();
            Assert.Equal(new[] { RecoilSim.ImpactKind.Shot, RecoilSim.ImpactKind.RearStop, RecoilSim.ImpactKind.Battery }, kinds);
        }

        [Fact]
        public void Posture_WorstKicksHarderThanBest()
        {
            GunSpec gun = Pistol();
            double shake;
            double worst = Fire(gun, Posture.Apply(References.OneHandFirm, gun, 0, out shake)).peak;
            double best = Fire(gun, Posture.Apply(References.OneHandFirm, gun, 1, out shake)).peak;
            Assert.True(worst > best);
        }

        [Fact]
        public void RecoilCurve_ForceIntegratesToTotalImpulse()
        {
            RecoilCurve curve = Shot();
            // The plug-in scales the curve by the kick setting; the scaled curve keeps the rule.
            foreach (RecoilCurve c in new[] { curve, curve.Scaled(0.6) })
            {
                int n = 200000;
                double dt = c.Duration / n, sum = 0;
                for (int i = 0; i < n; i++)
                    sum += c.Force((i + 0.5) * dt) * dt;
                Assert.Equal(c.TotalImpulse, sum, c.TotalImpulse * 1e-3);
            }
        }
    }
}
