using System;

namespace Kickback.Core.Reload
{
    /// <summary>
    /// The rail an object rides from its capture range down to its seat. Poses are in the seat
    /// frame: the seat at the origin, +Y the way the object goes in, so an object still outside
    /// has negative Y and its depth is -Y. A rail's catch widens from LateralAtMouth at the mouth
    /// outward; a spherical funnel is a cone with its tip at the seat, reached by distance from
    /// the seat rather than by depth.
    /// </summary>
    public class RailFunnel
    {
        /// <summary>Depth of the mouth, where the object enters its fitting (m).</summary>
        public double Mouth = 0.04;
        /// <summary>How far beyond the mouth the funnel still catches (m).</summary>
        public double Range = 0.10;
        /// <summary>Measured from the seat in every direction instead of along the axis.</summary>
        public bool Spherical;
        /// <summary>Distance off the axis still lined up at the mouth (m).</summary>
        public double LateralAtMouth = 0.02;

        /// <summary>Widening of the catch per metre: past the mouth for a rail, from the seat for
        /// a cone.</summary>
        double _flare = 0.7;
        /// <summary>Largest turn off the seat's rotation that is caught (rad).</summary>
        double _maxTilt = 40.0 * Math.PI / 180.0;

        /// <summary>Release needs the pose this many times outside the catch.</summary>
        const double ReleaseSlack = 1.25;
        /// <summary>Time constants of the eased weight and depth (s).</summary>
        const double WeightTau = 0.08;
        const double DepthTau = 0.05;
        /// <summary>The final slide runs at the hand's inward speed, kept within these (m/s).</summary>
        const double SlideMinSpeed = 0.3;
        const double SlideMaxSpeed = 1.5;

        /// <summary>A funnel of strength 0 (light), 1 (normal) or 2 (strong); a stronger one
        /// catches further out, wider and more turned. Other values read as normal.</summary>
        public static RailFunnel Preset(int strength)
        {
            switch (strength)
            {
                case 0:
                    return new RailFunnel { Range = 0.06, LateralAtMouth = 0.015, _flare = 0.5, _maxTilt = 30.0 * Math.PI / 180.0 };
                case 2:
                    return new RailFunnel { Range = 0.15, LateralAtMouth = 0.025, _flare = 0.9, _maxTilt = 50.0 * Math.PI / 180.0 };
                default:
                    return new RailFunnel();
            }
        }

        /// <summary>The funnel for a single round: the preset's catch scaled down to a round's
        /// size, with the mouth given.</summary>
        public static RailFunnel ShellPreset(int strength, double mouth)
        {
            RailFunnel f = Preset(strength);
            f.Mouth = mouth;
            f.Range *= 0.6;
            f.LateralAtMouth *= 0.6;
            return f;
        }

        /// <summary>
        /// A well's mouth: the depth at which the object's leading end, egress ahead of its
        /// origin, reaches the well's opening. The opening is the lowest trigger point when that
        /// lies outside the seat, else the seat itself. For example, egress 0.06 and a trigger
        /// reaching 0.02 below the seat give 0.08.
        /// </summary>
        public static double MouthFrom(double egress, double? lowestTrigger)
        {
            return egress + Math.Max(0.0, -(lowestTrigger ?? 0.0));
        }

        /// <summary>Depth below the seat; negative once past it.</summary>
        public double Depth(Vec3 pos)
        {
            return -pos.Y;
        }

        /// <summary>Distance off the axis.</summary>
        public double OffRail(Vec3 pos)
        {
            return Math.Sqrt(pos.X * pos.X + pos.Z * pos.Z);
        }

        /// <summary>True when a free pose is taken: outside the seat, within Range beyond the
        /// mouth, near enough the axis and turned little enough.</summary>
        public bool Captures(Vec3 pos, Quat rot)
        {
            return Depth(pos) >= 0.0 && Within(pos, rot, 1.0);
        }

        /// <summary>True when a captured pose is let go: only well outside the catch, so a pose
        /// at its edge does not flicker in and out.</summary>
        public bool Releases(Vec3 pos, Quat rot)
        {
            return !Within(pos, rot, ReleaseSlack);
        }

        /// <summary>True when the pose is lined up for the mouth: within LateralAtMouth of the
        /// axis and turned no more than the catch allows.</summary>
        public bool CanEnter(Vec3 pos, Quat rot)
        {
            return OffRail(pos) <= LateralAtMouth && Tilt(rot) <= _maxTilt;
        }

        /// <summary>Pull toward the rail: 0 at the edge of Range, rising smoothly to 1 at the
        /// mouth and inside it.</summary>
        public double Weight(Vec3 pos)
        {
            double s = Math.Max(0.0, Math.Min(1.0, (Mouth + Range - Reach(pos)) / Range));
            return s * s * (3.0 - 2.0 * s);
        }

        /// <summary>
        /// The driven pose for weight w and depth d: the offset across the axis shrinks by w, the
        /// position along it is -d, and the turn off the seat's rotation eases to none by w. At
        /// w = 1 the pose lies on the axis at depth d, lined up with the seat.
        /// </summary>
        public static void Blend(Vec3 pos, Quat rot, double w, double d, ref Vec3 radial, ref Quat tilt)
        {
            double keep = 1.0 - w;
            radial = new Vec3(pos.X * keep, -d, pos.Z * keep);
            tilt = Quat.FromRotationVector(rot.ToRotationVector() * keep);
        }

        /// <summary>One step of the weight toward its target.</summary>
        public static double EaseWeight(double w, double target, double dt)
        {
            return w + (target - w) * (1.0 - Math.Exp(-dt / WeightTau));
        }

        /// <summary>One step of the depth toward its target.</summary>
        public static double EaseDepth(double d, double target, double dt)
        {
            return d + (target - d) * (1.0 - Math.Exp(-dt / DepthTau));
        }

        /// <summary>Time of the last slide in from depth from, at the hand's inward speed kept
        /// within the slide's limits. Zero from depth zero.</summary>
        public static double SlideTime(double from, double inward)
        {
            return from / Math.Max(SlideMinSpeed, Math.Min(SlideMaxSpeed, inward));
        }

        /// <summary>Depth along the slide at u (0 to 1 of SlideTime): from at u = 0, the seat at
        /// u = 1, at an even speed.</summary>
        public static double SlideDepth(double from, double u)
        {
            return from * (1.0 - u);
        }

        /// <summary>How far out the pose is: its depth on a rail, its distance from the seat in a
        /// cone.</summary>
        double Reach(Vec3 pos)
        {
            return Spherical ? pos.Length : Depth(pos);
        }

        /// <summary>Distance off the axis caught at depth d.</summary>
        double Lateral(double d)
        {
            return Spherical ? Math.Max(LateralAtMouth, _flare * d)
                             : LateralAtMouth + _flare * Math.Max(0.0, d - Mouth);
        }

        /// <summary>Inside the catch grown by slack.</summary>
        bool Within(Vec3 pos, Quat rot, double slack)
        {
            return Reach(pos) <= (Mouth + Range) * slack
                && OffRail(pos) <= Lateral(Depth(pos)) * slack
                && Tilt(rot) <= _maxTilt * slack;
        }

        /// <summary>Angle of the turn, the short way round (rad).</summary>
        static double Tilt(Quat rot)
        {
            return rot.ToRotationVector().Length;
        }
    }
}
