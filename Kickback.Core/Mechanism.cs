namespace Kickback.Core
{
    /// <summary>
    /// The slide or bolt: a mass riding on the frame along the bore axis, driven rearward by a
    /// share of the shot force against its recoil spring, striking the rear stop and then the
    /// frame again at battery.
    /// </summary>
    public class Mechanism
    {
        public string Kind;
        public double Mass;
        /// <summary>Stroke from battery to the rear stop (m).</summary>
        public double Travel;
        /// <summary>Spring force at battery (N).</summary>
        public double SpringPreload;
        /// <summary>Spring force gained per metre of travel (N/m).</summary>
        public double SpringRate;
        /// <summary>Share of the shot force that drives the mechanism rather than the frame.</summary>
        public double DriveFraction;
        /// <summary>Height of the mechanism's line of action above the grip (m).</summary>
        public double LineHeight;
        public double RearRestitution;
        public double FrontRestitution;

        /// <summary>Share of the mechanism's energy the spring takes up over the full stroke.</summary>
        const double SpringShare = 0.5;

        /// <summary>
        /// A mechanism whose spring is sized from the shot impulse: the mechanism's driven share
        /// and the frame's share part at a relative speed, and the spring takes up half of that
        /// relative motion's energy over the stroke, so the mechanism reaches its rear stop, comes
        /// back and hits battery. The spring's force at the rear stop is twice its preload.
        /// </summary>
        /// <param name="stroke">Travel from battery to the rear stop (m).</param>
        /// <param name="driveFraction">Share of the shot force driving the mechanism.</param>
        /// <param name="lineHeight">Height of its line of action above the grip (m).</param>
        public static Mechanism Sized(string kind, double mass, double stroke, double driveFraction,
                                      double lineHeight, double shotImpulse, double gunMass)
        {
            double frameMass = gunMass - mass;
            // For example, 0.25 kg of slide taking 85% of 3 N·s from a 0.9 kg pistol parts from
            // the frame at about 9.5 m/s.
            double relSpeed = driveFraction * shotImpulse / mass - (1 - driveFraction) * shotImpulse / frameMass;
            double reduced = mass * frameMass / gunMass;
            double energy = 0.5 * reduced * relSpeed * relSpeed;
            // Preload · stroke + ½ · rate · stroke² with rate · stroke = preload is 1.5 · preload
            // · stroke.
            double preload = SpringShare * energy / (1.5 * stroke);
            return new Mechanism
            {
                Kind = kind,
                Mass = mass,
                Travel = stroke,
                SpringPreload = preload,
                SpringRate = preload / stroke,
                DriveFraction = driveFraction,
                LineHeight = lineHeight,
                RearRestitution = 0.3,
                FrontRestitution = 0.2,
            };
        }
    }
}
