// Stand-in for the Mirage add-on: its conversion of a recorded voice into an engine audio clip.
using System.Runtime.CompilerServices;
using NAudio.Wave;
using UnityEngine;

namespace Mirage.Core.Audio
{
    public static class Format
    {
        /// <summary>Reads the reader's samples and makes a clip of them, on whatever thread calls it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static AudioClip convertToAudioClip(WaveFileReader audioReader)
        {
            int channels = audioReader.WaveFormat.Channels;
            var samples = new float[audioReader.SampleCount * channels];
            audioReader.ToSampleProvider().Read(samples, 0, samples.Length);
            AudioClip clip = AudioClip.Create("Mirage", (int)audioReader.SampleCount, channels, audioReader.WaveFormat.SampleRate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
