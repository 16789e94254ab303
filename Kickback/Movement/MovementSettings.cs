/*
 * Init binds the movement config entries and appends wrist-menu buttons whose handlers cycle or
 * toggle them and rewrite their own labels. The public getters clamp the stored values, return off
 * or a default before Init has run, and return off for inertia, weight, crouch and footstep volume
 * while another mod is named. SetOtherMovementMod and SetOtherFootstepMod record that mod and
 * relabel the affected buttons. Refresh rewrites only the labels that depend on live carry and
 * seated state, and only when their text has changed.
 */
using BepInEx.Configuration;
using Sodalite.Api;
using UnityEngine;

namespace Kickback.Movement
{
    internal static class MovementSettings
    {
        /// <summary>
        /// These entries stay null until Init, which is why every getter checks for null first.
        /// </summary>
        private static ConfigEntry<float> _inertia, _weight, _footsteps;
        private static ConfigEntry<bool> _sosigsHear;
        private static ConfigEntry<int> _crouch;
        // The name of another installed mod that does the same job; while one is
        // set, the matching settings here stay off.
        public static string OtherMovementMod = null;
        public static string OtherFootstepMod = null;

        // 0 off, 1 hold to crouch, 2 click to toggle.
        public static int CrouchMode
        {
            // The stored value is clamped, so 5 reads as 2 and -1 as 0. While another movement mod
            // is named, the result is 0, and HeightRig then treats crouch as off when deciding
            // whether to detach.
            get => _crouch != null && OtherMovementMod == null ? Mathf.Clamp(_crouch.Value, 0, 2) : 0;
        }

        // Off while another footstep mod is installed.
        public static float FootstepVolume
        {
            get => _footsteps != null && OtherFootstepMod == null ? Mathf.Clamp(_footsteps.Value, 0f, 1.5f) : 0f;
        }

        /// <summary>
        /// This one is gated by neither other-mod name.
        /// </summary>
        public static bool SosigsHear => _sosigsHear != null && _sosigsHear.Value;

        public static float Inertia => _inertia != null && OtherMovementMod == null ? Mathf.Clamp(_inertia.Value, 0f, 2f) : 0f;

        public static float Weight => _weight != null && OtherMovementMod == null ? Mathf.Clamp(_weight.Value, 0f, 2f) : 0f;

        // Seated mode is a TOGGLE, independent of the crouch setting.
        public static bool SeatedOn => _seated != null && _seated.Value;

        // The eye height this player measured themselves sitting at, in metres.
        // Zero = never measured, and seated mode then does nothing at all.
        public static float SeatedEyes => _seatedEyes != null ? _seatedEyes.Value : 0f;

        // The eye height seated mode raises you TO - what you are when you are
        // standing. Your own configured height, not a global constant.
        public static float StandingEyes => _standingEyes != null ? Mathf.Clamp(_standingEyes.Value, 1.40f, 1.95f) : 1.65f;

        private static ConfigEntry<bool> _seated;
        private static ConfigEntry<float> _seatedEyes, _standingEyes;

        /// <summary>
        /// The buttons are kept so that handlers, SetOther* and Refresh can rewrite their text;
        /// _logButton exists only when DevTools is on.
        /// </summary>
        private static WristMenuButton _inertiaButton, _weightButton, _footstepButton, _hearButton, _crouchButton;
        private static WristMenuButton _seatedButton, _calibrateButton, _standingButton, _logButton;
        /// <summary>
        /// Last text Refresh wrote to each button; they start null, so the first Refresh writes
        /// every label.
        /// </summary>
        private static string _shownWeight, _shownSeated, _shownCalibrate, _shownStanding;

        /// <summary>
        /// Does nothing before Init; otherwise it stores the measurement in the config entry.
        /// </summary>
        public static void SetSeatedEyes(float metres) { if (_seatedEyes != null) _seatedEyes.Value = metres; }

