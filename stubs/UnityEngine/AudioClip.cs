// Stand-in for the Unity engine's audio clips, which may only be made and filled on the main thread.
using System;
using System.Threading;

namespace UnityEngine
{
    public class UnityException : Exception
    {
        public UnityException(string message) : base(message) { }
    }

    public sealed class AudioClip : Object
    {
        private float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            MainThreadOnly(nameof(Create));
            // Only the length is checked here; Unity also rejects a channel count or a frequency
            // below 1.
            if (lengthSamples <= 0) throw new ArgumentException("Length of created clip must be larger than 0");
            return new AudioClip
            {
                name = name, samples = lengthSamples, channels = channels, frequency = frequency,
                data = new float[lengthSamples * channels],
            };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            MainThreadOnly(nameof(SetData));
            Array.Copy(data, 0, this.data, offsetSamples * channels, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }

        /// <summary>
        /// Unlike SetData and Unity's own GetData, this has no main-thread check, so it runs on any
        /// thread.
        /// </summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(this.data, offsetSamples * channels, data, 0, Math.Min(data.Length, this.data.Length - offsetSamples * channels));
            return true;
        }

        private static void MainThreadOnly(string call)
        {
            if (Thread.CurrentThread.ManagedThreadId != Engine.MainThreadId)
                throw new UnityException(call + " can only be called from the main thread.");
        }
    }
}
