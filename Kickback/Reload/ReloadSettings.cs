/*
 * Binds the reload options to the config file under the Reload section and exposes each as a
 * read-only property, then adds a wrist-menu button for each option that flips or cycles its entry
 * and relabels itself. Init must run before any property is read, because the entries stay null
 * until it binds them. Several buttons also release guided objects or clear funnels when they
 * change a value, so a guide that is switched off lets go of what it holds.
 */
using BepInEx.Configuration;
using Sodalite.Api;

namespace Kickback.Reload
{
    // Config file plus wrist-menu toggles.
    internal static class ReloadSettings
    {
        static ConfigEntry<bool> _guidedMags, _guidedShells, _guidedOther, _guidedChambering,
            _akRockIn, _paddleFlick, _haptics;
        static ConfigEntry<int> _strength;

        public static bool GuidedMags { get { return _guidedMags.Value; } }
        public static bool GuidedShells { get { return _guidedShells.Value; } }
        public static bool GuidedClipsAndLoaders { get { return _guidedOther.Value; } }
        public static bool GuidedChambering { get { return _guidedChambering.Value; } }
        public static bool AkRockIn { get { return _akRockIn.Value; } }
        public static bool PaddleFlick { get { return _paddleFlick.Value; } }
        public static bool Haptics { get { return _haptics.Value; } }

        // How far out the cone's catch is; out-of-range values read as normal.
        public static int Strength
        {
            // Any stored value outside 0 to 2 reads as 1, so an edited file holding 5 behaves as
            // normal and StrengthNames is never indexed out of range.
            get { return _strength.Value >= 0 && _strength.Value <= 2 ? _strength.Value : 1; }
        }

        public static void Init(ConfigFile cfg, WristMenuSectionProxy section)
        {
            _guidedMags = cfg.Bind("Reload", "GuidedMags", true,
                "Mags line up with their well (main, belt box, underbarrel, secondary) and go in");
            _guidedShells = cfg.Bind("Reload", "GuidedShells", true,
                "Shells line up with a tube's loading port and slide in");
            _guidedOther = cfg.Bind("Reload", "GuidedClipsAndLoaders", true,
                "Speedloaders, moon clips and stripper clips line up and go in");
            _guidedChambering = cfg.Bind("Reload", "GuidedChambering", true,
                "Single rounds line up with an open chamber and are pushed in");
            _akRockIn = cfg.Bind("Reload", "AkRockIn", true,
                "AK-style mags hook in at the front and rock back until the latch catches");
            _paddleFlick = cfg.Bind("Reload", "PaddleFlick", true,
                "Swipe a held mag forward past an AK's paddle release to drop the old mag");
            _strength = cfg.Bind("Reload", "Strength", 1,
                "How far out the guide catches a mag or shell: 0 light, 1 normal, 2 strong");
            _haptics = cfg.Bind("Reload", "Haptics", true,
                "Ticks and a thump while a mag or shell is guided in");

            // Turning a guide off releases whatever the matching guide is holding; turning it on
            // releases nothing.
            Button(section, () => _guidedMags.Value ? "Guided mags: ON" : "Guided mags: OFF (vanilla)",
                () => { _guidedMags.Value = !_guidedMags.Value; if (!_guidedMags.Value) GuidedInsert.ReleaseAll(); });
            Button(section, () => _guidedOther.Value ? "Guided speedloaders & clips: ON" : "Guided speedloaders & clips: OFF",
                () => { _guidedOther.Value = !_guidedOther.Value; if (!_guidedOther.Value) GuidedInsert.ReleaseAll(); });
            Button(section, () => _guidedShells.Value ? "Guided shells: ON" : "Guided shells: OFF (vanilla)",
                () => { _guidedShells.Value = !_guidedShells.Value; if (!_guidedShells.Value) GuidedRounds.ReleaseAll(); });
            Button(section, () => _guidedChambering.Value ? "Guided chambering: ON" : "Guided chambering: OFF (vanilla)",
                () => { _guidedChambering.Value = !_guidedChambering.Value; if (!_guidedChambering.Value) GuidedRounds.ReleaseAll(); });
            // Rock-in changes how AK mags are guided, so both directions release held mags and
            // clear funnels.
            Button(section, () => _akRockIn.Value ? "AK rock-in: ON" : "AK rock-in: OFF (straight in)",
                () => { _akRockIn.Value = !_akRockIn.Value; GuidedInsert.ReleaseAll(); GuidedInsert.ClearFunnels(); });
            Button(section, () => _paddleFlick.Value ? "AK paddle flick: ON" : "AK paddle flick: OFF",
                () => { _paddleFlick.Value = !_paddleFlick.Value; });
            // Cycles 0, 1, 2 and back to 0 from the clamped value, so a stored 5 (read as 1) steps
            // to 2; funnels are cleared because Cylinder.MakeFunnel builds them from Strength.
            Button(section, () => "Guide strength: " + StrengthNames[Strength],
                () => { _strength.Value = (Strength + 1) % 3; GuidedInsert.ClearFunnels(); });
            Button(section, () => _haptics.Value ? "Reload haptics: ON" : "Reload haptics: OFF",
                () => { _haptics.Value = !_haptics.Value; });
            // The rail overlay toggle appears only when Plugin.DevTools is set at Init time, and
            // it has no config entry.
            if (Plugin.DevTools)
                Button(section, () => RailOverlay.Enabled ? "Rail overlay: ON" : "Rail overlay: OFF",
                    () => { RailOverlay.Enabled = !RailOverlay.Enabled; });
        }

        static readonly string[] StrengthNames = { "Light", "Normal", "Strong" };

        static void Button(WristMenuSectionProxy section, System.Func<string> label, System.Action click)
        {
            // b is declared before the delegate so the click handler can reach the button and
            // refresh its text from label after click has changed the value.
            WristMenuButton b = null;
            b = new WristMenuButton(label(), delegate { click(); b.Text = label(); });
            section.Buttons.Add(b);
        }
    }
}
