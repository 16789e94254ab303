namespace Kickback.Core
{
    /// <summary>
    /// Reference holds and contacts: tuning data. A 0.9 kg pistol in one hand flips a few degrees
    /// on a 9×19 shot and settles within half a second; a support hand, a shoulder or a bipod each
    /// kick less. Each call returns a fresh copy, so callers may change what they get.
    /// </summary>
    public static class References
    {
        /// <summary>One hand on the grip, wrist locked, arm extended.</summary>
        public static HoldSpec OneHandFirm
        {
            get
            {
                return new HoldSpec
                {
                    Name = "one hand, firm",
                    LinearStiffness = new Vec3(4000, 3000, 3000),
                    LinearDamping = 0.7,
                    AngularStiffness = new Vec3(40, 40, 45),
                    AngularDamping = 0.6,
                    ReturnDamping = 0.6,
                    ImpactKick = new Vec3(2.0, 1.5, 1.5),
                    SlipTorque = new Vec3(5, 5, 5),
                    SlipRate = 20,
                    SlipMax = 0.1,
                    SlipBleedTime = 0.2,
                };
            }
        }

        /// <summary>The off hand gripping a foregrip or handguard.</summary>
        public static Contact SupportGrab
        {
            get
            {
                return new Contact
                {
                    Name = "support grab",
                    LinearStiffness = new Vec3(2500, 3000, 2500),
                    AngularStiffness = new Vec3(10, 15, 15),
                    LinearDamping = 0.6,
                    AngularDamping = 0.5,
                    ReturnDamping = 0.7,
                    PushOnly = PushOnly.None,
                    YieldForce = new Vec3(120, 80, 80),
                    CreepRate = 2,
                    CreepBleedTime = 0.4,
                    CreepMax = 0.02,
                    BearingSpread = new Vec3(0, 0.003, 0.003),
                };
            }
        }

        /// <summary>The off hand cupped under the grip of a handgun.</summary>
        public static Contact SupportCup
        {
            get
            {
                return new Contact
                {
                    Name = "support cup",
                    LinearStiffness = new Vec3(1500, 2500, 1500),
                    AngularStiffness = new Vec3(15, 15, 25),
                    LinearDamping = 0.6,
                    AngularDamping = 0.5,
                    ReturnDamping = 0.7,
                    PushOnly = PushOnly.None,
                    YieldForce = new Vec3(80, 60, 60),
                    CreepRate = 2,
                    CreepBleedTime = 0.4,
                    CreepMax = 0.015,
                    BearingSpread = new Vec3(0, 0.004, 0.004),
                };
            }
        }

        /// <summary>A stock in the shoulder pocket: pushes the gun forward only.</summary>
        public static Contact Shoulder
        {
            get
            {
                return new Contact
                {
                    Name = "shoulder",
                    LinearStiffness = new Vec3(6000, 2000, 2000),
                    AngularStiffness = new Vec3(5, 10, 10),
                    LinearDamping = 0.8,
                    AngularDamping = 0.6,
                    ReturnDamping = 0.8,
                    PushOnly = PushOnly.Forward,
                    Preload = 20,
                    YieldForce = new Vec3(200, 100, 100),
                    CreepRate = 1,
                    CreepBleedTime = 0.6,
                    CreepMax = 0.03,
                    BearingSpread = new Vec3(0, 0.005, 0.005),
                };
            }
        }

        /// <summary>Bipod legs on the ground: push the gun up only; the driver sets the preload.</summary>
        public static Contact Bipod
        {
            get
            {
                return new Contact
                {
                    Name = "bipod",
                    LinearStiffness = new Vec3(3000, 20000, 4000),
                    AngularStiffness = new Vec3(20, 5, 5),
                    LinearDamping = 0.5,
                    AngularDamping = 0.5,
                    ReturnDamping = 0.8,
                    PushOnly = PushOnly.Up,
                    YieldForce = new Vec3(150, 400, 150),
                    CreepRate = 3,
                    CreepBleedTime = 1.0,
                    CreepMax = 0.03,
                    BearingSpread = new Vec3(0, 0.002, 0.004),
                };
            }
        }
    }
}
