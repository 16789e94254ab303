namespace Kickback.Core
{
    /// <summary>
    /// A second point holding the gun: support hand, shoulder or bipod. A sprung, damped anchor
    /// at a gun-frame point, which creeps when loaded past its yield force.
    /// </summary>
    public class Contact
    {
        public string Name;
        /// <summary>Gun-frame point relative to the grip (m).</summary>
        public Vec3 Point;
        /// <summary>N/m per axis.</summary>
        public Vec3 LinearStiffness;
        /// <summary>N·m/rad per axis, acting on the whole gun tilt.</summary>
        public Vec3 AngularStiffness;
        /// <summary>Damping ratio of the linear spring.</summary>
        public double LinearDamping;
        /// <summary>Damping ratio of the angular spring.</summary>
        public double AngularDamping;
        /// <summary>Scale on pitch damping while the muzzle comes back down (1 keeps it all).</summary>
        public double ReturnDamping;
        public PushOnly PushOnly;
        /// <summary>How far a push-only contact may pull back (N), e.g. the weight it carries.</summary>
        public double Preload;
        /// <summary>Load per axis past which the contact creeps (N).</summary>
        public Vec3 YieldForce;
        /// <summary>Creep speed per unit of excess spring stretch (1/s).</summary>
        public double CreepRate;
        /// <summary>Time constant of creep bleeding back (s).</summary>
        public double CreepBleedTime;
        /// <summary>Largest creep on any axis (m).</summary>
        public double CreepMax;
        /// <summary>Per-shot spread of the lever arm on Y and Z (m).</summary>
        public Vec3 BearingSpread;

        /// <summary>A copy of this contact placed at a gun-frame point.</summary>
        public Contact At(Vec3 point)
        {
            var c = (Contact)MemberwiseClone();
            c.Point = point;
            return c;
        }

        /// <summary>
        /// Spring-damper force on the gun: −k·d − c·v per axis. A push-only contact pushes freely
        /// along its axis but pulls back at most its preload; at rest it already carries the
        /// preload, so losing more than that leaves it out of touch.
        /// </summary>
        public static Vec3 Force(Vec3 displacement, Vec3 velocity, Vec3 stiffness, Vec3 damping, PushOnly pushOnly, double preload)
        {
            Vec3 f = -Vec3.Scale(stiffness, displacement) - Vec3.Scale(damping, velocity);
            if (pushOnly == PushOnly.Forward && f.X < -preload) f.X = -preload;
            if (pushOnly == PushOnly.Up && f.Y < -preload) f.Y = -preload;
            return f;
        }
    }
}
