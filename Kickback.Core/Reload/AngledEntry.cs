using System;

namespace Kickback.Core.Reload
{
    /// <summary>
    /// A round that goes into a tube through a gate in its side: in through the opening, then
    /// along the tube.
    /// </summary>
    public static class AngledEntry
    {
        /// <summary>
        /// The tube's axis runs through into along nose (unit). The round passes the opening
        /// and ends on the axis one length further on, ahead of the opening: seat is that point,
        /// dir the unit direction it comes in by, depth the distance from the opening to the
        /// seat. An opening a length or more off the axis is come through straight, against
        /// outward (unit), to the axis beside it.
        /// </summary>
        public static void Solve(Vec3 opening, Vec3 into, Vec3 nose, Vec3 outward, double length,
            ref Vec3 seat, ref Vec3 dir, ref double depth)
        {
            Vec3 rel = opening - into;
            double along = Vec3.Dot(rel, nose);
            double off = (rel - nose * along).Length;
            if (off >= length)
            {
                seat = into + nose * along;
                dir = -outward;
                depth = Vec3.Dot(opening - seat, outward);
                return;
            }
            // The seat lies on the axis, the length from the opening.
            seat = into + nose * (along + Math.Sqrt(length * length - off * off));
            dir = (seat - opening) / length;
            depth = length;
        }
    }
}
