using System;
using System.Collections.Generic;
using System.IO;
using FistVR;
using Kickback.Core.Movement;
using UnityEngine;

namespace Kickback.Movement
{
    /// <summary>
    /// The player's footsteps, and the noise they make for sosigs to hear.
    ///
    /// Steps are drawn from the movement itself: the head's ground speed and the stick, fed to a
    /// gait.  A landing after a fall makes its own, louder sound.
    /// </summary>
    internal static class Footsteps
    {
        /// <summary>
        /// Loaded sets by surface, each clip its own one-clip event.
        /// </summary>
        private static readonly Dictionary<string, AudioEvent[]> Sets = new Dictionary<string, AudioEvent[]>();

        /// <summary>
        /// The clip last played per set, so a pick can avoid repeating it.
        /// </summary>
        private static readonly Dictionary<string, int> LastPlayed = new Dictionary<string, int>();

        /// <summary>
        /// The surface tags a clip's file name may start with.
        /// </summary>
        private static readonly string[] SetNames = { "concrete", "wood", "soft", "loose", "metal", "carpet", "wet", "land" };

        /// <summary>
        /// How far to either side of the head a foot lands, in metres.
        /// </summary>
        private const float FootSpread = 0.1f;

        /// <summary>
        /// Stick speed above which the player is moving on purpose.
        /// </summary>
        private const float StickSpeed = 0.3f;

        /// <summary>
        /// Head speed above which the player counts as walking without the stick.
        /// </summary>
        private const float RealWalkSpeed = 0.6f;

        /// <summary>
        /// Head speeds above 12 m/s are not walking. The same figure is the landing's least
        /// loudness.
        /// </summary>
        private const float MaxSpeed = 12f;
        /// <summary>
        /// Time constant in seconds. At 90 Hz, each frame moves the speed 1 - e^(-0.011/0.15),
        /// about 7%, toward the raw speed.
        /// </summary>
        private const float SpeedSmoothing = 0.15f;
        /// <summary>
        /// Falls slower than 1.5 m/s land without a landing sound.
        /// </summary>
        private const float LandMinFall = 1.5f;
        private const float SettleVolume = 0.6f;
        /// <summary>
        /// Load adds volume from 5 kg up to +25% at 25 kg. At 15 kg it is 1.125 times.
        /// </summary>
        private const float LoadedVolumeGain = 0.25f;

        private static readonly Gait Walk = new Gait();
        private static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// How many clips were loaded.
        /// </summary>
        public static int ClipCount { get; private set; }

        /// <summary>
        /// The surface the last step played on.
        /// </summary>
        public static string LastSurface { get; private set; } = "";

        /// <summary>
        /// Whether any set was loaded.
        /// </summary>
        public static bool Loaded => Sets.Count > 0;

        /// <summary>
        /// The set that plays for a surface's sound type.
        /// </summary>
        private static string SetFor(MatSoundType type)
        {
            switch (type)
            {
                case MatSoundType.Wood:
                    return "wood";
                case MatSoundType.Soft:
                    return "soft";
                case MatSoundType.Loose:
                    return "loose";
                case MatSoundType.Metal:
                    return "metal";
                case MatSoundType.Carpet:
                    return "carpet";
                case MatSoundType.WetWood:
                case MatSoundType.Goo:
                    return "wet";
                default:
                    return "concrete";
            }
        }

