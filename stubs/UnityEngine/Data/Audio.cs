// Stand-in for the Unity engine (data): audio clips and sources; play state and clock only, no mixing.
using System;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded = 0, Loading = 1, Loaded = 2, Failed = 3 }

    public partial class AudioClip : Object
    {
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public int samples { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;
        public AudioDataLoadState loadState { get; private set; }

        // Reads the RIFF/WAVE header: channels and rate from "fmt ", sample frames from "data".
        internal static AudioClip FromWav(byte[] b)
        {
            if (b.Length < 12 || BitConverter.ToUInt32(b, 0) != 0x46464952 || BitConverter.ToUInt32(b, 8) != 0x45564157) return null;
            int channels = 0, rate = 0, bits = 16, frames = -1;
            for (int p = 12; p + 8 <= b.Length;)
            {
                var id = BitConverter.ToUInt32(b, p); var size = (int)Math.Min(BitConverter.ToUInt32(b, p + 4), (uint)(b.Length - p - 8));
                if (id == 0x20746D66) { channels = BitConverter.ToUInt16(b, p + 10); rate = BitConverter.ToInt32(b, p + 12); bits = BitConverter.ToUInt16(b, p + 22); }
                else if (id == 0x61746164 && channels > 0) frames = size / (channels * Math.Max(1, bits / 8));
                p += 8 + size + (size & 1);
            }
            if (channels == 0 || frames < 0) return null;
            return new AudioClip { channels = channels, frequency = rate, samples = frames, loadState = AudioDataLoadState.Loaded };
        }
    }

    public static partial class AudioSettings
    {
        public static int outputSampleRate => 44100;
    }

    public partial class AudioSource : Behaviour
    {
        // Play state and a clock read lazily from the player loop's real-time clock, as the audio
        // clock runs on within a frame: position = anchor + (now - since) × pitch.
        bool playing; float anchor, since, pitchValue = 1f;
        AudioClip clipValue;
        public float volume { get; set; } = 1f;
        public bool loop { get; set; }
        // A new clip stops the source, as in Unity.
        public AudioClip clip { get => clipValue; set { if (value != clipValue) { Stop(); clipValue = value; } } }
        public float pitch { get => pitchValue; set { Advance(); pitchValue = value; } }
        public bool isPlaying { get { Advance(); return playing; } }
        public float time { get { Advance(); return anchor; } set { Advance(); anchor = clipValue ? Math.Clamp(value, 0f, clipValue.length) : 0f; } }

        // Moves the position to now: wraps when looping, stops at the clip's end otherwise.
        void Advance()
        {
            var now = (float)PlayerLoop.Clock;
            if (playing && clipValue) anchor += (now - since) * pitchValue;
            since = now;
            if (!playing || !clipValue || anchor < clipValue.length) return;
            if (loop && clipValue.length > 0) anchor %= clipValue.length;
            else { playing = false; anchor = 0f; }
        }
        // Play restarts a playing source; a stopped one starts from its time (0 after Stop or the end).
        public void Play() { if (!clipValue) return; Advance(); if (playing) anchor = 0f; playing = true; }
        public void Stop() { playing = false; anchor = 0f; }
    }
}
