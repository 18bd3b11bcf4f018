/*
 * What the tests share: the site stand-in started on a free loopback port with the three
 * exercises' samples, WAV tones made here, and the console's output while something runs.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PitchContour.Tests
{
    public class SiteFixture : IDisposable
    {
        private readonly WebApplication app;

        public SiteFixture()
        {
            Files = Directory.CreateTempSubdirectory().FullName;
            app = PitchContour.Web.Site.Create(new[] { "--urls", "http://127.0.0.1:0", "--Files", Files, "--Logging:LogLevel:Default", "Warning" });
            app.Start();
            Address = app.Urls.First() + "/PitchContour.Web";
            Wav.Tone(Path.Combine(Files, "sample1.wav"), 150, 200, 200, 260);
            Wav.Tone(Path.Combine(Files, "sample2.wav"), 220, 130);
            Wav.Tone(Path.Combine(Files, "sample3.wav"), 140, 250);
        }

        public string Files { get; }

        public string Address { get; }

        public void Dispose()
        {
            app.StopAsync().Wait();
            Directory.Delete(Files, true);
        }
    }

    public static class Wav
    {
        /// <summary>Writes one-second tones, each gliding from one frequency of a pair to the other (0 to 0: silence), 16 kHz mono, between short silences.</summary>
        public static void Tone(string path, params double[] glides)
        {
            using (WaveFileWriter writer = new WaveFileWriter(path, new WaveFormat(16000, 16, 1)))
            {
                for (int g = 0; g < glides.Length; g += 2)
                {
                    writer.Write(new byte[3200], 0, 3200);
                    double phase = 0;
                    for (int i = 0; i < 16000; i++)
                    {
                        phase += 2 * Math.PI * (glides[g] + (glides[g + 1] - glides[g]) * i / 16000) / 16000;
                        writer.WriteSample((float)(0.5 * Math.Sin(phase)));
                    }
                }
                writer.Write(new byte[3200], 0, 3200);
            }
        }
    }

    public static class Output
    {
        public static string Of(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return printed.ToString();
        }
    }
}
