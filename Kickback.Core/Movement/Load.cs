using System;

namespace Kickback.Core.Movement
{
    /// <summary>What a carried load leaves of movement, each a fraction of the unloaded figure.</summary>
    public struct LoadEffect
    {
        /// <summary>Top walking speed.</summary>
        public double Speed;
        /// <summary>Top sprinting speed.</summary>
        public double Sprint;
        /// <summary>How fast speed is gained and lost.</summary>
        public double Rate;
    }

    /// <summary>
    /// Carried weight against movement. The first 5 kg are free; each kilo above costs a share
    /// of each figure, scaled by the Weight setting (0 off, 1 normal, 2 twice the penalty), down
    /// to a floor.
    /// </summary>
    public static class Load
    {
        const double FreeKg = 5.0;
        /// <summary>Share lost per kilo above FreeKg at Weight 1: at 25 kg, 80% speed, 70% sprint, 75% rate.</summary>
        const double SpeedPerKg = 0.010;
        const double SprintPerKg = 0.015;
        const double RatePerKg = 0.0125;
        /// <summary>The least each figure falls to, however heavy the load.</summary>
        const double SpeedFloor = 0.4;
        const double SprintFloor = 0.25;
        const double RateFloor = 0.3;

        public static LoadEffect Evaluate(double kg, double weightSetting)
        {
            double over = Math.Max(0, kg - FreeKg) * weightSetting;
            return new LoadEffect
            {
                Speed = Math.Max(SpeedFloor, 1.0 - SpeedPerKg * over),
                Sprint = Math.Max(SprintFloor, 1.0 - SprintPerKg * over),
                Rate = Math.Max(RateFloor, 1.0 - RatePerKg * over),
            };
        }
    }
}
