using System;

namespace Kickback.Core.Movement
{
    /// <summary>
    /// One walker's steps, drawn from the ground distance covered, and how loud a step is at a
    /// speed. Speeds in m/s, distances in metres.
    /// </summary>
    public class Gait
    {
        /// <summary>What falls on a tick.</summary>
        public enum Step
        {
            None,
            Left,
            Right,
            /// <summary>The settle step when walking stops: the trailing foot comes alongside.</summary>
            Run,
        }

        /// <summary>At or below this, creeping: no sosig hears it.</summary>
        const double CreepSpeed = 0.8;
        const double WalkSpeed = 1.5;
        /// <summary>The running and sprinting paces (m/s).</summary>
        public const double RunSpeed = 3.5;
        public const double SprintSpeed = 5.5;
        /// <summary>How far sosigs hear walking, running and sprinting.</summary>
        const double WalkRange = 6.0;
        const double RunRange = 14.0;
        const double SprintRange = 22.0;
        /// <summary>
        /// Loudness per metre of range, the landing's own scale (12 at 8 m, 30 at 20 m).
        /// </summary>
        const double LoudnessPerMetre = 1.5;
        /// <summary>The quietest step's volume, at a standstill; a sprint plays at 1.</summary>
        const double QuietestVolume = 0.35;
        /// <summary>
        /// Step length grows with speed: 0.78 m walking, 1.22 m running, 1.66 m sprinting.
        /// </summary>
        const double StepBase = 0.45;
        const double StepPerSpeed = 0.22;
        /// <summary>How long without a stride counts as stopped.</summary>
        const double SettleDelay = 0.2;

        double _travelled;
        double _still;
        bool _walked;
        bool _nextLeft = true;

        /// <summary>
        /// Adds this tick's ground distance. A step falls each step length, alternating Left and
        /// Right; none falls, and nothing counts, while airborne. After steps, a stop held for
        /// SettleDelay gives one Run step.
        /// </summary>
        public Step Advance(double stride, double speed, bool grounded, double dt)
        {
            if (!grounded)
                return Step.None;

            if (stride > 0)
            {
                _still = 0;
                _travelled += stride;
                if (_travelled < StepBase + StepPerSpeed * speed)
                    return Step.None;
                _travelled = 0;
                _walked = true;
                var foot = _nextLeft ? Step.Left : Step.Right;
                _nextLeft = !_nextLeft;
                return foot;
            }

            if (!_walked)
                return Step.None;
            _still += dt;
            if (_still < SettleDelay)
                return Step.None;
            // The partial stride is dropped, so the next walk starts a full step away.
            _walked = false;
            _travelled = 0;
            _still = 0;
            return Step.Run;
        }

        /// <summary>Starts over: no distance, no steps taken, left foot first.</summary>
        public void Reset()
        {
            _travelled = 0;
            _still = 0;
            _walked = false;
            _nextLeft = true;
        }

        /// <summary>Step sound volume: 0.35 standing still, rising linearly to 1 at a sprint.</summary>
        public static double Volume(double speed)
        {
            return QuietestVolume + (1.0 - QuietestVolume) * Clamp01(speed / SprintSpeed);
        }

        /// <summary>How loud a step is to sosigs: 1.5 per metre of its range.</summary>
        public static double HearingLoudness(double speed)
        {
            return LoudnessPerMetre * HearingRange(speed);
        }

        /// <summary>
        /// How far sosigs hear a step: 0 creeping, 6 m walking, 14 m running, 22 m sprinting and
        /// faster, linear between.
        /// </summary>
        public static double HearingRange(double speed)
        {
            if (speed <= CreepSpeed)
                return 0;
            if (speed < WalkSpeed)
                return WalkRange * (speed - CreepSpeed) / (WalkSpeed - CreepSpeed);
            if (speed < RunSpeed)
                return WalkRange + (RunRange - WalkRange) * (speed - WalkSpeed) / (RunSpeed - WalkSpeed);
            return RunRange + (SprintRange - RunRange) * Clamp01((speed - RunSpeed) / (SprintSpeed - RunSpeed));
        }

        static double Clamp01(double v)
        {
            return Math.Max(0, Math.Min(1, v));
        }
    }
}