        public static void Init(ConfigFile cfg, WristMenuSectionProxy section)
        {
            _inertia = cfg.Bind("Movement", "Inertia", 1f,
                "How long it takes to speed up and slow down when walking with the stick: 0 off (instant, as the game ships), 1 normal, 2 heavy");
            _weight = cfg.Bind("Movement", "Weight", 1f,
                "How much carried weight slows you: 0 off, 1 normal, 2 twice the penalty");
            _footsteps = cfg.Bind("Movement", "Footsteps", 1f,
                "Volume of your own footsteps: 0 off, 1 normal, up to 1.5");
            _sosigsHear = cfg.Bind("Movement", "SosigsHearFootsteps", true,
                "Sosigs can hear your footsteps: walking carries about 6 m, running 14 m, sprinting 22 m; creeping at the slowest speed is silent");
            _crouch = cfg.Bind("Movement", "Crouch", 2,
                "Crouch with a click of the turn stick (the right one unless the sticks are swapped): 0 off, 1 hold to crouch, 2 click to toggle");
            _seated  = cfg.Bind("Movement", "Seated",  false,
                "Seated mode: raises you so that, sitting down, your eyes are at your standing height in the game");
            _seatedEyes = cfg.Bind("Movement", "SeatedEyeHeight", 0f,
                "Your eye height sitting upright, in metres, as measured by the wrist menu's seated calibration (0 = not measured yet)");
            _standingEyes = cfg.Bind("Movement", "StandingEyeHeight", 1.65f,
                "The eye height seated mode raises you to, in metres (1.40 to 1.95)");

            _inertiaButton = new WristMenuButton(InertiaLabel(), (s, e) =>
            {
                // The value moves only without another movement mod, but the label is rewritten
                // either way. Next works from the clamped value, so 1 goes to 1.5 and 2 wraps to
                // 0.
                if (OtherMovementMod == null) _inertia.Value = Next(Inertia, Steps);
                _inertiaButton.Text = InertiaLabel();
            });
            section.Buttons.Add(_inertiaButton);

            _weightButton = new WristMenuButton(WeightLabel(), (s, e) =>
            {
                if (OtherMovementMod == null) _weight.Value = Next(Weight, Steps);
                _weightButton.Text = WeightLabel();
            });
            section.Buttons.Add(_weightButton);

            _footstepButton = new WristMenuButton(FootstepLabel(), (s, e) =>
            {
                // The raw config value is stepped here, not FootstepVolume, so a hand-edited 0.7
                // steps to 1.
                if (OtherFootstepMod == null) _footsteps.Value = Next(_footsteps.Value, VolumeSteps);
                _footstepButton.Text = FootstepLabel();
            });
            section.Buttons.Add(_footstepButton);

            _hearButton = new WristMenuButton(HearLabel(), (s, e) =>
            {
                _sosigsHear.Value = !_sosigsHear.Value;
                _hearButton.Text = HearLabel();
            });
            section.Buttons.Add(_hearButton);

            _crouchButton = new WristMenuButton(CrouchLabel(), (s, e) =>
            {
                // Cycles 2 to 1 to 0 to 2, starting from the clamped mode, so a stored 7 is read
                // as 2 and becomes 1.
                if (OtherMovementMod == null)
                    _crouch.Value = CrouchMode == 2 ? 1 : CrouchMode == 1 ? 0 : 2;
                _crouchButton.Text = CrouchLabel();
            });
            section.Buttons.Add(_crouchButton);

            _seatedButton = new WristMenuButton(SeatedLabel(), (s, e) =>
            {
                _seated.Value = !_seated.Value;
                // Turning seated mode on without a stored measurement starts one at once. This
                // handler sets no text; Refresh updates the seated label.
                if (_seated.Value && SeatedEyes <= 0f) Seated.StartCalibration();
            });
            section.Buttons.Add(_seatedButton);

            _calibrateButton = new WristMenuButton(CalibrateLabel(), (s, e) => Seated.StartCalibration());
            section.Buttons.Add(_calibrateButton);

            _standingButton = new WristMenuButton(StandingLabel(), (s, e) =>
            {
                // 1.40 to 1.95 in 5 cm steps, wrapping - there is deliberately no slider.
                float next = Mathf.Round((StandingEyes + 0.05f) * 20f) / 20f;
                _standingEyes.Value = next > 1.951f ? 1.40f : next;
            });
            section.Buttons.Add(_standingButton);

            // The move-log button only appears with DevTools on.
            if (Plugin.DevTools)
            {
                _logButton = new WristMenuButton(LogLabel(), (s, e) =>
                {
                    MoveLog.Toggle();
                    _logButton.Text = LogLabel();
                });
                section.Buttons.Add(_logButton);
            }
        }

        private static readonly float[] Steps = { 0f, 0.5f, 1f, 1.5f, 2f };
        private static readonly float[] VolumeSteps = { 0f, 0.5f, 1f, 1.5f };

        /// <summary>
        /// Returns the first step more than 0.01 above the value, or wraps to the first step. So
        /// 0.7 gives 1, 2 gives 0, and 0.995 skips 1 and gives 1.5.
        /// </summary>
        private static float Next(float value, float[] steps)
        {
            for (int i = 0; i < steps.Length; i++)
                if (steps[i] > value + 0.01f) return steps[i];
            return steps[0];
        }

