/*
 * Binds every tuning value to the BepInEx config and adds a wrist-menu button for each, whose
 * label is recomputed from the current values. Init must run before any property is read, because
 * the entries stay null until bound. Toggles flip a bool, and scales step through one of three
 * fixed lists, wrapping round at the end. Every click also calls Driver.ResetAll and then relabels
 * all buttons. The rest of the plugin reads values through the properties, CurrentHold and
 * ReturnDamping, and ReportPosture writes the last shot's posture onto its button.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Kickback.Core;
using Sodalite;
using Sodalite.Api;

namespace Kickback
{
    /// <summary>
    /// The Sodalite wrist menu. Button labels show the current value, so reading them
    /// tells you the current setup. Everything here also lives in the BepInEx config
    /// file for anyone who prefers editing that.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Kick, Wrist and Grip cycle from 25% to 200% and wrap back to 25%; they have no off step.
        /// </summary>
        private static readonly float[] Steps = { 0.25f, 0.50f, 0.75f, 1f, 1.25f, 1.50f, 2f };

        /// <summary>Wobble steps, from 0% (every shot identical) up to 500%.</summary>
        private static readonly float[] WobbleSteps = { 0f, 0.5f, 1f, 1.5f, 2f, 3f, 4f, 5f };

        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _mechanism;
        private static ConfigEntry<bool> _posture;
        private static ConfigEntry<bool> _readout;
        /// <summary>
        /// Kept separately so ReportPosture can relabel this one button between clicks.
        /// </summary>
        private static WristMenuButton _postureButton;
        /// <summary>
        /// Stays below zero until the first report, so the label reads just ON before any shot.
        /// </summary>
        private static float _lastPosture = -1f;

        /// <summary>Positive steps plus off, for settings with nothing to multiply.</summary>
        private static readonly float[] WalkSteps = { 0f, 0.5f, 1f, 1.5f, 2f };
        private static ConfigEntry<float> _kick;
        private static ConfigEntry<float> _wrist;
        private static ConfigEntry<float> _grip;
        private static ConfigEntry<float> _wobble;
        private static ConfigEntry<float> _walk;
        private static ConfigEntry<float> _shake;
        /// <summary>
        /// At 0 the fire hook leaves the game's own controller buzz in place.
        /// </summary>
        private static ConfigEntry<float> _haptics;
        private static ConfigEntry<float> _headKick;
        private static ConfigEntry<float> _bounce;
        private static ConfigEntry<float> _heft;

        /// <summary>
        /// Each property reads the live config value, so a change from the menu or the config file
        /// applies on the next read.
        /// </summary>
        public static bool Enabled { get { return _enabled.Value; } }
        public static bool MechanismEnabled { get { return _mechanism.Value; } }
        public static bool PostureEnabled { get { return _posture.Value; } }
        public static bool ReadoutEnabled { get { return _readout.Value; } }
        public static float HapticsScale { get { return _haptics.Value; } }
        public static float HeadKickScale { get { return _headKick.Value; } }
        public static float KickScale { get { return _kick.Value; } }
        public static float WristScale { get { return _wrist.Value; } }

        /// <summary>Shot-to-shot variation of every impact.</summary>
        public static float WobbleScale { get { return _wobble.Value; } }
        public static float WalkScale { get { return _walk.Value; } }

        public static float ShakeScale { get { return _shake.Value; } }

        public static float HeftScale { get { return _heft.Value; } }
        private static readonly List<KeyValuePair<WristMenuButton, Func<string>>> Labels =
            new List<KeyValuePair<WristMenuButton, Func<string>>>();

        public static void Init(ConfigFile cfg, WristMenuSectionProxy section)
        {
            // Bind returns the value saved in the config file when one exists, otherwise the
            // default given here.
            _enabled = cfg.Bind("Kickback", "Enabled", true, "Kickback physics recoil instead of vanilla");
            _mechanism = cfg.Bind("Kickback", "Mechanism", true, "Simulate the slide / bolt / carrier hitting the frame");
            _posture = cfg.Bind("Kickback", "Posture", true, "Awkward holds (bent arm, canted, off-gaze) kick, drift and shake harder");
            _kick = cfg.Bind("Kickback", "Kick", 1f, "Recoil force multiplier (1 = real)");
            _haptics = cfg.Bind("Kickback", "Haptics", 1f, "Per-impact controller haptics strength (0 = off, uses the game's buzz)");
            _headKick = cfg.Bind("Kickback", "HeadKick", 0f, "Screen warp on shouldered shots (0 = off; motion-sickness risk)");
            _readout = cfg.Bind("Kickback", "Readout", false, "Floating last-shot readout above the off hand");
            _wrist = cfg.Bind("Kickback", "Wrist", 1f, "Wrist/arm stiffness multiplier (higher = flips less, settles faster)");
            _grip = cfg.Bind("Kickback", "Grip", 1f, "Grip strength multiplier (higher = slips less in the hand)");
            _heft = cfg.Bind("Kickback", "Heft", 1f, "Guns have weight when you swing them: heavy ones lag and overshoot, pistols stay snappy (0 = off)");
            _shake = cfg.Bind("Kickback", "Shake", 1f, "Posture shake: absorbed recoil comes back as a short shake that builds in bursts (0 = off)");
            _walk = cfg.Bind("Kickback", "Walk", 1f, "Burst walk: hands and shoulder give way under sustained fire (0 = off)");
            _wobble = cfg.Bind("Kickback", "Wobble", 1f, "Shot-to-shot variation: strength spread, off-centre push, sideways jolt of every impact (0 = every shot identical)");
            _bounce = cfg.Bind("Kickback", "Bounce", 1f, "How far a hand-held gun dips below the aim on the way back (0 = glides back, no dip)");

            Button(section, () => _enabled.Value ? "Kickback: ON" : "Kickback: OFF (vanilla)",
                () => _enabled.Value = !_enabled.Value);

            Button(section, () => _mechanism.Value ? "Bolt/slide: ON" : "Bolt/slide: OFF",
                () => _mechanism.Value = !_mechanism.Value);

            // Its label comes from PostureLabel, which also shows the last shot's posture as a
            // percent, so 0.83 shows as 83%.
            _postureButton = Button(section, PostureLabel, () => _posture.Value = !_posture.Value);

            Button(section, () => "Kick: " + (_kick.Value * 100).ToString("0") + "%",
                () => _kick.Value = Next(_kick.Value));

            Button(section, () => "Wrist: " + (_wrist.Value * 100).ToString("0") + "%",
                () => _wrist.Value = Next(_wrist.Value));

            Button(section, () => "Grip: " + (_grip.Value * 100).ToString("0") + "%",
                () => _grip.Value = Next(_grip.Value));

            Button(section, () => "Wobble: " + (_wobble.Value * 100).ToString("0") + "%",
                () => _wobble.Value = NextWobble(_wobble.Value));

            // Bounce, Heft and Head kick read OFF at 0 rather than 0%, while Shake, Haptics and
            // Walk show 0%.
            Button(section, () => _bounce.Value > 0 ? "Bounce: " + (_bounce.Value * 100).ToString("0") + "%" : "Bounce: OFF",
                () => _bounce.Value = NextWalk(_bounce.Value));

            Button(section, () => "Shake: " + (_shake.Value * 100).ToString("0") + "%",
                () => _shake.Value = NextWalk(_shake.Value));

            Button(section, () => _heft.Value > 0 ? "Heft: " + (_heft.Value * 100).ToString("0") + "%" : "Heft: OFF",
                () => _heft.Value = NextWalk(_heft.Value));

            Button(section, () => "Haptics: " + (_haptics.Value * 100).ToString("0") + "%",
                () => _haptics.Value = NextWalk(_haptics.Value));

            Button(section, () => _headKick.Value > 0 ? "Head kick: " + (_headKick.Value * 100).ToString("0") + "%" : "Head kick: OFF",
                () => _headKick.Value = NextWalk(_headKick.Value));

            Button(section, () => _readout.Value ? "Readout: ON" : "Readout: OFF",
                () => _readout.Value = !_readout.Value);

            Button(section, () => "Walk: " + (_walk.Value * 100).ToString("0") + "%",
                () => _walk.Value = NextWalk(_walk.Value));

            // Sets the nine tuning scales to 1; the toggles and Head kick keep their values.
            Button(section, () => "Reset tuning to 100%", () => _kick.Value = _wrist.Value = _grip.Value = _wobble.Value = _walk.Value = _shake.Value = _haptics.Value = _bounce.Value = _heft.Value = 1f);
        }

        /// <summary>
        /// Returns the first step above v, so 1 goes to 1.5 and 2 wraps to 0 (off). The 0.001
        /// margin stops a stored 0.9999999 from stepping to 1 again.
        /// </summary>
        private static float NextWalk(float v)
        {
            foreach (var s in WalkSteps)
                if (s > v + 0.001f) return s;
            return WalkSteps[0];
        }

        /// <summary>
        /// Uses the same rule over the wobble list: 5 (500%) wraps to 0.
        /// </summary>
        private static float NextWobble(float v)
        {
            foreach (var s in WobbleSteps)
                if (s > v + 0.001f) return s;
            return WobbleSteps[0];
        }

        /// <summary>
        /// Uses the same rule for the Steps list; a value between steps, such as 0.9, moves to the
        /// next one up, 1.
        /// </summary>
        private static float Next(float v)
        {
            for (int i = 0; i < Steps.Length; i++)
                if (Steps[i] > v + 0.001f) return Steps[i];
            return Steps[0];
        }

        private static string PostureLabel()
        {
            if (!_posture.Value) return "Posture: OFF";
            return _lastPosture < 0 ? "Posture: ON" : "Posture: ON (last shot " + (_lastPosture * 100).ToString("0") + "%)";
        }

        /// <summary>How much of a toss-back a hand posture lets through (1 none, 0 all).</summary>
        public static double ReturnDamping(double reference)
        {
            // Raises the hold's reference value to the power of Bounce. With reference 0.5, Bounce
            // 2 gives 0.25 and Bounce 0.5 gives about 0.71; at Bounce 0 or below it returns 1.
            return _bounce.Value <= 0f ? 1.0 : Math.Pow(reference, _bounce.Value);
        }

        /// <summary>Freshly sampled each shot, so player tuning applies immediately.</summary>
        public static HoldSpec CurrentHold()
        {
            // Starts from the one-hand firm reference. Wrist scales both stiffnesses, Grip scales
            // slip torque, and Bounce reshapes return damping; every other field is copied
            // unchanged. For example, Wrist 1.5 makes stiffness 1.5 times the reference.
            var b = References.OneHandFirm;
            double w = _wrist.Value, g = _grip.Value;
            return new HoldSpec
            {
                Name = b.Name,
                LinearStiffness = b.LinearStiffness * w, LinearDamping = b.LinearDamping,
                AngularStiffness = b.AngularStiffness * w, AngularDamping = b.AngularDamping,
                ReturnDamping = ReturnDamping(b.ReturnDamping),
                ImpactKick = b.ImpactKick,
                SlipTorque = b.SlipTorque * g, SlipRate = b.SlipRate, SlipMax = b.SlipMax,
                SlipBleedTime = b.SlipBleedTime,
            };
        }

        /// <summary>Shows the last shot's posture on the posture button.</summary>
        public static void ReportPosture(float quality)
        {
            // A change smaller than 0.01 leaves both the stored value and the label as they were.
            if (Math.Abs(quality - _lastPosture) < 0.01f) return;
            _lastPosture = quality;
            if (_postureButton != null) _postureButton.Text = PostureLabel();
        }

        private static WristMenuButton Button(WristMenuSectionProxy section, Func<string> label, Action click)
        {
            WristMenuButton b = null;
            // The initial text comes from evaluating the label once. Each click runs the action,
            // calls Driver.ResetAll, then recomputes every registered button's label, so the reset
            // button's effect shows on all of them.
            b = new WristMenuButton(label(), delegate (object s, ButtonClickEventArgs e)
            {
                click();
                Driver.ResetAll();
                foreach (var p in Labels) p.Key.Text = p.Value();
            });
            Labels.Add(new KeyValuePair<WristMenuButton, Func<string>>(b, label));
            section.Buttons.Add(b);
            return b;
        }
    }
}
