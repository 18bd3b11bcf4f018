/*
 * Stand-in for the site's web service, WebService.asmx (namespace http://RalriNo.net/): the file
 * list of the Files folder, the upload of a recording into it, and the analysis of a WAV file in
 * it: the pitch in Hz of each frame (0 where the frame is silent or unvoiced, found between 60
 * and 400 Hz by NWaves' YIN) and a few hundred signed amplitudes spread evenly over the file.
 */
using System;
using System.IO;
using System.Linq;
using System.ServiceModel;
using NWaves.Audio;
using NWaves.Features;

namespace PitchContour.Web
{
    public class SilverlightFile
    {
        public string Name { get; set; }
    }

    public class AudioAnalysis
    {
        public int[] PitchValues { get; set; }

        public int[] WaveValues { get; set; }
    }

    [ServiceContract(Namespace = "http://RalriNo.net/")]
    public interface IWebService
    {
        [OperationContract(Action = "http://RalriNo.net/GetLocalFiles")]
        SilverlightFile[] GetLocalFiles(string path);

        [OperationContract(Action = "http://RalriNo.net/UploadFiles")]
        bool UploadFiles(string fileName, byte[] buffer, string option);

        [OperationContract(Action = "http://RalriNo.net/GetAudioAnalysis")]
        AudioAnalysis GetAudioAnalysis(string fileName, bool createAnalysisFilesIfMissing);
    }

    public class WebService : IWebService
    {
        private const int WaveValueCount = 400;
        private readonly string files;

        public WebService(string files)
        {
            this.files = files;
        }

        /// <summary>The files in the folder that path names inside Files; "\" is its root.</summary>
        public SilverlightFile[] GetLocalFiles(string path)
        {
            string folder = Path.Combine(files, path.Replace('\\', '/').TrimStart('/'));
            return Directory.GetFiles(folder).OrderBy(f => f).Select(f => new SilverlightFile { Name = Path.GetFileName(f) }).ToArray();
        }

        /// <summary>Stores the bytes as Files/fileName.wav.</summary>
        public bool UploadFiles(string fileName, byte[] buffer, string option)
        {
            File.WriteAllBytes(Path.Combine(files, fileName + ".wav"), buffer);
            return true;
        }

        /// <summary>Analyses Files/fileName.wav; a file that isn't there answers empty lists.</summary>
        public AudioAnalysis GetAudioAnalysis(string fileName, bool createAnalysisFilesIfMissing)
        {
            string path = Path.Combine(files, fileName + ".wav");
            if (!File.Exists(path))
                return new AudioAnalysis { PitchValues = new int[0], WaveValues = new int[0] };

            WaveFile wave;
            using (FileStream stream = File.OpenRead(path))
                wave = new WaveFile(stream);
            float[] samples = wave[Channels.Average].Samples;
            int rate = wave.WaveFmt.SamplingRate;

            // The frame step follows MainViewModel.GetSampleStep; a frame holds two periods of 60 Hz.
            int step = rate >= 96000 ? 512 : rate >= 32000 ? 256 : rate >= 20000 ? 128 : 64;
            int frame = rate / 30;
            int[] pitch = new int[Math.Max(0, (samples.Length - frame) / step + 1)];
            for (int i = 0; i < pitch.Length; i++)
                pitch[i] = (int)Math.Round(Pitch.FromYin(samples, rate, i * step, i * step + frame, 60, 400, 0.2f));

            int[] waveValues = new int[Math.Min(WaveValueCount, samples.Length)];
            for (int i = 0; i < waveValues.Length; i++)
            {
                int start = (int)((long)i * samples.Length / waveValues.Length);
                int end = (int)((long)(i + 1) * samples.Length / waveValues.Length);
                float peak = 0;
                for (int j = start; j < end; j++)
                    if (Math.Abs(samples[j]) > Math.Abs(peak))
                        peak = samples[j];
                waveValues[i] = (int)(peak * short.MaxValue);
            }
            return new AudioAnalysis { PitchValues = pitch, WaveValues = waveValues };
        }
    }
}