        /// <summary>
        /// Loads the sounds from the footsteps folder: one 16-bit PCM .wav per clip, named
        /// {surface}_{n}.wav.  The folder is sought in the plugin folder, in the plugin folder
        /// itself and under its plugins folder.
        /// </summary>
        public static void LoadSounds(string pluginDir)
        {
            var candidates = new[]
            {
                Path.Combine(pluginDir, "footsteps"),
                pluginDir,
                Path.Combine(Path.Combine(pluginDir, "plugins"), "footsteps"),
            };

            string root = null;
            foreach (var c in candidates)
            {
                // The folder must hold concrete_1.wav. Concrete is also the fallback set in Play.
                if (Directory.Exists(c) && File.Exists(Path.Combine(c, "concrete_1.wav")))
                {
                    root = c;
                    break;
                }
            }

            if (root == null)
            {
                Plugin.Log.LogWarning($"[Move] the footstep sounds were not found in or beside {pluginDir}: footsteps are off.");
                return;
            }

            // Bucketed by surface, each clip its own one-clip event, so a pick can choose among them.
            var buckets = new Dictionary<string, List<AudioEvent>>();
            foreach (var path in Directory.GetFiles(root, "*.wav"))
            {
                var name = Path.GetFileNameWithoutExtension(path);
                // {surface}_{n}.wav, the tag before the final underscore
                var under = name.LastIndexOf('_');
                // The tag is the text before the last underscore and must be listed. Names with no
                // underscore, or starting with one, are skipped.
                if (under <= 0 || Array.IndexOf(SetNames, name.Substring(0, under)) < 0)
                {
                    continue;
                }

                try
                {
                    var clip = Wav.Load(path, name);
                    var one = new AudioEvent();
                    one.Clips.Add(clip);
                    var surface = name.Substring(0, under);
                    if (!buckets.TryGetValue(surface, out var clips))
                    {
                        buckets[surface] = clips = new List<AudioEvent>();
                    }

                    clips.Add(one);
                    ClipCount++;
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning($"[Move] could not read {Path.GetFileName(path)}: {ex.Message}");
                }
            }

            foreach (var kv in buckets)
            {
                Sets[kv.Key] = kv.Value.ToArray();
            }

            Plugin.Log.LogInfo($"[Move] footsteps: {ClipCount} sounds in {Sets.Count} sets ({string.Join(", ", new List<string>(Sets.Keys).ToArray())}).");
        }

        /// <summary>
        /// Advances the gait from the head's movement and plays a step when one falls.
        /// </summary>
        public static void Tick(float dt)
        {
            var body = Rig.Body;
            var mm = Rig.Movement;
            if (!Loaded || MovementSettings.FootstepVolume <= 0f || body == null || mm == null
                || body.Head == null || dt <= 0f)
            {
                // Dropping the last head position makes the next active tick re-seed it, so a
                // pause never becomes one long stride.
                _hasLast = false;
                return;
            }

            if (mm != _mm)
            {
                _mm = mm;
                _hasLast = false;
                Walk.Reset();
            }

            // Only smooth locomotion walks.
            if (!mm.IsSmoothLoco())
            {
                _hasLast = false;
                Walk.Reset();
                return;
            }

            var head = body.Head.position;
            // The first tick only records the position and ground state, and plays nothing.
            if (!_hasLast)
            {
                _lastHead = head;
                _hasLast = true;
                _wasGrounded = Stride.IsGrounded(mm);
                return;
            }

            var delta = head - _lastHead;
            _lastHead = head;
            // Only horizontal movement is a stride. Crouching and jumping do not step.
            delta.y = 0f;
            var stride = delta.magnitude;
            var raw = stride / dt;
            // Too fast for walking, so the gait and smoothed speed restart.
            if (raw > MaxSpeed)
            {
                // Mode changes, seats and falls move the body without walking.
                Walk.Reset();
                _speed = 0f;
                return;
            }

            // Exponential smoothing, scaled by dt so it holds the same at any frame rate.
            _speed = Mathf.Lerp(_speed, raw, 1f - Mathf.Exp(-dt / SpeedSmoothing));

            // Airborne, the fall speed is remembered for the landing.
            var grounded = Stride.IsGrounded(mm);
            if (!grounded)
            {
                // Kept from the last airborne tick, so the landing sees the speed just before
                // touching down.
                _fallSpeed = Mathf.Max(0f, -Stride.UpSpeed(mm));
            }

            // A landing fires only on the frame going from air to ground.
            if (grounded && !_wasGrounded && _fallSpeed >= LandMinFall)
            {
                Land(body, mm, _fallSpeed);
            }

            if (grounded)
            {
                _fallSpeed = 0f;
            }

            _wasGrounded = grounded;

            // The stick or a walking pace says the player is moving on purpose.
            var vel = mm.GetFilteredVel();
            vel.y = 0f;
            var moving = vel.magnitude > StickSpeed || _speed > RealWalkSpeed;
            var walkSpeed = moving ? _speed : 0f;

            // Not moving feeds no stride, so swaying in place does not walk.
            var step = Walk.Advance(moving ? stride : 0f, walkSpeed, grounded, dt);
            if (step == Gait.Step.None)
            {
                return;
            }

            // A Run step is a settle at the quietest gait volume times 0.6, and makes no noise for
            // sosigs.
            var volume = (float)Gait.Volume(step == Gait.Step.Run ? 0f : walkSpeed);
            if (step == Gait.Step.Run)
            {
                volume *= SettleVolume;
            }

            // Louder under load.
            volume *= 1f + LoadedVolumeGain * Mathf.Clamp01((Carry.Kg - 5f) / 20f);

            var crouch = Crouch.Amount;
            volume *= (float)Stance.StepVolume(crouch);
            var hearing = (float)Stance.HearingFactor(crouch);

            // Which foot, offset to either side.
            float across;
            switch (step)
            {
                case Gait.Step.Left:
                    across = -FootSpread;
                    break;
                case Gait.Step.Right:
                    across = FootSpread;
                    break;
                default:
                    across = 0f;
                    break;
            }

            var pos = FootPoint(body, across);
            // Untagged ground gives None, which plays the concrete set.
            Play(SetFor(Ground.SoundType(body, mm)), pos, volume);

            if (step != Gait.Step.Run)
            {
                Heard(
                    (float)Gait.HearingLoudness(walkSpeed) * hearing,
                    (float)Gait.HearingRange(walkSpeed) * hearing,
                    pos);
            }
        }

