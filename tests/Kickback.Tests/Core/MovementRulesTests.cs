/*
 * Unit tests for the movement rules, run on fixed inputs at a 90 Hz step. They cover stance
 * readings from eye height, the gait's step events and how far they carry, load factors, and a
 * glide that eases a value to a target. Each test calls the static rules or a single Gait instance
 * directly, with no scene, so the asserted numbers pin the rules' ranges and ratios.
 */
using System.Collections.Generic;
using Kickback.Core.Movement;
using Xunit;

namespace Kickback.Tests.Core
{
    public class MovementRulesTests
    {
        /// <summary>
        /// One frame at 90 Hz; per-frame distances below are speed times this, e.g. 1.5 * Dt is
        /// 1/60 m.
        /// </summary>
        const double Dt = 1.0 / 90.0;

        [Fact]
        public void Stance_SeatedReadingsAndCrouch()
        {
            Assert.True(Stance.PlausibleSeatedEyes(1.2));
            Assert.False(Stance.PlausibleSeatedEyes(1.7));   // standing
            Assert.False(Stance.PlausibleSeatedEyes(0.0));   // unreadable
            // The offset is standing height minus the seated reading, 1.65 − 1.2 = 0.45; a reading
            // above the standing height gives zero rather than a negative offset.
            Assert.Equal(0.45, Stance.SeatedOffset(1.65, 1.2), 9);
            Assert.Equal(0.0, Stance.SeatedOffset(1.65, 1.7));
            Assert.Equal(0.55, Stance.Depth(1.65), 2);
            // At zero both factors are exactly 1, so their product can be compared with 1.0
            // exactly.
            Assert.Equal(1.0, Stance.StepVolume(0) * Stance.HearingFactor(0));
            Assert.True(Stance.StepVolume(1) < 1 && Stance.HearingFactor(1) < 1);
        }

        [Fact]
        public void Gait_StepsAlternateNoneAirborneAndSettleOnStop()
        {
            var gait = new Gait();
            var steps = new List<Gait.Step>();
            // 270 frames at 1.5 m/s is 3 s and 4.5 m of walking, enough for at least four steps,
            // which must start on Left and alternate.
            for (int i = 0; i < 270; i++)
            {
                var s = gait.Advance(1.5 * Dt, 1.5, true, Dt);
                if (s != Gait.Step.None) steps.Add(s);
            }
            Assert.True(steps.Count >= 4);
            for (int i = 0; i < steps.Count; i++)
                Assert.Equal(i % 2 == 0 ? Gait.Step.Left : Gait.Step.Right, steps[i]);

            // With the third argument false, no step is reported even though the same distance is
            // passed each frame.
            for (int i = 0; i < 90; i++)
                Assert.Equal(Gait.Step.None, gait.Advance(1.5 * Dt, 1.5, false, Dt));

            steps.Clear();
            // Zero distance and speed with the flag back on must give exactly one Run event over
            // these two seconds, and no Left or Right.
            for (int i = 0; i < 180; i++)
            {
                var s = gait.Advance(0, 0, true, Dt);
                if (s != Gait.Step.None) steps.Add(s);
            }
            Assert.Equal(new[] { Gait.Step.Run }, steps);
        }

        [Fact]
        public void Gait_LoudnessBySpeed()
        {
            Assert.Equal(0.0, Gait.HearingRange(0.5));
            Assert.Equal(0.0, Gait.HearingLoudness(0.5));
            // The bounds fit about four metres of range per m/s: 1.5 → 6, 3.5 → 14, 5.5 → 22,
            // while 0.5 m/s is silent.
            Assert.InRange(Gait.HearingRange(1.5), 5, 7);
            Assert.InRange(Gait.HearingRange(3.5), 13, 15);
            Assert.InRange(Gait.HearingRange(5.5), 21, 23);
            Assert.True(Gait.HearingLoudness(3.5) > Gait.HearingLoudness(1.5));
            Assert.True(Gait.Volume(0) > 0 && Gait.Volume(0) < Gait.Volume(1.5));
            Assert.True(Gait.Volume(1.5) < Gait.Volume(5.5) && Gait.Volume(5.5) <= 1);
        }

        [Fact]
        public void Load_CountsFromFiveKgScaledByWeight()
        {
            // With the first argument at 5, or the second at 0, every factor stays at exactly 1.
            foreach (var e in new[] { Load.Evaluate(30, 0), Load.Evaluate(5, 1) })
            {
                Assert.Equal(1.0, e.Speed);
                Assert.Equal(1.0, e.Sprint);
                Assert.Equal(1.0, e.Rate);
            }
            var one = Load.Evaluate(15, 1);
            var two = Load.Evaluate(15, 2);
            Assert.True(one.Speed < 1 && one.Sprint < 1 && one.Rate < 1);
            // The drop below 1 is linear in the second argument: going from 1 to 2 doubles each
            // drop, to nine places.
            Assert.Equal(2 * (1 - one.Speed), 1 - two.Speed, 9);
            Assert.Equal(2 * (1 - one.Sprint), 1 - two.Sprint, 9);
            Assert.Equal(2 * (1 - one.Rate), 1 - two.Rate, 9);
        }

        [Fact]
        public void Glide_StartsFromRestAndArrivesWithoutOvershoot()
        {
            // The largest possible first-step speed from rest is accel·Dt = 16/90 ≈ 0.178; a
            // speed-up-then-brake run over 0.55 at 16 takes about 0.37 s, some 34 frames, well
            // inside the 180.
            double value = 0, speed = 0, target = 0.55, accel = 16;
            Glide.Step(ref value, ref speed, target, accel, Dt);
            Assert.InRange(speed, 1e-9, accel * Dt + 1e-12);
            for (int i = 0; i < 180; i++)
            {
                Glide.Step(ref value, ref speed, target, accel, Dt);
                // Checked every frame, so overshooting and coming back would fail.
                Assert.True(value <= target);
            }
            // Exact equality: the glide must land on the target and stop dead, not merely approach
            // it.
            Assert.Equal(target, value);
            Assert.Equal(0.0, speed);
        }
    }
}
