using System;
using System.IO;
using UnityEngine;

namespace DravaRio
{
    /// <summary>
    /// QA recorder of the final mix. It sits beside the AudioListener and writes what reaches
    /// OnAudioFilterRead to a 16-bit PCM WAV file.
    /// </summary>
    public sealed class VerificationAudioCapture : MonoBehaviour
    {
        /// <summary>Zeroes the buffer after copying it, so nothing reaches the speakers.</summary>
        public bool SilenceOutput;
        /// <summary>Data bytes written so far.</summary>
        public long Bytes { get; private set; }
        /// <summary>Root mean square of the captured samples.</summary>
        public double Rms => samples == 0 ? 0 : Math.Sqrt(squares / samples);
        // Samples arrive on the audio thread, so every file access takes this lock.
        readonly object gate = new object();
        BinaryWriter file;
        int rate, channels = 2;
        long samples;
        double squares;

        public void Begin(string path, int sampleRate)
        {
            lock (gate)
            {
                Finish();
                file = new BinaryWriter(File.Create(path));
                // Room for the header, written by Finish once the sizes are known.
                file.Write(new byte[44]);
                rate = sampleRate; Bytes = 0; samples = 0; squares = 0;
            }
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            lock (gate)
            {
                if (file != null)
                {
                    this.channels = channels;
                    foreach (var sample in data)
                    {
                        file.Write((short)(Mathf.Clamp(sample, -1f, 1f) * short.MaxValue));
                        squares += sample * (double)sample;
                    }
                    samples += data.Length; Bytes += data.Length * 2L;
                }
            }
            if (SilenceOutput) Array.Clear(data, 0, data.Length);
        }

        /// <summary>Writes the RIFF header with the final sizes and closes the file.</summary>
        public void Finish()
        {
            lock (gate)
            {
                if (file == null) return;
                file.Seek(0, SeekOrigin.Begin);
                file.Write("RIFF"u8); file.Write((int)(36 + Bytes)); file.Write("WAVEfmt "u8);
                file.Write(16); file.Write((short)1); file.Write((short)channels); file.Write(rate);
                file.Write(rate * channels * 2); file.Write((short)(channels * 2)); file.Write((short)16);
                file.Write("data"u8); file.Write((int)Bytes);
                file.Dispose(); file = null;
            }
        }

        void OnDestroy() => Finish();
    }
}
