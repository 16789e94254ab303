/*
 * Loads a WAV file into a single-channel AudioClip, which Footsteps.LoadSounds wraps as one
 * footstep clip. It checks the RIFF and WAVE tags, then walks the chunks to read the format and
 * find the samples. It only accepts 16-bit PCM at 8000 Hz or more. Each frame's channels are
 * averaged to one float. Every failure throws a FormatException, which the loader catches and logs
 * per file.
 */
using System;
using System.IO;
using UnityEngine;

namespace Kickback.Movement
{
    /// <summary>
    /// A WAV file read into a mono AudioClip, at the rate its header declares.
    ///
    /// 16-bit PCM only; several channels are averaged into one.
    /// </summary>
    internal static class Wav
    {
        public static AudioClip Load(string path, string name)
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 44
                || bytes[0] != 'R' || bytes[1] != 'I' || bytes[2] != 'F' || bytes[3] != 'F'
                || bytes[8] != 'W' || bytes[9] != 'A' || bytes[10] != 'V' || bytes[11] != 'E')
            {
                throw new FormatException("not a WAV file");
            }

            int channels = 0, rate = 0, bits = 0, format = 0;
            int dataAt = -1, dataLen = 0;

            // The first chunk starts just past the 12-byte RIFF header.
            int p = 12;
            while (p + 8 <= bytes.Length)
            {
                var id = System.Text.Encoding.ASCII.GetString(bytes, p, 4);
                int size = BitConverter.ToInt32(bytes, p + 4);
                int body = p + 8;

                if (size < 0 || body + size > bytes.Length)
                {
                    // A chunk running past the end is cut at the end of the file.
                    size = bytes.Length - body;
                }

                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToInt16(bytes, body);
                    channels = BitConverter.ToInt16(bytes, body + 2);
                    rate = BitConverter.ToInt32(bytes, body + 4);
                    bits = BitConverter.ToInt16(bytes, body + 14);
                }
                else if (id == "data")
                {
                    dataAt = body;
                    dataLen = size;
                    // The walk stops at the data chunk. If the data chunk comes before fmt, format
                    // stays 0 and the file is rejected.
                    break;
                }

                // Odd-sized chunks carry one pad byte. For example, a 17-byte chunk at body 20
                // puts the next chunk at 38.
                p = body + size + (size & 1);
            }

            if (format != 1 || bits != 16 || channels < 1 || rate < 8000 || dataAt < 0)
            {
                throw new FormatException($"needs 16-bit PCM (format {format}, {bits} bit, {channels} ch, {rate} Hz)");
            }

            // Trailing bytes that don't make a whole frame are dropped. For example, 1002 bytes in
            // stereo gives 250 frames.
            int frames = dataLen / (2 * channels);
            if (frames < 1)
            {
                throw new FormatException("no samples");
            }

            var samples = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                int sum = 0;
                for (int c = 0; c < channels; c++)
                {
                    sum += BitConverter.ToInt16(bytes, dataAt + 2 * (f * channels + c));
                }

                // Dividing by 32768 and by the channel count keeps the result within -1 to 1. For
                // example, a stereo frame of 16384 and 0 gives 0.25.
                samples[f] = sum / (32768f * channels);
            }

            var clip = AudioClip.Create(name, frames, 1, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
