using System;

namespace Kickback.Core.Reload
{
    /// <summary>
    /// The stroke of a second round held in the same hand, after the first is seated. The round
    /// waits at the mouth while the hand draws back, then follows the hand in from the furthest
    /// point it drew back to.
    /// </summary>
    public class StackStroke
    {
        /// <summary>The hand's furthest-out depth since the stroke began.</summary>
        double _top;
        bool _engaged;

        /// <summary>How far inside the mouth the round is once the stroke has caught (m).</summary>
        const double Engage = 0.005;

        /// <param name="handDepth">The hand's depth when the stroke begins.</param>
        public StackStroke(double handDepth)
        {
            _top = handDepth;
        }

        /// <summary>
        /// One step: departure is the round's target depth, the mouth less the hand's travel in
        /// since it last drew back, and never past the seat. True once, when the stroke catches,
        /// for a haptic tick. For example, with the mouth at 0.07, a hand drawn back to 0.05 and
        /// now at 0.02 gives 0.04.
        /// </summary>
        public bool Step(double depth, double mouth, out double departure)
        {
            _top = Math.Max(_top, depth);
            departure = Math.Max(0.0, mouth - (_top - depth));
            if (_engaged || departure > mouth - Engage)
            {
                return false;
            }
            _engaged = true;
            return true;
        }
    }
}
