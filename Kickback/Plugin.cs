using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Sodalite.Api;
using UnityEngine;
using Kickback.Movement;

namespace Kickback
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency("nrgill28.Sodalite", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("h3vr.exe")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// This id is also the Harmony id, and BepInEx names the settings file after it; OldGuid
        /// names the settings file that gets carried over.
        /// </summary>
        public const string Guid = "bravivel.h3vrplus";
        public const string Name = "H3VR+";
        private const string OldGuid = "bravivel.kickback";
        private const string OldDataFolder = "Kickback";
        private const string DataFolder = "H3VRPlus";
        public const string Version = "1.1.0";
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static string DataDir;
        /// <summary>Whether the mod development tools (trace logging, the ammo dump and the
        /// reload rail overlay) are on. Off by default.</summary>
        internal static bool DevTools;
        /// <summary>The per-shot trace. On only when DevTools is on; it can
        /// produce very large files in long sessions.</summary>
        internal static bool TraceEnabled;

        private Sodalite.Api.WristMenuButton _traceButton;
        private Sodalite.Api.WristMenuButton _ammoButton;

        // With dev tools on, an ammo dump starts on its own this many seconds after the
        // first measured shot, unless one already exists.
        private const float AutoAmmoDelay = 20f;
        private bool _autoAmmoDone;

        // A failure in the movement module is caught and logged, and the module switches
        // itself off for the rest of the session; shots keep their trace and their readout.
        private bool _movementFailed;

        private void Awake()
        {
            Log = Logger;
            // DataDir has to be set before MigrateFromKickback, which moves the old folder to it.
            DataDir = Path.Combine(Paths.BepInExRootPath, DataFolder);
            // This runs before the first Config.Bind, so the bound values come from a carried-over
            // settings file.
            MigrateFromKickback();
            DevTools = Config.Bind("Developer", "DevTools", false,
                "Mod development tools: per-shot trace logging to BepInEx/H3VRPlus (large files), the ammo " +
                "data dump and the reload rail overlay. Not needed to play; leave off unless you were asked " +
                "for a trace.").Value;
            // Trace starts on exactly when dev tools are on. Without dev tools there is no toggle
            // button, so it stays off for the session.
            TraceEnabled = DevTools;              // starting state; the wrist-menu button toggles
            // The data folder is only created with dev tools on. Update lists it only on that same
            // path.
            if (DevTools)
                Directory.CreateDirectory(DataDir);
            TraceRecorder.Create(gameObject);
            Readout.Create();
            Reload.RailOverlay.Create();
            var harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            HeadHeightPatch.Apply(harmony);

            var menu = WristMenuAPI.CreateSection("H3VR+ Recoil");
            Settings.Init(Config, menu);
            if (DevTools)
            {
                // The handler reads _traceButton, which is assigned before any click can arrive.
                _traceButton = new Sodalite.Api.WristMenuButton(TraceLabel(), (s, e) =>
                {
                    TraceEnabled = !TraceEnabled;
                    _traceButton.Text = TraceLabel();
                });
                menu.Buttons.Add(_traceButton);
                _ammoButton = new Sodalite.Api.WristMenuButton("Dump ammo data", (s, e) =>
                {
                    AmmoDump.Start(this, SetAmmoText);
                });
                menu.Buttons.Add(_ammoButton);
            }

            // The reload module's own settings section.
            Reload.ReloadSettings.Init(Config, WristMenuAPI.CreateSection("H3VR+ Reload"));

            // The movement module's wrist-menu section; its footstep sounds load from the
            // folder beside the mod binary.
            Movement.Footsteps.LoadSounds(Path.GetDirectoryName(Info.Location));
            Movement.MovementSettings.Init(Config, WristMenuAPI.CreateSection("H3VR+ Movement"));
            Log.LogInfo($"{Name} {Version} loaded." + (DevTools ? $" Dev tools on, data folder: {DataDir}" : ""));
        }

        /// <summary>
        /// This runs in Start, after the chainloader has created the plugins, so the others are
        /// already listed in PluginInfos.
        /// </summary>
        private void Start()
        {
            // Other installed mod that changes how shots kick: two recoil mods would act on
            // the same gun, so H3VR+ reports the conflict instead of guessing a winner.
            var recoilMods = (from p in BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                              where RecoilTouchingMods.Any(m =>
                                  p.Metadata.Name.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  p.Metadata.GUID.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)
                              select $"{p.Metadata.Name} {p.Metadata.Version}").ToArray();
            // The match above is a case-insensitive substring test on name or GUID, so any plugin
            // whose name merely contains a listed word also counts.
            TraceRecorder.Instance.SetActiveRecoilMods(recoilMods);

            // Another footstep mod would play its steps over these; H3VR+ footsteps stay
            // off while it is loaded.
            var footsteps = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.FirstOrDefault(p =>
                p.Metadata.GUID.IndexOf("playerfootsteps", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.Metadata.Name.Replace(" ", "").IndexOf("PlayerFootsteps", StringComparison.OrdinalIgnoreCase) >= 0);
            // The name is tested with spaces removed, so "Player Footsteps" matches too. Only the
            // first matching plugin is reported.
            if (footsteps != null)
            {
                MovementSettings.SetOtherFootstepMod(footsteps.Metadata.Name);
                Log.LogInfo($"{footsteps.Metadata.Name} is installed: H3VR+ footsteps are off.");
            }

            // Titanfall 2 Movement takes over movement; H3VR+'s inertia, weight and crouch
            // stay off while it is loaded.
            var tf2 = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.FirstOrDefault(p =>
                p.Metadata.GUID.IndexOf("titanfall", StringComparison.OrdinalIgnoreCase) >= 0 ||
                p.Metadata.Name.IndexOf("titanfall", StringComparison.OrdinalIgnoreCase) >= 0);
            if (tf2 != null)
            {
                MovementSettings.SetOtherMovementMod(tf2.Metadata.Name);
                Log.LogInfo($"{tf2.Metadata.Name} is installed: H3VR+ inertia, weight and crouch are off.");
            }

            if (recoilMods.Length > 0)
                Log.LogWarning("Other recoil mods are loaded and will fight with H3VR+ recoil: " +
                               string.Join(", ", recoilMods) + ". Disable them, or turn Kickback off in the wrist menu.");
        }

        private void Update()
        {
            Driver.Prune(Time.deltaTime);
            Readout.Refresh();
            MovementTick();
            // A FirstShotTime below zero means no shot has been measured yet. The delay counts
            // from the first shot, not from startup.
            if (!DevTools || _autoAmmoDone || TraceRecorder.Instance.FirstShotTime < 0f) return;
            if (Time.time - TraceRecorder.Instance.FirstShotTime < AutoAmmoDelay) return;
            // The flag is set before the folder check, so the check runs once per session, even
            // when a dump already exists and nothing starts.
            _autoAmmoDone = true;
            // DataDir exists here, because this line is only reached with dev tools on and Awake
            // created the folder in that case.
            bool any = Directory.GetFiles(DataDir, "ammo_*.csv").Length > 0;
            if (any) return;
            Log.LogInfo("No ammo dump yet; starting one automatically.");
            AmmoDump.Start(this, SetAmmoText);
        }

        /// <summary>Ticks the movement module. A failure is logged once and switches the
        /// whole module off for the session.</summary>
        private void MovementTick()
        {
            if (_movementFailed) return;
            try
            {
                // The ticks run in this fixed order. The first one that throws skips the rest of
                // this frame and every later frame.
                Carry.Tick();
                Seated.Tick();
                Crouch.Tick();
                Stride.Tick();
                HeightRig.Tick(Time.deltaTime);
                Footsteps.Tick(Time.deltaTime);
                MoveLog.Tick();
                MovementSettings.Refresh();
            }
            catch (Exception e)
            {
                // The flag is set before logging, so the error is reported once. Nothing turns the
                // module back on until restart.
                _movementFailed = true;
                Log.LogError("[Move] the movement module stopped after an error: " + e);
            }
        }

        private void OnApplicationQuit()
        {
            // A movement log may still be buffered; push it out before the process goes away
            MoveLog.Stop();
        }

        /// <summary>Kickback was this mod before the rename. Its settings file and its data
        /// folder are carried over once, at startup, when the new ones do not exist yet.</summary>
        private void MigrateFromKickback()
        {
            try
            {
                var oldConfig = Path.Combine(Paths.ConfigPath, OldGuid + ".cfg");
                // The file is copied only when no new settings file exists, so settings already
                // saved under the new id are never overwritten.
                if (File.Exists(oldConfig) && !File.Exists(Config.ConfigFilePath))
                {
                    File.Copy(oldConfig, Config.ConfigFilePath);
                    // Reload makes the existing Config read the copied file, so the Bind calls
                    // that follow get the carried-over values.
                    Config.Reload();
                    // The old file is renamed rather than deleted. The existence check above
                    // already stops a second import.
                    File.Move(oldConfig, oldConfig + ".migrated");
                    Logger.LogInfo("Settings carried over from Kickback.");
                }
                var oldDir = Path.Combine(Paths.BepInExRootPath, OldDataFolder);
                if (Directory.Exists(oldDir) && !Directory.Exists(DataDir))
                {
                    // This moves only when the new folder is absent, because Directory.Move fails
                    // if the destination is already there.
                    Directory.Move(oldDir, DataDir);
                    Logger.LogInfo("Data folder moved from BepInEx/" + OldDataFolder + " to BepInEx/" + DataFolder + ".");
                }
            }
            catch (Exception e)
            {
                // A failed carry-over is only a warning. Startup continues with whatever was
                // copied before the failure.
                Logger.LogWarning("Carrying Kickback's settings over failed: " + e.Message);
            }
        }

        private static string TraceLabel() => TraceEnabled ? "Trace logging: ON" :
            "Trace logging: OFF";

        private void SetAmmoText(string text)
        {
            // The ammo button exists only with dev tools on, while AmmoDump is handed this
            // callback either way.
            if (_ammoButton != null) _ammoButton.Text = text;
        }

        /// <summary>Mods known to change how shots kick; running one alongside H3VR+ recoil
        /// doubles the kick.</summary>
        private static readonly string[] RecoilTouchingMods =
            { "OomphFactor", "UniversalRecoilControl", "ThirdLaw", "HandStabilizer", "XRotateOomph", "ZLinearOomph" };
    }
}
