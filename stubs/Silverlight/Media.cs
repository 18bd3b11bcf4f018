/*
 * Stand-in for Silverlight's audio capture in System.Windows.Media. There is no microphone: the
 * default device "hears" the WAV file that AudioCaptureDevice.WavFile names. Start hands that
 * file's format and PCM samples to the attached sinks; Stop ends the capture.
 */
using System;
using System.Collections.Generic;
using NAudio.Wave;

namespace System.Windows.Media
{
    public enum CaptureState
    {
        Stopped, Started
    }

    public class AudioFormat
    {
        public AudioFormat(int samplesPerSecond, int bitsPerSample, int channels)
        {
            SamplesPerSecond = samplesPerSecond;
            BitsPerSample = bitsPerSample;
            Channels = channels;
        }

        public int SamplesPerSecond { get; }

        public int BitsPerSample { get; }

        public int Channels { get; }
    }

    public class AudioCaptureDevice
    {
        /// <summary>The setting: the WAV file the microphone hears (the host's mic command).</summary>
        public static string WavFile { get; set; }
    }

    public static class CaptureDeviceConfiguration
    {
        public static bool AllowedDeviceAccess
        {
            // Always true here; Silverlight answers whether the user has already granted access.
            get { return true; }
        }

        public static bool RequestDeviceAccess()
        {
            // Grants without asking; Silverlight prompts the user and needs a user-initiated call.
            return true;
        }

        public static AudioCaptureDevice GetDefaultAudioCaptureDevice()
        {
            return new AudioCaptureDevice();
        }
    }

    public class CaptureSource
    {
        internal readonly List<AudioSink> Sinks = new List<AudioSink>();

        public AudioCaptureDevice AudioCaptureDevice { get; set; }

        public CaptureState State { get; private set; }

        public void Start()
        {
            AudioFormat format;
            byte[] samples;
            long duration;
            using (WaveFileReader reader = new WaveFileReader(AudioCaptureDevice.WavFile))
            {
                format = new AudioFormat(reader.WaveFormat.SampleRate, reader.WaveFormat.BitsPerSample, reader.WaveFormat.Channels);
                samples = new byte[reader.Length];
                reader.ReadExactly(samples);
                duration = reader.TotalTime.Ticks;
            }
            State = CaptureState.Started;
            // Each sink gets all of the samples at once, synchronously, in one OnSamples call from
            // time zero; Silverlight feeds sinks small buffers on its own thread while capture
            // runs.
            foreach (AudioSink sink in Sinks.ToArray())
            {
                sink.Started();
                sink.FormatChange(format);
                sink.Samples(duration, samples);
            }
        }

        public void Stop()
        {
            State = CaptureState.Stopped;
            foreach (AudioSink sink in Sinks.ToArray())
                sink.Stopped();
        }
    }

    public abstract class AudioSink
    {
        private CaptureSource captureSource;

        public CaptureSource CaptureSource
        {
            get { return captureSource; }
            set
            {
                if (captureSource != null)
                    captureSource.Sinks.Remove(this);
                captureSource = value;
                if (value != null)
                    value.Sinks.Add(this);
            }
        }

        protected abstract void OnCaptureStarted();

        protected abstract void OnCaptureStopped();

        protected abstract void OnFormatChange(AudioFormat audioFormat);

        protected abstract void OnSamples(long sampleTimeInHundredNanoseconds, long sampleDurationInHundredNanoseconds, byte[] sampleData);

        internal void Started()
        {
            OnCaptureStarted();
        }

        internal void Stopped()
        {
            OnCaptureStopped();
        }

        internal void FormatChange(AudioFormat format)
        {
            OnFormatChange(format);
        }

        internal void Samples(long duration, byte[] samples)
        {
            OnSamples(0, duration, samples);
        }
    }
}
