/*
 * One test for each thing the trainer does, started through App as the plug-in stand-in starts it,
 * against the site stand-in; then the analysis and the upload's error path that they rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.ServiceModel;
using System.Windows.Threading;
using NAudio.Wave;
using PitchContour.FileManager;
using PitchContour.ViewModels;
using SilverlightHost;
using Xunit;

namespace PitchContour.Tests
{
    public class TrainerTests : IClassFixture<SiteFixture>
    {
        /// <summary>
        /// Every wait below is bounded by these 30 seconds; RunUntil then answers false and the
        /// surrounding Assert.True fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        private readonly SiteFixture site;
        private readonly PluginHost host;

        public TrainerTests(SiteFixture site)
        {
            this.site = site;
            // The exercise position is shared by every test through the static Instance, so it is
            // stepped back until MovePrevious answers false; the assertions on exercise 1 in the
            // tests rest on this.
            while (ExerciseManager.Instance.MovePrevious())
            {
            }
            host = new PluginHost(new Uri(site.Address + "/ClientBin/PitchContour.xap"));
            // Start only queues the App's creation on the dispatcher, so nothing exists until
            // RunUntil pumps the queue on this thread.
            host.Start();
            // The && keeps ViewModel from being read before App is set, since the getter
            // dereferences host.App.
            Assert.True(RunUntil(() => host.App != null && ViewModel.SampleVoicePitchData != ""));
        }

        private MainViewModel ViewModel
        {
            get { return (MainViewModel)((MainPage)host.App.RootVisual).DataContext; }
        }

        private bool RunUntil(Func<bool> done)
        {
            return host.RunUntil(done, Timeout);
        }

        /// <summary>Runs the action on the dispatcher, as the plug-in runs all of the trainer's work.</summary>
        private void OnDispatcher(Action action)
        {
            // The flag is written by queued work and read by RunUntil on the same thread, so it
            // needs no lock; if the action throws, Run prints the error, the flag stays false and
            // the assertion fails after the timeout.
            bool done = false;
            Dispatcher.Main.BeginInvoke(() =>
            {
                action();
                done = true;
            });
            Assert.True(RunUntil(() => done));
        }

        private void Type(string line)
        {
            // Do runs on the dispatcher as well, as PluginHost.Main queues each typed line.
            OnDispatcher(() => host.Do(line));
        }

        [Fact]
        public void StartShowsTheFirstExerciseAndItsSampleContour()
        {
            Assert.Equal("1. \"Are you coming?\"", ViewModel.SampleTitle);
            Assert.StartsWith("M", ViewModel.SampleVoicePitchData);
            Assert.StartsWith("M0,50 L", ViewModel.SampleVoiceWavePath);
            int[] voiced = ViewModel.SampleVoicePitchValues.Where(p => p > 0).ToArray();
            // sample1.wav glides 150 to 200 Hz and then 200 to 260 Hz, so the first voiced value
            // is near 150 and the last near 260, about 110 apart and more than 80.
            Assert.True(voiced.Last() > voiced.First() + 80);
        }

        [Fact]
        public void NextAndPreviousLoadTheOtherSamplesAndStopAtTheEnds()
        {
            string first = ViewModel.SampleVoicePitchData;
            Type("click next");
            // The new sample's contour arrives through a service completion, so the loop is pumped
            // until the pitch data changes.
            Assert.True(RunUntil(() => ViewModel.SampleVoicePitchData != first));
            string second = ViewModel.SampleVoicePitchData;
            Assert.Equal("2. \"I am coming.\"", ViewModel.SampleTitle);
            Assert.True(ViewModel.IsPreviousEnabled && ViewModel.IsNextEnabled);

            Type("click next");
            Assert.True(RunUntil(() => ViewModel.SampleVoicePitchData != second));
            // At exercise 3 this click leaves the title at 3 and only the disabled Next state is
            // checked.
            Type("click next");
            Assert.StartsWith("3.", ViewModel.SampleTitle);
            Assert.False(ViewModel.IsNextEnabled);
            Type("mic " + Path.Combine(site.Files, "sample3.wav"));
            Type("click microphone");
            Type("click microphone");
            Assert.True(RunUntil(() => ViewModel.UserVoicePitchData != ""));

            Type("click previous");
            // Checked without pumping: going back clears the user's contour while the click itself
            // is handled.
            Assert.Equal("", ViewModel.UserVoicePitchData);
            Assert.True(RunUntil(() => ViewModel.SampleVoicePitchData == second));
            Type("click previous");
            Assert.True(RunUntil(() => ViewModel.SampleVoicePitchData == first));
            Type("click previous");
            Assert.StartsWith("1.", ViewModel.SampleTitle);
            Assert.False(ViewModel.IsPreviousEnabled);
        }

        [Fact]
        public void RecordingLikeTheSampleGrades100AndAFallingContourLower()
        {
            string sample = Path.Combine(site.Files, "sample1.wav");
            Type("mic " + sample);
            Type("click microphone");
            Assert.True(ViewModel.IsMicrophoneOn);
            Type("click microphone");
            Assert.False(ViewModel.IsMicrophoneOn);
            // The site has no analysis of the recording for the first seconds; the trainer asks again.
            string uploaded = Path.Combine(site.Files, "user1.wav");
            Assert.True(RunUntil(() => File.Exists(uploaded)));
            // Moving the upload aside while the loop runs for 3.5 seconds lets the trainer's
            // repeated requests find no file; moving it back lets a later request succeed.
            File.Move(uploaded, uploaded + ".later");
            DateTime later = DateTime.Now.AddSeconds(3.5);
            Assert.True(RunUntil(() => DateTime.Now > later));
            File.Move(uploaded + ".later", uploaded);
            Assert.True(RunUntil(() => ViewModel.Grade == 100));

            using (WaveFileReader heard = new WaveFileReader(sample))
            using (WaveFileReader stored = new WaveFileReader(IsolatedStorageFile.GetUserStoreForApplication().OpenFile("user1.wav", FileMode.Open)))
            {
                Assert.Equal(heard.WaveFormat, stored.WaveFormat);
                byte[] heardSamples = new byte[heard.Length];
                byte[] storedSamples = new byte[stored.Length];
                heard.ReadExactly(heardSamples);
                stored.ReadExactly(storedSamples);
                Assert.Equal(heardSamples, storedSamples);
            }

            string falling = Path.Combine(site.Files, "falling.wav");
            // 260 to 150 Hz is sample1's rise run backwards, which should grade below 100.
            Wav.Tone(falling, 260, 150);
            Type("mic " + falling);
            Type("click microphone");
            Type("click microphone");
            Assert.True(RunUntil(() => ViewModel.Grade < 100));

            Type("mic " + sample);
            Type("click microphone");
            Type("click microphone");
            // Recording the sample again brings the grade back to 100, so the grade follows the
            // latest recording.
            Assert.True(RunUntil(() => ViewModel.Grade == 100));
        }

        [Fact]
        public void PlaySetsTheMediaSourceToTheExercisesFile()
        {
            Type("click playSample");
            Type("click playOwnVoice");
            // Played is read right after the clicks without pumping, so setting the source needs
            // no service call.
            Assert.Equal(site.Address + "/Files/sample1.mp3", ViewModel.SampleVoiceMediaElement.Played.AbsoluteUri);
            Assert.Equal(site.Address + "/Files/user1.mp3", ViewModel.UserVoiceMediaElement.Played.AbsoluteUri);
        }

        [Fact]
        public void GetFilesListsTheSitesFiles()
        {
            Type("click getFiles");
            // The list comes back through a service completion, hence the pump until sample2.wav,
            // written by the fixture, appears.
            Assert.True(RunUntil(() => ViewModel.SilverlightFiles.Any(f => f.Name == "sample2.wav")));
        }

        [Fact]
        public void UploadPutsThePickedFileWholeOnTheSiteAndRefreshesTheList()
        {
            // A name with a space; the file does not exist yet.
            string picked = Path.Combine(Directory.CreateTempSubdirectory().FullName, "lecture notes.txt");
            // Four MiB plus 1000 bytes from a fixed seed, so every run uploads the same content.
            byte[] content = new byte[4 * 1024 * 1024 + 1000];
            new Random(1).NextBytes(content);

            Type("pick " + picked);
            Type("click browse");
            // "lecture notes.txt" has 17 characters and shows as its first ten, "lecture no",
            // followed by " ...".
            Assert.Equal("lecture no ...", ViewModel.ADefUploadControlViewModel_VM.SelectedFileNameProperty);
            // Not written yet: the upload ends in Error, and the user can try again.
            Type("click upload");
            Assert.True(RunUntil(() => !ViewModel.ADefUploadControlViewModel_VM.Uploading));
            File.WriteAllBytes(picked, content);
            Type("click upload");
            Assert.True(RunUntil(() => ViewModel.SilverlightFiles.Any(f => f.Name == "lecture notes.txt")));

            // The whole file is compared byte for byte, so a lost or repeated part of the upload
            // fails here.
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(site.Files, "lecture notes.txt")));
            Assert.Equal("100 %", ViewModel.ADefUploadControlViewModel_VM.FileuploadPercentProperty);
            Assert.Null(ViewModel.ADefUploadControlViewModel_VM.SelectedFileProperty);
        }

        [Fact]
        public void ARefusedDropShowsTheMessageAndSelectsNothing()
        {
            // MessageBox.Show prints to the console, so capturing output is how the refusal is
            // seen.
            string printed = Output.Of(() => Type("drop dropArea song.mp3"));

            Assert.Contains("Only .gif", printed);
            Assert.Null(ViewModel.ADefUploadControlViewModel_VM.SelectedFileProperty);
        }

        [Fact]
        public void AnalysisFindsARisingPitchSilenceAndNothingForAMissingFile()
        {
            Wav.Tone(Path.Combine(site.Files, "rising.wav"), 120, 240);
            Wav.Tone(Path.Combine(site.Files, "silence.wav"), 0, 0);
            Dictionary<string, AudioAnalysis> results = new Dictionary<string, AudioAnalysis>();
            OnDispatcher(() =>
            {
                // Each name gets its own client, so the three requests run side by side; "missing"
                // has no file on the site.
                foreach (string name in new[] { "rising", "silence", "missing" })
                {
                    WebServiceSoapClient client = new WebServiceSoapClient();
                    client.Endpoint.Address = new EndpointAddress(site.Address + "/Webservice/WebService.asmx");
                    // The foreach variable is fresh on each pass, so each handler writes its own
                    // key; the handlers run on this thread through the context Run installs.
                    client.GetAudioAnalysisCompleted += (s, e) => results[name] = e.Result;
                    client.GetAudioAnalysisAsync(name, true);
                }
            });
            Assert.True(RunUntil(() => results.Count == 3));

            int[] voiced = results["rising"].PitchValues.Where(p => p > 0).ToArray();
            // The ranges allow the analysis some error around the tone's 120 Hz start and 240 Hz
            // end.
            Assert.InRange(voiced.First(), 110, 135);
            Assert.InRange(voiced.Last(), 225, 250);
            // Each voiced value may fall at most 3 Hz below the one before it, so small jitter
            // passes but a real drop fails.
            Assert.All(voiced.Skip(1).Zip(voiced), pair => Assert.True(pair.First >= pair.Second - 3));
            Assert.InRange(results["rising"].WaveValues.Count, 100, 1000);
            Assert.NotEmpty(results["silence"].PitchValues);
            // A 0 to 0 glide is pure silence, so every pitch value must be 0 while the list is
            // still not empty.
            Assert.All(results["silence"].PitchValues, p => Assert.Equal(0, p));
            Assert.Empty(results["missing"].PitchValues);
            Assert.Empty(results["missing"].WaveValues);
        }

        [Fact]
        public void AnUploadTheSiteRefusesEndsInError()
        {
            FileUpload upload = null;
            OnDispatcher(() =>
            {
                // The site has no handler at this address, so the request fails.
                upload = new FileUpload(Dispatcher.Main, new Uri(site.Address + "/WebService/Missing.ashx"), new FileInfo(Path.Combine(site.Files, "sample1.wav")));
                upload.Upload();
            });
            Assert.True(RunUntil(() => upload.Status == FileUploadStatus.Error));
        }
    }
}