        public static void SetOtherFootstepMod(string name)
        {
            OtherFootstepMod = name;
            // The label is only rewritten once Init has made the button; passing null brings the
            // footstep setting back.
            if (_footstepButton != null) _footstepButton.Text = FootstepLabel();
        }

        public static void SetOtherMovementMod(string name)
        {
            OtherMovementMod = name;
            // Init creates all three buttons together, so a null inertia button means none of them
            // exist yet.
            if (_inertiaButton == null) return;
            _inertiaButton.Text = InertiaLabel();
            _weightButton.Text = WeightLabel();
            _crouchButton.Text = CrouchLabel();
        }

        // Carry and seated state change while playing; only labels whose text
        // changed are written back.
        public static void Refresh()
        {
            // A null weight button means Init has not run, so there is nothing to relabel.
            if (_weightButton == null) return;
            Show(_seatedButton, SeatedLabel(), ref _shownSeated);
            Show(_calibrateButton, CalibrateLabel(), ref _shownCalibrate);
            Show(_standingButton, StandingLabel(), ref _shownStanding);
            string w = WeightLabel();
            if (w != _shownWeight) { _shownWeight = w; _weightButton.Text = w; }
        }

        /// <summary>
        /// Assigns the text only when it differs from what was last shown, and records it.
        /// </summary>
        private static void Show(WristMenuButton button, string text, ref string shown)
        {
            if (text == shown) return;
            shown = text;
            button.Text = text;
        }

        /// <summary>
        /// The checks run in order: off, measuring, not measured, no real offset, then blocked by
        /// the ceiling.
        /// </summary>
        private static string SeatedLabel()
        {
            if (!SeatedOn)              return "Seated: OFF";
            if (Seated.Calibrating)     return "Seated: ON (measuring...)";
            if (SeatedEyes <= 0f)        return "Seated: ON (not measured: press Measure)";
            // Measured while standing: the offset works out to zero.
            float cm = Seated.Offset * 100f;
            // An offset under 1 cm, e.g. 0.004 m giving 0.4 cm, gets this message; a negative
            // offset does too.
            if (cm < 1f)                return "Seated: ON (+0 cm: measured standing?)";
            return HeightRig.Blocked
                ? $"Seated: ON (+{cm:0} cm, ceiling in the way)"   // the gate is engaged
                : $"Seated: ON (+{cm:0} cm)";
        }

        private static string CalibrateLabel()
        {
            if (Seated.Calibrating) return $"Sit upright, look ahead... {Seated.SecondsLeft}";
            // A refused measurement stays on the label until StartCalibration clears it.
            if (Seated.LastProblem != null) return $"Measure seated height ({Seated.LastProblem})";
            return SeatedEyes > 0f ? $"Measure seated height (now {SeatedEyes * 100f:0} cm)" : "Measure seated height";
        }

        private static string StandingLabel() => $"Standing eye height: {StandingEyes * 100f:0} cm";

        /// <summary>
        /// A stored 1.5 reads "Inertia: 150%".
        /// </summary>
        private static string InertiaLabel() => OtherMovementMod != null ? $"Inertia: OFF ({OtherMovementMod} is installed)"
               : Inertia > 0f ? $"Inertia: {Inertia * 100f:0}%"
               : "Inertia: OFF (vanilla)";

        private static string WeightLabel() => OtherMovementMod != null ? $"Weight: OFF ({OtherMovementMod} is installed)"
               : Weight <= 0f ? "Weight: OFF"
               : $"Weight: {Weight * 100f:0}% (carrying {Carry.Kg:0} kg, speed {Carry.Effect.Speed * 100d:0}%)";

        private static string FootstepLabel() => OtherFootstepMod != null ? $"Footsteps: OFF ({OtherFootstepMod} is installed)"
               : !Footsteps.Loaded ? "Footsteps: sound files missing"
               : ((_footsteps != null ? Mathf.Clamp(_footsteps.Value, 0f, 1.5f) : 0f) is float v && v > 0f)
                   ? $"Footsteps: {v * 100f:0}%" : "Footsteps: OFF";

        private static string CrouchLabel() => OtherMovementMod != null ? $"Crouch: OFF ({OtherMovementMod} is installed)"
               : CrouchMode == 2 ? "Crouch: click the right stick (toggle)"
               : CrouchMode == 1 ? "Crouch: hold the right stick down"
               : "Crouch: OFF";

        private static string HearLabel() => SosigsHear ? "Sosigs hear footsteps: ON" : "Sosigs hear footsteps: OFF";

        private static string LogLabel() => MoveLog.Enabled ? "Move log: ON" : "Move log: OFF";
    }
}