        private static Vector3 _lastHead;
        private static bool _hasLast;
        private static bool _wasGrounded;
        private static float _speed;
        private static float _fallSpeed;
        private static FVRMovementManager _mm;

        /// <summary>
        /// The sound and noise of a landing, greater the harder it landed.
        /// </summary>
        private static void Land(FVRPlayerBody body, FVRMovementManager mm, float fallSpeed)
        {
            const float soft = LandMinFall, hard = 7f;
            // Falls from 1.5 to 7 m/s map to 0 to 1. At 4.25 m/s the land clip plays at 0.725.
            var severity = Mathf.InverseLerp(soft, hard, fallSpeed);

            var pos = FootPoint(body, 0f);

            Play("land", pos, Mathf.Lerp(0.45f, 1f, severity));

            Play(SetFor(Ground.SoundType(body, mm)), pos, Mathf.Lerp(0.4f, 0.9f, severity));

            // Loudness runs from 12 to 30, and range from 8 to 20 m.
            Heard(Mathf.Lerp(MaxSpeed, 30f, severity), Mathf.Lerp(8f, 20f, severity), pos);

            // The gait starts over after a landing.
            Walk.Reset();
        }

        /// <summary>
        /// Where a foot is: at the floor under the head, moved sideways relative to which way the player
        /// is facing.
        /// </summary>
        private static Vector3 FootPoint(FVRPlayerBody body, float side)
        {
            var head = body.Head.position;
            var right = body.Head.right;
            right.y = 0f;
            // When the head's right axis points nearly straight up or down, world right stands in.
            right = right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
            // Height is the body's floor, and x and z are under the head.
            return new Vector3(head.x, body.transform.position.y, head.z) + right * side;
        }

        private static void Play(string set, Vector3 pos, float volume)
        {
            if (SM.Instance == null)
            {
                return;
            }

            // A missing set falls back to concrete. With neither set, nothing plays.
            if (!Sets.TryGetValue(set, out var clips) && !Sets.TryGetValue("concrete", out clips))
            {
                return;
            }

            LastSurface = set;
            LastPlayed.TryGetValue(set, out var last);
            // Never repeats the last clip with two or more. With 4 clips and last 2, the pick is
            // 3, 0 or 1. A set not played before counts as last 0.
            var pick = clips.Length > 1 ? (last + 1 + Rng.Next(clips.Length - 1)) % clips.Length : 0;
            LastPlayed[set] = pick;
            // Clamped to 0..1 before the user volume scales it.
            volume = Mathf.Clamp01(volume) * MovementSettings.FootstepVolume;

            // A little spread in pitch, so the same clip does not read as a loop.
            var pitch = 0.94f + (float)Rng.NextDouble() * 0.12f;

            SM.PlayCoreSoundOverrides(
                FVRPooledAudioType.Oneshot,
                clips[pick],
                pos,
                new Vector2(volume, volume),
                new Vector2(pitch, pitch));
        }

        /// <summary>
        /// Makes a sound sosigs can perceive, from the player.
        /// </summary>
        private static void Heard(float loudness, float range, Vector3 pos)
        {
            if (!MovementSettings.SosigsHear || range <= 0f || loudness <= 0f)
            {
                return;
            }

            var body = Rig.Body;
            var settings = GM.CurrentSceneSettings;
            if (body == null || settings == null)
            {
                return;
            }

            // The first player entity is the source, or null when there is none.
            var source = body.PlayerEntities != null && body.PlayerEntities.Count > 0 ? body.PlayerEntities[0] : null;
            settings.OnPerceiveableSound(loudness, range, pos, body.GetPlayerIFF(), source);
        }
    }
}
