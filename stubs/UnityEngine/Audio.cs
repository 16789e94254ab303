// Stand-in for the Unity engine's audio data (UnityEngine.AudioClip): a clip holds its samples,
// channel count and rate, so a host or test can read what would be played.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] m_Data = new float[0];

        AudioClip() { }

        /// <summary>Sample frames per channel.</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        /// <summary>A silent clip of lengthSamples frames per channel.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip
            {
                name = name,
                samples = lengthSamples,
                channels = channels,
                frequency = frequency,
                m_Data = new float[lengthSamples * channels]
            };
        }

        /// <summary>Writes interleaved samples from offsetSamples (frames) on.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            int at = offsetSamples * channels;
            int n = Math.Min(data.Length, m_Data.Length - at);
            if (n <= 0) return false;
            Array.Copy(data, 0, m_Data, at, n);
            return true;
        }
    }
}
