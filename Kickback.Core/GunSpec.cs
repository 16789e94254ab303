namespace Kickback.Core
{
    /// <summary>
    /// The gun as the simulation sees it. Points are in the core frame (+X muzzle, +Y up, +Z
    /// left), relative to the grip, which is the gun origin. SI units: kg, m, kg·m².
    /// </summary>
    public class GunSpec
    {
        public string Name;
        public double Mass;
        public double Length;
        public Vec3 CenterOfMass;
        /// <summary>Where the shot force acts: the bore line's point above the grip.</summary>
        public Vec3 BoreOrigin;
        /// <summary>Principal moments about the centre of mass: roll (X), yaw (Y), pitch (Z).</summary>
        public Vec3 Inertia;
        /// <summary>Mean lean of the random roll kick, in units of its spread.</summary>
        public double KickRollBias;
        /// <summary>The slide or bolt; null for a gun without one.</summary>
        public Mechanism Mechanism;

        /// <summary>
        /// Inertia of a solid box: length along X, height along Y, width along Z. For example,
        /// 0.9 kg over 0.20 × 0.13 × 0.03 m gives a pitch moment of about 0.0043 kg·m².
        /// </summary>
        public static Vec3 BoxInertia(double mass, double length, double height, double width)
        {
            return new Vec3(
                mass / 12.0 * (height * height + width * width),
                mass / 12.0 * (length * length + width * width),
                mass / 12.0 * (length * length + height * height));
        }
    }
}
