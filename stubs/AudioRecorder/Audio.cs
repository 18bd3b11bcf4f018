/*
 * Replacement for the AudioRecorder.Audio library that the view model records with: sinks that
 * keep the captured PCM in memory or watch a buffer fill up, and the writer that turns PCM into
 * a playable RIFF/WAVE file (NAudio writes it, leaving the stream open).
 */
using System;
using System.IO;
using System.Windows.Media;
using NAudio.Wave;

namespace AudioRecorder.Audio
{
    /// <summary>Keeps the captured PCM in BackingStream and its format in CurrentFormat.</summary>
    public class MemoryAudioSink : AudioSink
    {
        public MemoryStream BackingStream { get; private set; }

        public AudioFormat CurrentFormat { get; private set; }

        protected override void OnCaptureStarted()
        {
            BackingStream = new MemoryStream();
        }

        protected override void OnCaptureStopped()
        {
        }

        protected override void OnFormatChange(AudioFormat audioFormat)
        {
            CurrentFormat = audioFormat;
        }

        protected override void OnSamples(long sampleTimeInHundredNanoseconds, long sampleDurationInHundredNanoseconds, byte[] sampleData)
        {
            BackingStream.Write(sampleData, 0, sampleData.Length);
        }
    }

    /// <summary>Counts the captured PCM against its buffer's size and raises EncoderIsFull once it is full.</summary>
    public class AudioEncoder : AudioSink
    {
        private const int BufferSize = 10 * 1024 * 1024;
        private int used;

        public event EventHandler EncoderIsFull;

        protected override void OnCaptureStarted()
        {
            used = 0;
        }

        protected override void OnCaptureStopped()
        {
        }

        protected override void OnFormatChange(AudioFormat audioFormat)
        {
        }

        protected override void OnSamples(long sampleTimeInHundredNanoseconds, long sampleDurationInHundredNanoseconds, byte[] sampleData)
        {
            if (used == BufferSize)
                return;
            used += Math.Min(sampleData.Length, BufferSize - used);
            if (used == BufferSize)
                EncoderIsFull?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Only held by the view model; it decodes nothing.</summary>
    public class AudioDecoder
    {
    }

    public static class WavManagerStereo
    {
        /// <summary>Writes the whole of pcm, from its start, to wav as a RIFF/WAVE file of that format.</summary>
        public static void SavePcmToWav(Stream pcm, Stream wav, AudioFormat format)
        {
            WaveFormat waveFormat = new WaveFormat(format.SamplesPerSecond, format.BitsPerSample, format.Channels);
            using (WaveFileWriter writer = new WaveFileWriter(wav, waveFormat))
            {
                pcm.Position = 0;
                pcm.CopyTo(writer);
            }
        }
    }
}
