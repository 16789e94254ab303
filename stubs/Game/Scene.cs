// Stand-in for the game's sound manager and scene (FistVR): SM, which plays sounds from audio
// events and keeps every one it plays in its Played list; the scene settings, which keep every
// sound sosigs can perceive in PerceivedSounds; the surface tags (PMat, MatDef) a step can land on.
// Written from the plug-in's calls.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum FVRPooledAudioType
    {
        Oneshot
    }

    /// <summary>A set of clips of which one plays at a time.</summary>
    public class AudioEvent
    {
        public List<AudioClip> Clips = new List<AudioClip>();
    }

    /// <summary>The sound manager. Every sound it plays is kept, in order, in Played.</summary>
    public class SM : ManagerSingleton<SM>
    {
        /// <summary>One sound as played: the clip picked, where, how loud and at what pitch.</summary>
        public struct PlayedSound
        {
            public FVRPooledAudioType Type;
            public AudioEvent Event;
            public AudioClip Clip;
            public Vector3 Position;
            public float Volume;
            public float Pitch;
        }

        public readonly List<PlayedSound> Played = new List<PlayedSound>();

        private readonly System.Random m_rng = new System.Random();

        /// <summary>
        /// Plays one clip of the set at a position, with the volume and pitch drawn from the ranges
        /// given (x to y). Nothing plays with no manager or an empty set.
        /// </summary>
        public static void PlayCoreSoundOverrides(FVRPooledAudioType type, AudioEvent ClipSet, Vector3 pos, Vector2 vol, Vector2 pitch)
        {
            SM sm = Instance;
            if (sm == null || ClipSet == null || ClipSet.Clips.Count == 0) return;
            AudioClip clip = ClipSet.Clips[sm.m_rng.Next(ClipSet.Clips.Count)];
            sm.Played.Add(new PlayedSound
            {
                Type = type,
                Event = ClipSet,
                Clip = clip,
                Position = pos,
                Volume = Mathf.Lerp(vol.x, vol.y, (float)sm.m_rng.NextDouble()),
                Pitch = Mathf.Lerp(pitch.x, pitch.y, (float)sm.m_rng.NextDouble()),
            });
        }
    }

    /// <summary>
    /// The scene's settings. A sound made where sosigs can perceive it is kept, in order, in
    /// PerceivedSounds; the scene makes itself current when it wakes.
    /// </summary>
    public class FVRSceneSettings : MonoBehaviour
    {
        /// <summary>A sound sosigs can perceive: how loud, how far it carries, where and from whom.</summary>
        public struct PerceivableSound
        {
            public float Loudness;
            public float Range;
            public Vector3 Position;
            public int IFF;
            public FVRPlayerHitbox Source;
        }

        public readonly List<PerceivableSound> PerceivedSounds = new List<PerceivableSound>();

        private void Awake()
        {
            GM.CurrentSceneSettings = this;
        }

        private void OnDestroy()
        {
            if (GM.CurrentSceneSettings == this) GM.CurrentSceneSettings = null;
        }

        public void OnPerceiveableSound(float loudness, float range, Vector3 pos, int iff, FVRPlayerHitbox source)
        {
            PerceivedSounds.Add(new PerceivableSound { Loudness = loudness, Range = range, Position = pos, IFF = iff, Source = source });
        }
    }

    public enum MatSoundType
    {
        None,
        Wood,
        Soft,
        Loose,
        Metal,
        Carpet,
        WetWood,
        Goo
    }

    /// <summary>A material's definition: the sound a step on it makes.</summary>
    public class MatDef : ScriptableObject
    {
        public MatSoundType SoundType;
    }

    /// <summary>The material tag on a collider or its body.</summary>
    public class PMat : MonoBehaviour
    {
        public MatDef MatDef;
    }
}
