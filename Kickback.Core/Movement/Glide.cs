using System;

namespace Kickback.Core.Movement
{
    /// <summary>
    /// Eases a value to a target with its own speed, which changes by at most accel per second:
    /// a ramp starts from rest with no jerk, brakes in time, and lands on the target without
    /// overshoot.
    /// </summary>
    public static class Glide
    {
        public static void Step(ref double value, ref double speed, double target, double accel, double dt)
        {
            double error = target - value;
            // The fastest speed that can still brake to rest at the target: v² = 2·a·d.
            double wanted = Math.Sign(error) * Math.Sqrt(2.0 * accel * Math.Abs(error));
            double most = accel * dt;
            speed += Math.Max(-most, Math.Min(most, wanted - speed));
            value += speed * dt;
            // Reaching or crossing the target ends the ease there, at rest.
            if (error != 0 && (target - value) * error <= 0)
            {
                value = target;
                speed = 0;
            }
        }
    }
}
