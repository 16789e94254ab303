/*
 * Unit tests for the reload funnel geometry in the seat frame, where an object still outside lies
 * at negative Y with depth −Y. Normal() pins the mouth at 5 cm on preset 1, so capture, release
 * and weight can be checked at fractions of the edge, which is mouth plus range. The last test
 * drives a StackStroke along a short hand track and reads back the depth it reports.
 */
using Kickback.Core;
using Kickback.Core.Reload;
using Xunit;

namespace Kickback.Tests.Core
{
    public class RailFunnelTests
    {
        static readonly Quat Level = Quat.Identity;

        // Seat frame: an object still outside sits at negative Y, its depth is -Y.
        static Vec3 Out(double depth, double across = 0) { return new Vec3(across, -depth, 0); }

        /// <summary>
        /// Preset 1 with the mouth fixed, so every edge distance below is known.
        /// </summary>
        static RailFunnel Normal()
        {
            var f = RailFunnel.Preset(1);
            f.Mouth = 0.05;
            return f;
        }

        [Fact]
        public void Captures_OnTheAxisWithinRange_NotFarOffIt()
        {
            var f = Normal();
            double edge = f.Mouth + f.Range;
            Assert.True(f.Captures(Out(edge * 0.9), Level));
            // At the same depth but 30 cm across the axis there is no capture, so depth alone is
            // not enough.
            Assert.False(f.Captures(Out(edge * 0.9, 0.3), Level));
            Assert.False(f.Captures(Out(edge * 1.1), Level));
        }

        [Fact]
        public void Releases_OnlyWellPastCapture()
        {
            var f = Normal();
            double edge = f.Mouth + f.Range;
            Assert.False(f.Releases(Out(edge * 0.9), Level));
            // At 1.1 times the edge nothing captures, yet nothing releases either; Releases only
            // fires at 1.5 times, so an object held near the edge keeps its hold.
            Assert.False(f.Captures(Out(edge * 1.1), Level));
            Assert.False(f.Releases(Out(edge * 1.1), Level));
            Assert.True(f.Releases(Out(edge * 1.5), Level));
        }

        [Fact]
        public void Weight_RisesFromRangeEdgeToMouth()
        {
            var f = Normal();
            double far = f.Weight(Out(f.Mouth + f.Range));
            double mid = f.Weight(Out(f.Mouth + f.Range / 2));
            double near = f.Weight(Out(f.Mouth));
            // Weight runs from 0 at mouth plus range to 1 at the mouth; the halfway value is only
            // loosely bounded, so the curve need not be linear.
            Assert.Equal(0.0, far, 9);
            Assert.InRange(mid, 0.1, 0.9);
            Assert.Equal(1.0, near, 9);
        }

        [Fact]
        public void Blend_AtFullWeight_OnTheAxisAtDepthWithNoTilt()
        {
            Vec3 radial = default(Vec3);
            Quat tilt = default(Quat);
            var turned = Quat.FromRotationVector(new Vec3(0.3, 0.1, -0.2));
            // At weight 1 the radial result is put on the axis at the given depth, (0, −0.04, 0),
            // and the tilt is cleared, whatever off-axis position and turn are passed in.
            RailFunnel.Blend(new Vec3(0.03, -0.07, -0.02), turned, 1.0, 0.04, ref radial, ref tilt);
            Assert.Equal(0.0, radial.X, 9);
            Assert.Equal(-0.04, radial.Y, 9);
            Assert.Equal(0.0, radial.Z, 9);
            Assert.Equal(0.0, tilt.ToRotationVector().Length, 9);
        }

        [Fact]
        public void SlideDepth_RunsFromStartToSeat()
        {
            // SlideDepth(start, t) returns start at t = 0, the seat (0) at t = 1, and a value
            // strictly between them at 0.5.
            Assert.Equal(0.06, RailFunnel.SlideDepth(0.06, 0.0), 9);
            Assert.InRange(RailFunnel.SlideDepth(0.06, 0.5), 0.001, 0.059);
            Assert.Equal(0.0, RailFunnel.SlideDepth(0.06, 1.0), 9);
        }

        [Fact]
        public void Preset_StrongerReachesFurther()
        {
            var light = RailFunnel.Preset(0);
            var strong = RailFunnel.Preset(2);
            light.Mouth = strong.Mouth = 0.05;
            // 15 cm out with the mouth at 5 cm: the strong preset must reach more than 10 cm past
            // the mouth, and the light one must not.
            var pose = Out(0.05 + 0.10);
            Assert.False(light.Captures(pose, Level));
            Assert.True(strong.Captures(pose, Level));
        }

        [Fact]
        public void StackStroke_FollowsTheHandInFromWhereItDrewBack()
        {
            const double mouth = 0.07;
            // Built at 0.0; each Step takes the hand's depth and the mouth and reports where the
            // stack sits.
            var s = new StackStroke(0.0);
            double d;
            s.Step(0.05, mouth, out d);
            Assert.Equal(mouth, d, 9);          // drawing back: it waits at the mouth
            s.Step(0.03, mouth, out d);
            // The hand moves from 0.05 to 0.03, 2 cm in, so the stack moves 2 cm in from the
            // mouth: 0.07 − 0.02 = 0.05.
            Assert.Equal(mouth - 0.02, d, 9);
            s.Step(0.01, mouth, out d);
            Assert.Equal(mouth - 0.04, d, 9);
            // From 0.01 to −0.05 is 6 cm in; following the hand would give 0.03 − 0.06 = −0.03,
            // which is clamped to 0.
            s.Step(-0.05, mouth, out d);
            Assert.Equal(0.0, d, 9);            // never past the seat
        }
    }
}
