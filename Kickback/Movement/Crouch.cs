using FistVR;
using Kickback.Core.Movement;
using UnityEngine;

namespace Kickback.Movement
{
    /// <summary>
    /// Turns the crouch control into a drop of the head through HeightRig. CrouchMode 0 is off, 1
    /// is hold, and any other value toggles.
    /// </summary>
    internal static class Crouch
    {
        private static FVRMovementManager _mm;
        private static bool _want;

        /// <summary>
        /// How low the head is now: zero standing, one at full depth.
        /// </summary>
        public static float Amount { get; private set; }

        /// <summary>
        /// Whether a crouch is asked for, ahead of the height actually reaching it.
        /// </summary>
        public static bool Down => _want;

        public static void Tick()
        {
            var body = Rig.Body;
            var mm = Rig.Movement;
            // A new movement manager starts standing, so a crouch never carries over from a
            // previous one.
            if (mm != _mm)
            {
                _mm = mm;
                _want = false;
            }

            var mode = MovementSettings.CrouchMode;
            // With no rig, crouch off, or anything but smooth locomotion, the head returns to full
            // height.
            if (body == null || mm == null || body.Head == null || mode == 0
                || !mm.IsSmoothLoco())
            {
                _want = false;
                HeightRig.SetCrouch(0f);
                Amount = Reached(0f);
                return;
            }

            var hand = CrouchHand(mm);
            if (hand != null)
            {
                Read(hand, out var down, out var pressed);
                // Hold follows the button each frame. Toggle flips only on the press edge, so
                // holding does not flicker.
                if (mode == 1)
                {
                    _want = pressed;
                }
                else if (down)
                {
                    _want = !_want;
                }
            }

            // Depth is worked out from the standing head height: the tracked local height plus the
            // rig's base.
            var depth = (float)Stance.Depth(
                body.Head.localPosition.y + HeightRig.Base);
            HeightRig.SetCrouch(_want ? -depth : 0f);
            Amount = Reached(depth);
        }

        /// <summary>
        /// How far the head has actually gone, against the last depth wanted.
        /// </summary>
        private static float _lastDepth = 0.55f;

        /// <summary>
        /// A depth near zero keeps the last one, so the ratio never divides by zero while rising.
        /// For example, CrouchNow -0.275 against 0.55 gives 0.5.
        /// </summary>
        private static float Reached(float depth)
        {
            if (depth > 0.01f)
            {
                _lastDepth = depth;
            }

            return Mathf.Clamp01(HeightRig.CrouchNow / -_lastDepth);
        }

        /// <summary>
        /// The hand that crouches: the right one, unless twin-stick movement is set to the
        /// other layout.
        /// </summary>
        private static FVRViveHand CrouchHand(FVRMovementManager mm)
        {
            var right = true;
            // When twin-stick movement is on the right stick, the crouch goes to the left hand.
            if (mm.Mode == FVRMovementManager.MovementMode.TwinStick
                && GM.Options.MovementOptions.TwinStickLeftRightState == MovementOptions.TwinStickLeftRightSetup.RightStickMove)
            {
                right = false;
            }

            if (mm.Hands == null)
            {
                return null;
            }

            foreach (var h in mm.Hands)
            {
                if (h != null && h.IsThisTheRightHand == right)
                {
                    return h;
                }
            }

            return null;
        }

        /// <summary>
        /// The crouch control: the secondary axis on controllers that have one, otherwise a
        /// centred touchpad click.
        /// </summary>
        private static void Read(FVRViveHand hand, out bool down, out bool pressed)
        {
            if (hand.CMode == ControlMode.Index || hand.CMode == ControlMode.WMR)
            {
                down = hand.Input.Secondary2AxisInputDown;
                pressed = hand.Input.Secondary2AxisInputPressed;
                return;
            }

            // A touchpad click counts only near the centre, within 0.45 of the axis range.
            bool centred = hand.Input.TouchpadAxes.magnitude < 0.45f;
            down = hand.Input.TouchpadDown && centred;
            // Once crouched, the press holds even if the thumb drifts off centre.
            pressed = hand.Input.TouchpadPressed && (centred || _want);
        }
    }
}
