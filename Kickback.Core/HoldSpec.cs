using System.Collections.Generic;

namespace Kickback.Core
{
    /// <summary>
    /// The gripping hand and arm: a linear spring holding the grip at the origin, a wrist spring
    /// on the gun's tilt that slips under large torque, and the extra contacts of the hold.
    /// Damping values are damping ratios.
    /// </summary>
    public class HoldSpec
    {
        public string Name;
        /// <summary>Arm stiffness per axis (N/m).</summary>
        public Vec3 LinearStiffness;
        public double LinearDamping;
        /// <summary>Wrist stiffness: roll, yaw, pitch (N·m/rad).</summary>
        public Vec3 AngularStiffness;
        public double AngularDamping;
        /// <summary>Scale on wrist pitch damping while the muzzle comes back down (1 keeps it all).</summary>
        public double ReturnDamping;
        /// <summary>Random angular kick per m/s of impulse per gun mass: roll, yaw, pitch (rad/s).</summary>
        public Vec3 ImpactKick;
        /// <summary>Wrist torque per axis past which the grip slips (N·m).</summary>
        public Vec3 SlipTorque;
        /// <summary>Slip speed per unit of excess wrist bend (1/s).</summary>
        public double SlipRate;
        /// <summary>Largest slip on any axis (rad).</summary>
        public double SlipMax;
        /// <summary>Time constant of slip bleeding back (s).</summary>
        public double SlipBleedTime;
        /// <summary>Sideways shift of two-way contacts ahead of the grip per metre of rearward shoulder creep; the sign follows the hand.</summary>
        public double TorsoTwist;
        public List<Contact> Contacts = new List<Contact>();

        /// <summary>A copy of this hold with the given contacts in place of its own.</summary>
        public HoldSpec With(Contact[] contacts)
        {
            var h = (HoldSpec)MemberwiseClone();
            h.Contacts = new List<Contact>(contacts);
            return h;
        }
    }
}
