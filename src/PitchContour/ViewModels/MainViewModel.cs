/*
 * Runs a Silverlight pitch-practice screen. It asks a SOAP web service for the analysis of the
 * current exercise's sample voice, then records the user from the default microphone. Each take is
 * saved as a WAV in isolated storage and uploaded, and the service is then polled once a second
 * until the user's analysis arrives. Both analyses become path markup strings for a pitch contour
 * and a waveform, and the per-segment pitch slopes of the two voices are compared to set Grade.
 * Exercise changes go through the ExerciseManager singleton, which the title, file names and
 * enable flags all read. A stop must follow a start, and the sample's slopes should be loaded
 * before a user analysis is graded.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.ServiceModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AudioRecorder.Audio;
using Microsoft.VisualBasic;
using PitchContour.FileManager;
namespace PitchContour.ViewModels
{
    /// <summary>
    /// Holds both voices' analysis results, the recording state and the playback positions. Each
    /// public setter raises PropertyChanged under its own name so bindings refresh, while derived
    /// values such as SampleTitle, IsPreviousEnabled and IsNextEnabled are raised by hand from the
    /// methods that change their inputs.
    /// </summary>
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Pitch value drawn at y = 0 in GeneratePitchData, so a pitch of 400 lands on the top edge
        /// and lower pitches lie further down, e.g. 200 gives (400 - 200) * 0.3 = 60.
        /// </summary>
        const int LINEBASE = 400;
        /// <summary>
        /// Vertical scale applied after subtracting from LINEBASE, so pitches 0..400 span 120
        /// units.
        /// </summary>
        const double PITCHDATAYSCALE = 0.3;
        const int PITCH_STEP = 4;
        const int WAVE_STEP = 2;
        /// <summary>
        /// Horizontal extent shared by both path generators and the playback-progress width, so a
        /// contour and its progress bar cover the same 400 units.
        /// </summary>
        const double CANVAS_WIDTH = 400.0;
        /// <summary>
        /// Height that GenerateWavePath stretches the min..max range over, and also the factor that
        /// turns the matched-slope ratio in GenerateGrade into a score out of 100.
        /// </summary>
        const double CANVAS_HEIGHT = 100.0;
        /// <summary>
        /// Number of equal slices GetSlicedSlopes cuts the voiced span into.
        /// </summary>
        const int SLICE_COUNT = 20;

        #region Commands
        private ICommand _GetFilesCommand;
        public ICommand GetFilesCommand
        {
            get { return _GetFilesCommand; }
            set { _GetFilesCommand = value; }
        }

        public void GetFiles(object param)
        {
            GetSilverlightFiles();
        }

        private bool CanGetFiles(object param)
        {
            return true;
        }

        private ICommand _UploadFileCommand;
        public ICommand UploadFileCommand
        {
            get { return _UploadFileCommand; }
            set { _UploadFileCommand = value; }
        }

        /// <summary>
        /// This overload, taking the command parameter, hands the work to the upload control's own
        /// command; the two-argument UploadFile further down is the one the recorder uses.
        /// </summary>
        public void UploadFile(object param)
        {
            ADefUploadControlViewModel_VM.UploadFileCommand.Execute(null);

        }

        private bool CanUploadFile(object param)
        {
            // Enables uploading only once the upload control has a selected file.
            return ADefUploadControlViewModel_VM.SelectedFileProperty != null;
        }

        private ICommand _MicrophoneToggleCommand;
        public ICommand MicrophoneToggleCommand
        {
            get { return _MicrophoneToggleCommand; }
            set { _MicrophoneToggleCommand = value; }
        }

        public void MicrophoneToggle(object param)
        {
            DoMicrophoneToggle();
        }

        private bool CanMicrophoneToggle(object param)
        {
            return true;
        }

        private ICommand _StartRecordingCommand;
        public ICommand StartRecordingCommand
        {
            get { return _StartRecordingCommand; }
            set { _StartRecordingCommand = value; }
        }

        public void StartRecording(object param)
        {
            DoStartRecording();
        }

        private bool CanStartRecording(object param)
        {
            return true;
        }

        private ICommand _StopRecordingCommand;
        public ICommand StopRecordingCommand
        {
            get { return _StopRecordingCommand; }
            set { _StopRecordingCommand = value; }
        }

        public void StopRecording(object param)
        {
            DoStopRecording();
        }

        private bool CanStopRecording(object param)
        {
            return true;
        }

        private ICommand _PlaySampleVoiceCommand;
        public ICommand PlaySampleVoiceCommand
        {
            get { return _PlaySampleVoiceCommand; }
            set { _PlaySampleVoiceCommand = value; }
        }

        public void PlaySampleVoice(object param)
        {
            DoPlaySampleVoice();
        }

        private bool CanPlaySampleVoice(object param)
        {
            return true;
        }

        private ICommand _PlayUserVoiceCommand;
        public ICommand PlayUserVoiceCommand
        {
            get { return _PlayUserVoiceCommand; }
            set { _PlayUserVoiceCommand = value; }
        }

        public void PlayUserVoice(object param)
        {
            DoPlayUserVoice();
        }

        private bool CanPlayUserVoice(object param)
        {
            return true;
        }

        private ICommand _MovePreviousExerciseCommand;
        public ICommand MovePreviousExerciseCommand
        {
            get { return _MovePreviousExerciseCommand; }
            set { _MovePreviousExerciseCommand = value; }
        }

        public void MovePreviousExercise(object param)
        {
            DoMovePreviousExercise();
        }

        private bool CanMovePreviousExercise(object param)
        {
            return true;
        }

        private ICommand _MoveNextExerciseCommand;
        public ICommand MoveNextExerciseCommand
        {
            get { return _MoveNextExerciseCommand; }
            set { _MoveNextExerciseCommand = value; }
        }

        public void MoveNextExercise(object param)
        {
            DoMoveNextExercise();
        }

        private bool CanMoveNextExercise(object param)
        {
            return true;
        }
        #endregion

        #region Fields
        /// <summary>
        /// Recreated for each recording; its BackingStream holds the raw PCM that DoStopRecording
        /// turns into a WAV, so it is null until the first DoStartRecording.
        /// </summary>
        private AudioRecorder.Audio.MemoryAudioSink _sink;
        private CaptureSource _captureSource;

        private bool isRecording = false;
        private bool isUploading = false;
        private FileManager.ArrayOfInt sampleVoicePitchValues;
        private FileManager.ArrayOfInt userVoicePitchValues;
        private FileManager.ArrayOfInt sampleVoiceSlicedPitchValues;
        private FileManager.ArrayOfInt userVoiceSlicedPitchValues;
        /// <summary>
        /// Starts empty so GenerateGrade can copy it before the sample analysis arrives; replaced
        /// by GetSegmentSlopes once it does.
        /// </summary>
        private List<double> sampleSlicedSlopes = new List<double>();
        /// <summary>
        /// Null until the first user analysis completes; GenerateGrade removes NaN entries from it
        /// in place.
        /// </summary>
        private List<double> userSlicedSlopes;
        
        private string sampleVoicePitchData = "";
        private string userVoicePitchData = "";
        private string sampleVoiceSlicedPitchData = "";
        private string userVoiceSlicedPitchData = "";
        private string powerData = "";
        /// <summary>
        /// Polls for the user analysis once a second after a recording stops; the analysis
        /// callbacks stop it and GeneratePitchData's retry restarts it.
        /// </summary>
        private DispatcherTimer timer = new DispatcherTimer();
        private byte[] audioData = null;

        private string sampleVoiceWavePath = "";
        private string userVoiceWavePath = "";
        private int grade = 0;

        private AudioFormat audioFormat;

        private double sampleVoiceMediaBorderWidth = 0;
        private double userVoiceMediaBorderWidth = 0;
        private TimeSpan sampleVoiceMediaPosition = TimeSpan.Zero;
        private TimeSpan userVoiceMediaPosition = TimeSpan.Zero;
        private Duration sampleVoiceDuration;
        private Duration userVoiceDuration;
        
        private bool isMicrophoneOn = false;
        private bool isPreviousEnabled = false;
        private bool isNextEnabled = false;
        AudioEncoder encoder;
        AudioDecoder decoder;

        MediaElement sampleVoiceMediaElement;
        MediaElement userVoiceMediaElement;

        private ADefUploadControlViewModel _ADefUploadControlViewModel_VM;

        #endregion

        #region Constructor
        /// <summary>
        /// Wiring order: commands first, then the upload sub-view-model with a back reference and
        /// change listener, then the default microphone, then the polling timer, and last the
        /// sample analysis request so the screen has a contour before any recording.
        /// </summary>
        public MainViewModel()
        {

            GetFilesCommand = new DelegateCommand(GetFiles, CanGetFiles);
            UploadFileCommand = new DelegateCommand(UploadFile, CanUploadFile);
            MicrophoneToggleCommand = new DelegateCommand(MicrophoneToggle, CanMicrophoneToggle);
            StartRecordingCommand = new DelegateCommand(StartRecording, CanStartRecording);
            StopRecordingCommand = new DelegateCommand(StopRecording, CanStopRecording);
            PlaySampleVoiceCommand = new DelegateCommand(PlaySampleVoice, CanPlaySampleVoice);
            PlayUserVoiceCommand = new DelegateCommand(PlayUserVoice, CanPlayUserVoice);
            MovePreviousExerciseCommand = new DelegateCommand(MovePreviousExercise, CanMovePreviousExercise);
            MoveNextExerciseCommand = new DelegateCommand(MoveNextExercise, CanMoveNextExercise);

            ADefUploadControlViewModel_VM = new ADefUploadControlViewModel();
            ADefUploadControlViewModel_VM.MainViewModel_VM = this;
            ADefUploadControlViewModel_VM.PropertyChanged += new PropertyChangedEventHandler(ADefUploadControlViewModel_VM_PropertyChanged);

            AudioCaptureDevice device = CaptureDeviceConfiguration.GetDefaultAudioCaptureDevice();
            _captureSource = new CaptureSource { AudioCaptureDevice = device };

            timer.Interval = TimeSpan.FromMilliseconds(1000);
            timer.Tick += new EventHandler(timer_Tick);
            // Passes true for createAnalysisFilesIfMissing; the retry after an empty result passes
            // false.
            DoGetSampleVoicePitchData(true);
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Each tick starts a new analysis request for the user recording. The timer keeps ticking
        /// until a callback stops it, so an error result leaves polling running.
        /// </summary>
        void timer_Tick(object sender, EventArgs e)
        {
            DoGetUserVoicePitchData();
        }
        #endregion

        #region Properties
        public ADefUploadControlViewModel ADefUploadControlViewModel_VM
        {
            get { return _ADefUploadControlViewModel_VM; }
            set
            {
                if (_ADefUploadControlViewModel_VM != value)
                {
                    _ADefUploadControlViewModel_VM = value;
                    NotifyPropertyChanged("ADefUploadControlViewModel_VM");
                }
            }
        }

        public bool IsMicrophoneOn
        {
            get { return isMicrophoneOn; }
            set
            {
                isMicrophoneOn = value;
                NotifyPropertyChanged("IsMicrophoneOn");
            }
        }

        public FileManager.ArrayOfInt UserVoicePitchValues
        {
            get { return userVoicePitchValues; }
            set
            {
                userVoicePitchValues = value;
                NotifyPropertyChanged("UserVoicePitchValues");
            }

        }

        public string SampleTitle
        {
            get
            {
                // For example, exercise 3 with text Hello reads 3. "Hello". It is computed on each
                // read, so DoGetSampleVoicePitchData raises the change after an exercise switch.
                return string.Format("{0}. \"{1}\"", ExerciseManager.Instance.CurrentExercise.Id, ExerciseManager.Instance.CurrentExercise.Text);
            }
        }

        public FileManager.ArrayOfInt SampleVoicePitchValues
        {
            get { return sampleVoicePitchValues; }
            set
            {
                sampleVoicePitchValues = value;
                NotifyPropertyChanged("SampleVoicePitchValues");
            }

        }

        public string SampleVoicePitchData
        {
            get { return sampleVoicePitchData; }
            set
            {
                sampleVoicePitchData = value;
                NotifyPropertyChanged("SampleVoicePitchData");
            }
        }

        public string UserVoicePitchData
        {
            get { return userVoicePitchData; }
            set
            {
                userVoicePitchData = value;
                NotifyPropertyChanged("UserVoicePitchData");
            }
        }

        public string SampleVoiceSlicedPitchData
        {
            get { return sampleVoiceSlicedPitchData; }
            set
            {
                sampleVoiceSlicedPitchData = value;
                NotifyPropertyChanged("SampleVoiceSlicedPitchData");
            }
        }

        public string UserVoiceSlicedPitchData
        {
            get { return userVoiceSlicedPitchData; }
            set
            {
                userVoiceSlicedPitchData = value;
                NotifyPropertyChanged("UserVoiceSlicedPitchData");
            }
        }

        public string SampleVoiceWavePath
        {
            get { return sampleVoiceWavePath; }
            set
            {
                sampleVoiceWavePath = value;
                NotifyPropertyChanged("SampleVoiceWavePath");
            }
        }

        public string UserVoiceWavePath
        {
            get { return userVoiceWavePath; }
            set
            {
                userVoiceWavePath = value;
                NotifyPropertyChanged("UserVoiceWavePath");
            }
        }

        public int Grade
        {
            get { return grade; }
            set
            {
                grade = value;
                NotifyPropertyChanged("Grade");
            }
        }

        public string PowerData
        {
            get { return powerData; }
            set
            {
                powerData = value;
                NotifyPropertyChanged("PowerData");
            }
        }

        public TimeSpan SampleVoiceMediaPosition
        {
            get { return sampleVoiceMediaPosition; }
            set
            {
                sampleVoiceMediaPosition = value;
                NotifyPropertyChanged("SampleVoiceMediaPosition");

                // Maps position to progress width only when the duration is known and non-zero,
                // which also rules out dividing by zero; e.g. 1.5 s into a 6 s clip gives 1500 /
                // 6000 * 400 = 100.
                if (sampleVoiceDuration.HasTimeSpan)
                {
                    if (sampleVoiceDuration.TimeSpan.TotalMilliseconds > 0)
                    {
                        double media = (value.TotalMilliseconds / sampleVoiceDuration.TimeSpan.TotalMilliseconds) * CANVAS_WIDTH;
                        SampleVoiceMediaBorderWidth = media;
                    }
                }
            }
        }

        public TimeSpan UserVoiceMediaPosition
        {
            get { return userVoiceMediaPosition; }
            set
            {
                userVoiceMediaPosition = value;
                NotifyPropertyChanged("UserVoiceMediaPosition");

                // Same mapping as for the sample; setting TimeSpan.Zero on an exercise change
                // collapses the user progress bar to 0 when a duration is known.
                if (userVoiceDuration.HasTimeSpan)
                {
                    if (userVoiceDuration.TimeSpan.TotalMilliseconds > 0)
                    {
                        double media = (value.TotalMilliseconds / userVoiceDuration.TimeSpan.TotalMilliseconds) * CANVAS_WIDTH;
                        UserVoiceMediaBorderWidth = media;
                    }
                }
            }
        }

        public double UserVoiceMediaBorderWidth
        {
            get { return userVoiceMediaBorderWidth; }
            set
            {
                userVoiceMediaBorderWidth = value;
                NotifyPropertyChanged("UserVoiceMediaBorderWidth");
            }
        }

        public double SampleVoiceMediaBorderWidth
        {
            get { return sampleVoiceMediaBorderWidth; }
            set
            {
                sampleVoiceMediaBorderWidth = value;
                NotifyPropertyChanged("SampleVoiceMediaBorderWidth");
            }
        }

        public Duration SampleVoiceDuration
        {
            get { return sampleVoiceDuration; }
            set
            {
                sampleVoiceDuration = value;
                NotifyPropertyChanged("SampleVoiceDuration");
            }
        }

        public Duration UserVoiceDuration
        {
            get { return userVoiceDuration; }
            set
            {
                userVoiceDuration = value;
                NotifyPropertyChanged("UserVoiceDuration");
            }
        }

        /// <summary>
        /// Supplied by the view; playback and the exercise moves dereference it, so it must be set
        /// before those commands run.
        /// </summary>
        public MediaElement SampleVoiceMediaElement
        {
            get { return sampleVoiceMediaElement; }
            set
            {
                sampleVoiceMediaElement = value;
                NotifyPropertyChanged("SampleVoiceMediaElement");
            }
        }

        public MediaElement UserVoiceMediaElement
        {
            get { return userVoiceMediaElement; }
            set
            {
                userVoiceMediaElement = value;
                NotifyPropertyChanged("UserVoiceMediaElement");
            }
        }

        public bool IsPreviousEnabled
        {
            // Read straight from ExerciseManager, so the move methods raise the change by hand
            // after each attempt.
            get { return ExerciseManager.Instance.CanMovePrevious; }
        }

        public bool IsNextEnabled
        {
            get { return ExerciseManager.Instance.CanMoveNext; }
        }
        #endregion

        private void GetSilverlightFiles()
        {
            // Cleared at once; the list refills only when the asynchronous callback reports no
            // error, otherwise it stays empty.
            SilverlightFiles.Clear();

            SilverlightFolderAndFiles.GetLocalFiles(
                 (sender, e) =>
                 {
                     if (e.Error == null)
                     {
                         foreach (var item in e.Result)
                         {
                             SilverlightFiles.Add(item);
                         }
                     }
                 });
        }

        private void DoMicrophoneToggle()
        {
            // Chooses by isMicrophoneOn, which start and stop flip rather than set, so it matches
            // the real state only while starts and stops alternate.
            if (isMicrophoneOn)
                DoStopRecording();
            else
                DoStartRecording();
        }

        private void DoStartRecording()
        {
            // Stops polling for the previous take's analysis so it cannot overwrite the user
            // contour during a new recording.
            timer.Stop();

            // Declining access returns without changing any state, leaving the microphone flag
            // untouched.
            if (!EnsureAudioAccess())
                return;

            // Refuses to start while capture is running, so a second start does not replace the
            // sink mid-recording.
            if (_captureSource.State != CaptureState.Stopped)
                return;

            // Detaches the previous sink and encoder from the shared capture source before new
            // ones attach to it.
            if (_sink != null)
                _sink.CaptureSource = null;
            if (encoder != null)
                encoder.CaptureSource = null;

            _sink = new MemoryAudioSink();
            _sink.CaptureSource = _captureSource;
            _captureSource.Start();

            encoder = new AudioEncoder();
            // When the encoder reports it is full, the recording ends exactly as a manual stop
            // would, including saving and uploading.
            encoder.EncoderIsFull += (s, args) =>
            {
                DoStopRecording();
            };

            encoder.CaptureSource = _captureSource;

            isRecording = true;
            NotifyPropertyChanged("StartRecordingCommand");
            NotifyPropertyChanged("StopRecordingCommand");
            // Flipped and raised by hand instead of through the IsMicrophoneOn setter.
            isMicrophoneOn = !isMicrophoneOn;
            NotifyPropertyChanged("IsMicrophoneOn");
        }

        private void DoStopRecording()
        {
            // Requires an earlier DoStartRecording: _sink is dereferenced below, so a stop before
            // any start throws.
            _captureSource.Stop();

            isRecording = false;
            
            IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication();
            // Named after the exercise's user audio name plus .wav, so each exercise keeps one
            // local recording that a new take replaces.
            string fileName = string.Format("{0}.wav", ExerciseManager.Instance.CurrentExercise.UserAudioName);
            // The stream below opens with FileMode.CreateNew, which throws if the file exists, so
            // the old take is deleted first.
            if (isoFile.FileExists(fileName))
                isoFile.DeleteFile(fileName);

            MemoryStream wavStream = new MemoryStream();
            wavStream.Position = 0;
            // Converts the sink's PCM into WAV in memory using the captured format, so the same
            // bytes can be both stored locally and uploaded.
            WavManagerStereo.SavePcmToWav(_sink.BackingStream, wavStream, _sink.CurrentFormat);

            using (IsolatedStorageFileStream fileStream = new IsolatedStorageFileStream(fileName, FileMode.CreateNew, isoFile))
            {
                // WriteTo copies the whole buffer regardless of Position, so where SavePcmToWav
                // left the position does not matter here.
                wavStream.WriteTo(fileStream);
            }
            isoFile.Dispose();


            // The service receives the bytes under the exercise's user audio name, without the
            // .wav extension.
            UploadFile(fileName, wavStream);

            NotifyPropertyChanged("StartRecordingCommand");
            NotifyPropertyChanged("StopRecordingCommand");
            isMicrophoneOn = !isMicrophoneOn;
            NotifyPropertyChanged("IsMicrophoneOn");
            // Starts polling; each tick asks for the user's analysis until one arrives with pitch
            // values.
            timer.Start();
        }

        private void DoPlaySampleVoice()
        {
            // The relative path resolves against the XAP location, so it points to a Files folder
            // beside ClientBin; the sample plays as an MP3 named after SampleAudioName.
            sampleVoiceMediaElement.Source = new Uri(Application.Current.Host.Source, string.Format("../Files/{0}.mp3", ExerciseManager.Instance.CurrentExercise.SampleAudioName));
            sampleVoiceMediaElement.Play();
        }

        private void DoPlayUserVoice()
        {
            // Plays the MP3 the server holds under the user audio name, not the WAV kept in
            // isolated storage.
            userVoiceMediaElement.Source = new Uri(Application.Current.Host.Source, string.Format("../Files/{0}.mp3", ExerciseManager.Instance.CurrentExercise.UserAudioName));
            userVoiceMediaElement.Play();
        }

        private void DoMovePreviousExercise()
        {
            // When the move fails nothing is reset, but the enabled flags are still raised below.
            if (ExerciseManager.Instance.MovePrevious())
            {
                // Reloads the new exercise's sample first, then clears the user contour, waveform
                // and pitch values so old user data is not shown against the new sample.
                DoGetSampleVoicePitchData(true);

                UserVoiceMediaPosition = TimeSpan.Zero;

                UserVoicePitchData = "";
                UserVoicePitchValues = new FileManager.ArrayOfInt();
                UserVoiceSlicedPitchData = "";
                UserVoiceWavePath = "";

                sampleVoiceMediaElement.Source = new Uri(Application.Current.Host.Source, string.Format("../Files/{0}.mp3", ExerciseManager.Instance.CurrentExercise.SampleAudioName));
                // Clearing the source keeps the previous exercise's user audio from being
                // replayed.
                userVoiceMediaElement.Source = null;
            }

            NotifyPropertyChanged("IsNextEnabled");
            NotifyPropertyChanged("IsPreviousEnabled");
        }

        private void DoMoveNextExercise()
        {
            // Same reset as DoMovePreviousExercise, applied after a successful move forward.
            if (ExerciseManager.Instance.MoveNext())
            {
                DoGetSampleVoicePitchData(true);

                UserVoiceMediaPosition = TimeSpan.Zero;

                UserVoicePitchData = "";
                UserVoicePitchValues = new FileManager.ArrayOfInt();
                UserVoiceSlicedPitchData = "";
                UserVoiceWavePath = "";

                sampleVoiceMediaElement.Source = new Uri(Application.Current.Host.Source, string.Format("../Files/{0}.mp3", ExerciseManager.Instance.CurrentExercise.SampleAudioName));
                userVoiceMediaElement.Source = null;
            }

            NotifyPropertyChanged("IsNextEnabled");
            NotifyPropertyChanged("IsPreviousEnabled");
        }

        /// <summary>
        /// Picks a step by sample-rate thresholds, highest first: 96000 Hz or more gives 512, 44100
        /// Hz gives 256, 22050 Hz gives 128 and 16000 Hz gives 64.
        /// </summary>
        private int GetSampleStep(AudioFormat format)
        {
            if (format.SamplesPerSecond >= 96000)
                return 512;
            else if (format.SamplesPerSecond >= 32000)
                return 256;
            else if (format.SamplesPerSecond >= 20000)
                return 128;
            else
                return 64;
        }

        /// <summary>
        /// Each call creates its own SOAP client aimed at the address derived from the XAP location
        /// and is answered asynchronously; an error result is dropped with no retry.
        /// </summary>
        private void DoGetSampleVoicePitchData(bool createAnalysisFilesIfMissing)
        {
            FileManager.WebServiceSoapClient ws = new FileManager.WebServiceSoapClient();
            ws.Endpoint.Address = new EndpointAddress(GetBaseAddress());
            ws.GetAudioAnalysisCompleted += (s, e) =>
            {
                if (e.Error != null)
                    return;
                FileManager.ArrayOfInt pitchValues = e.Result.PitchValues;
                SampleVoicePitchValues = pitchValues;
                // An empty pitch array yields an empty contour and schedules this method again
                // after a second with false, so the sample is re-requested until it has pitch
                // values.
                SampleVoicePitchData = GeneratePitchData(pitchValues, 0, 1.0, () => DoGetSampleVoicePitchData(false));

                FileManager.ArrayOfInt waveValues = e.Result.WaveValues;
                SampleVoiceWavePath = GenerateWavePath(waveValues);
                // Also halts user polling, so reloading the sample after an exercise move ends any
                // running poll cycle.
                timer.Stop();

                // Sample slopes must be in place before GenerateGrade runs for a user take, since
                // grading compares against them.
                sampleSlicedSlopes = GetSegmentSlopes(pitchValues);
            };
            ws.GetAudioAnalysisAsync(ExerciseManager.Instance.CurrentExercise.SampleAudioName, createAnalysisFilesIfMissing);
            // Raised right away, not in the callback, because the title depends only on the
            // current exercise.
            NotifyPropertyChanged("SampleTitle");

        }

        /// <summary>
        /// Called from each timer tick after a recording; the callback stores the user analysis,
        /// draws it and grades it against the sample.
        /// </summary>
        private void DoGetUserVoicePitchData()
        {
            FileManager.WebServiceSoapClient ws = new FileManager.WebServiceSoapClient();
            ws.Endpoint.Address = new EndpointAddress(GetBaseAddress());

            ws.GetAudioAnalysisCompleted += (s, e) =>
            {
                if (e.Error != null)
                    return;
                FileManager.ArrayOfInt pitchValues = e.Result.PitchValues;
                UserVoicePitchValues = pitchValues;

                #region Positioning

                FileManager.ArrayOfInt pitchValues1 = new FileManager.ArrayOfInt();

                int firstX1 = GetFirstX(sampleVoicePitchValues);
                int lastX1 = GetLastX(sampleVoicePitchValues);

                int firstX2 = GetFirstX(pitchValues);
                int lastX2 = GetLastX(pitchValues);

                int additionalStep = firstX1 - firstX2;

                double slope1 = (double)(lastX1 - firstX1) / (lastX2 - firstX2);
                double slope2 = (double)pitchValues.Count() / sampleVoicePitchValues.Count();
                double slope = (slope1 * slope2 == 0) ? 1 : (slope1 * slope2);

                int uselessPointCount = (int)((sampleVoicePitchValues.Count() - pitchValues.Count()) / slope1);

                // With an empty result the retry restarts the polling timer after one second. The
                // Stop just below would otherwise end polling, so polling goes on only through
                // this retry and ends once pitch values arrive.
                UserVoicePitchData = GeneratePitchData(pitchValues, 0, 1.0, timer.Start);

                FileManager.ArrayOfInt waveValues = e.Result.WaveValues;
                UserVoiceWavePath = GenerateWavePath(waveValues);
                timer.Stop();

                // Computed the same way as the sample's slopes, so both lists hold one slope per
                // voiced segment in order.
                userSlicedSlopes = GetSegmentSlopes(pitchValues);

                #endregion
                GenerateGrade();
            };
            ws.GetAudioAnalysisAsync(ExerciseManager.Instance.CurrentExercise.UserAudioName, false);

        }

        /// <summary>
        /// Compares the sign of each voiced segment's slope with the sample's, scales the matched
        /// fraction to 100, and reduces it by the relative difference in voiced segment counts.
        /// </summary>
        private void GenerateGrade()
        {
            // A copy: RemoveInconsistentSegments removes from it, and the sample's slopes are needed
            // whole for the next recording.
            List<double> sampleSlicedSlopes = this.sampleSlicedSlopes.ToList();
            double correctSlopeCount = 0.0;

            // Positive entries are voiced segments; their order matches the slope lists, which
            // hold one slope per voiced segment.
            List<int> sampleSegmentList = GetPitchSegmentLengthList(sampleVoicePitchValues).Where(v => v > 0).ToList();
            List<int> userSegmentList = GetPitchSegmentLengthList(userVoicePitchValues).Where(v => v > 0).ToList();
            
            int x = 0;
            int x2 = 0;
            // Drops user segments whose slope is NaN, such as single-sample segments, keeping the
            // slope and segment lists aligned.
            RemoveNaNSegments(userSlicedSlopes, userSegmentList);

            // Only the longer side is trimmed, and only where slopes disagree in sign, so the
            // counts can still differ afterwards.
            if (sampleSegmentList.Count() > userSegmentList.Count())
                RemoveInconsistentSegments(sampleSlicedSlopes, userSlicedSlopes, sampleSegmentList, userSegmentList);
            else if (userSegmentList.Count() > sampleSegmentList.Count())
                RemoveInconsistentSegments(userSlicedSlopes, sampleSlicedSlopes, userSegmentList, sampleSegmentList);

            foreach (int step in sampleSegmentList)
            {
                if (step > 0)
                {
                    double sampleSlope;
                    double userSlope;

                    // Pairs segments by position; once the user list runs out, the remaining
                    // sample segments are not counted.
                    if (userSlicedSlopes.Count() > x)
                    {
                        sampleSlope = sampleSlicedSlopes[x];
                        userSlope = userSlicedSlopes[x];

                        if (!double.IsNaN(sampleSlope) && !double.IsNaN(userSlope))
                        {
                            // A pair counts as correct when the slopes share a sign or either is
                            // zero.
                            if (CheckSlopes(sampleSlope, userSlope))
                                correctSlopeCount += 1;
                        }

                        x++;
                        x2++;
                    }
                }
            }

            int sampleSegmentCountAll = GetPitchSegmentLengthList(sampleVoicePitchValues).Count();
            
            // Example: the sample has 4 voiced and 4 unvoiced segments (8 in all), and the user
            // has 3 voiced segments with none dropped. Then 3 pairs are compared and, say, 2
            // match, so the difference is 1/8 and the grade is (2/3) * 100 * 0.875 = 58.
            double segmentCountDifference = (double)Math.Abs(userSegmentList.Count() - sampleSegmentList.Count()) / sampleSegmentCountAll;
            // Zero compared pairs gives 0 rather than dividing by zero.
            Grade = x2 == 0 ? 0 : (int)((correctSlopeCount / x2) * CANVAS_HEIGHT * (1 - segmentCountDifference));
        }

        /// <summary>
        /// Removes the shortest segment and its slope removeCount times, taking the last one when
        /// lengths tie. The loop ends only at zero, so the method returns 0, and segmentList must
        /// hold at least removeCount entries or Min throws on the emptied list.
        /// </summary>
        private static int RemoveLeastImportantSegments(List<double> slopeList, List<int> segmentList, int removeCount)
        {
            while (removeCount > 0)
            {
                int minValue = segmentList.Min();
                for (int i = segmentList.Count() - 1; i >= 0; i--)
                {
                    if (segmentList[i] == minValue)
                    {
                        segmentList.RemoveAt(i);
                        slopeList.RemoveAt(i);
                        removeCount--;
                        break;
                    }
                }
            }

            return removeCount;
        }

        /// <summary>
        /// Trims list 1 toward list 2's length by removing, from the front, up to removeCount
        /// indices where the two slopes have opposite signs; NaN or zero products are never
        /// removed. Example: slopes1 [1, -2, 3, 0.5] and slopes2 [1, 2, -1] give removeCount 1, so
        /// index 1 (product -4) is taken and index 2 (product -3) is not, leaving [1, 3, 0.5]. A
        /// removeCount of zero or below removes nothing. Returns the requested count, not the
        /// number removed.
        /// </summary>
        private static int RemoveInconsistentSegments(List<double> slopeList1, List<double> slopeList2, List<int> segmentList1, List<int> segmentList2)
        {
            int removeCount = slopeList1.Count() - slopeList2.Count();
            List<int> removeList = new List<int>();

            for (int i = 0; i < segmentList2.Count(); i++)
            {
                if (i < slopeList2.Count())
                {
                    if ((slopeList1[i] * slopeList2[i]) < 0)
                    {
                        if (removeList.Count() < removeCount)
                        {
                            removeList.Add(i);
                        }
                    }
                }
            }

            // Removing from the highest index down keeps the remaining indices valid.
            removeList.Reverse();
            removeList.ForEach(i => { slopeList1.RemoveAt(i); segmentList1.RemoveAt(i); });
            return removeCount;
        }

        /// <summary>
        /// Walks backwards so a removal does not shift entries not yet visited; both lists must be
        /// index-aligned.
        /// </summary>
        private static void RemoveNaNSegments(List<double> slopeList, List<int> segmentList)
        {
            for (int i = slopeList.Count() - 1; i >= 0; i--)
            {
                if (double.IsNaN(slopeList[i]))
                {
                    segmentList.RemoveAt(i);
                    slopeList.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Both NaN counts as a match and one NaN as a mismatch. Otherwise the slopes match when
        /// their product is not negative, e.g. 0.5 and 2 or 0 and -3 match, but 0.5 and -2 do not.
        /// </summary>
        private bool CheckSlopes(double slope1, double slope2)
        {
            bool result = false;

            if (double.IsNaN(slope1))
            {
                result = double.IsNaN(slope2);
            }
            else if (!double.IsNaN(slope1))
            {
                if (!double.IsNaN(slope2))
                {
                    result = (slope1 * slope2) >= 0;
                }
            }

            return result;
        }

        /// <summary>
        /// Splits the span from the first to the last positive pitch into SLICE_COUNT equal slices
        /// and fits a least-squares line to the non-zero pitches in each. The slice length is
        /// truncated: first 10 and last 115 give 105 / 20 = 5, covering indices 10..109 and
        /// ignoring the tail. A span under 20 gives empty slices, so every slope is NaN.
        /// </summary>
        private List<double> GetSlicedSlopes(FileManager.ArrayOfInt pitchValues)
        {
            List<double> slopeList = new List<double>();

            int firstIndex = GetFirstX(pitchValues);
            int lastIndex = GetLastX(pitchValues);
            int length = lastIndex - firstIndex;
            int step = length / SLICE_COUNT;

            for (int i = 0; i < SLICE_COUNT; i++)
            {
                List<Point> pointList = new List<Point>(); 

                for (int j = 0; j < step; j++)
                {
                    int k = firstIndex + (i * step) + j;
                    int pitch = pitchValues[k];

                    if (pitch != 0)
                    {
                        pointList.Add(new Point(k, pitch));
                    }
                }

                int n = 0;
                double m;
                double sumX = 0;
                double sumY = 0;
                double sumX2 = 0;
                double sumXY = 0;
                double slope = 0;
                for (n = 0; n < pointList.Count(); n++)
                {
                    sumX += pointList[n].X;
                    sumY += pointList[n].Y;
                    sumX2 += pointList[n].X * pointList[n].X;
                    sumXY += pointList[n].X * pointList[n].Y;
                }

                // Least-squares slope (n Sxy - Sx Sy) / (n Sxx - Sx^2); with fewer than two points
                // the denominator is 0 and the slope is NaN.
                m = pointList.Count() * sumX2 - sumX * sumX;
                slope = (pointList.Count() * sumXY - sumY * sumX) / m;


                slopeList.Add(slope);
            }

            return slopeList;
        }

        /// <summary>
        /// Fits one least-squares line per voiced segment, walking the signed lengths from
        /// GetPitchSegmentLengthList with i as the running start index. Example: pitches [0, 0,
        /// 120, 125, 130, 0, 140] give segments [-2, 3, -1, 1]. Indices 2..4 yield slope 5 and
        /// index 6 alone yields NaN, so the result is [5, NaN].
        /// </summary>
        private List<double> GetSegmentSlopes(FileManager.ArrayOfInt pitchValues)
        {
            List<double> slopeList = new List<double>();

            List<int> segmentList = GetPitchSegmentLengthList(pitchValues);



            for (int i = 0, j = 0; j < segmentList.Count(); j++)
            {
                int step = segmentList[j];

                if (step > 0)
                {
                    List<Point> pointList = new List<Point>();
                    for (int k = 0; k < step; k++)
                    {
                        int l = i + k;
                        int pitch = pitchValues[l];

                        if (pitch != 0)
                        {
                            pointList.Add(new Point(l, pitch));
                        }
                    }

                    int n = 0;
                    double m;
                    double sumX = 0;
                    double sumY = 0;
                    double sumX2 = 0;
                    double sumXY = 0;
                    double slope = 0;
                    for (n = 0; n < pointList.Count(); n++)
                    {
                        sumX += pointList[n].X;
                        sumY += pointList[n].Y;
                        sumX2 += pointList[n].X * pointList[n].X;
                        sumXY += pointList[n].X * pointList[n].Y;
                    }

                    m = pointList.Count() * sumX2 - sumX * sumX;
                    slope = (pointList.Count() * sumXY - sumY * sumX) / m;

                    slopeList.Add(slope);
                }

                // Unvoiced lengths are negative, so Math.Abs is needed to advance past them too.
                i += Math.Abs(step);
            }

            return slopeList;
        }

        /// <summary>
        /// Each positive value adds 1 to the last entry and each other value subtracts 1. A new
        /// entry starts for the first value, when a positive value follows a zero, and when a
        /// non-positive value follows a non-zero value. For zero-or-positive input, [0, 0, 120,
        /// 125, 130, 0, 140] gives [-2, 3, -1, 1], and an empty input gives an empty list.
        /// </summary>
        private List<int> GetPitchSegmentLengthList(FileManager.ArrayOfInt pitchValues)
        {
            List<int> segmentList = new List<int>();
            int pitch_lag = 0;
            foreach (int pitch in pitchValues)
            {
                if (pitch > 0)
                {
                    if (pitch_lag == 0 || segmentList.Count() == 0)
                        segmentList.Add(0);

                    segmentList[segmentList.Count() - 1]++;
                }
                else
                {
                    if (pitch_lag != 0 || segmentList.Count() == 0)
                        segmentList.Add(0);

                    segmentList[segmentList.Count() - 1]--;
                }

                pitch_lag = pitch;
            }

            return segmentList;
        }

        /// <summary>
        /// Index of the first positive value, or 0 when there is none, so an all-zero input looks
        /// as if it starts at 0.
        /// </summary>
        private int GetFirstX(FileManager.ArrayOfInt values)
        {
            int firstX = 0;
            for (int x = 0; x < values.Count(); x++)
            {
                if (values[x] > 0)
                {
                    firstX = x;
                    break;
                }
            }

            return firstX;
        }

        /// <summary>
        /// Index of the last positive value, or Count - 1 when there is none, which is -1 for an
        /// empty array.
        /// </summary>
        private int GetLastX(FileManager.ArrayOfInt values)
        {
            int lastX = values.Count() - 1;
            for (int x = values.Count() - 1; x >= 0; x--)
            {
                if (values[x] > 0)
                {
                    lastX = x;
                    break;
                }
            }

            return lastX;
        }

        /// <summary>
        /// Builds path markup for the waveform: the start is fixed at (0, 50), then a line runs to
        /// each later point, with x spread over 400 units and y mapped from min..max onto 0..100.
        /// Example: min -100 and max 100 give yFactor 0.5, so 100 lands at 100 and 0 at 50. Needs
        /// at least one value, as Min, Max and points[0] fail on an empty array.
        /// </summary>
        private string GenerateWavePath(FileManager.ArrayOfInt points)
        {
            double min = points.Min();
            double max = points.Max();

            double xFactor = CANVAS_WIDTH / points.Count();
            double yFactor = CANVAS_HEIGHT / (max - min);


            StringBuilder sb = new StringBuilder();
            int point = points[0];
            sb.AppendFormat("M{0},{1} ", 0, 50);

            for (int i = 1; i < points.Count(); i++)
            {
                point = points[i];

                // Two decimals, with any comma decimal separator from the current culture swapped
                // for a dot, because commas separate coordinates in path markup.
                string xString = String.Format("{0:0.00}", i * xFactor).Replace(",", ".");
                string yString = String.Format("{0:0.00}", (point - min) * yFactor).Replace(",", ".");

                sb.AppendFormat("L{0},{1} ", xString, yString);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Each run of positive pitches starts a new figure with M and continues with plain
        /// coordinate pairs, which path markup draws as lines, so zero pitches leave gaps. x is
        /// offset + i * 400 / count * xAdjustFactor and y is (400 - pitch) * 0.3, both truncated to
        /// int so no culture decimal separator appears. Example: 200 values, index 10 and pitch 300
        /// give "M20,30 20,30 ".
        /// </summary>
        private string GeneratePitchData(FileManager.ArrayOfInt pitchValues, int offset, double xAdjustFactor, Action retry)
        {
            StringBuilder sb = new StringBuilder();
            if (pitchValues.Count() > 0)
            {
                double xFactor = CANVAS_WIDTH / pitchValues.Count() * xAdjustFactor;
                double yFactor = PITCHDATAYSCALE;

                int lastPoint = 0;
                int i = 0;
                foreach (int point in pitchValues)
                {
                    int x = point;
                    int y = LINEBASE - x;

                    if (x > 0)
                    {
                        if (lastPoint == 0)
                        {
                            string str_start = string.Format("M{0},{1} ", (int)(offset + i * xFactor), (int)(y * yFactor));
                            sb.Append(str_start);
                        }
                        string str = string.Format("{0},{1} ", (int)(offset + i * xFactor), (int)(y * yFactor));
                        sb.Append(str);
                    }

                    lastPoint = x;
                    i++;
                }
            }
            else
            {
                // With no values, returns an empty string now and calls retry once after a second
                // from a one-shot timer that stops itself on its first tick.
                var pitchDataTimer = new DispatcherTimer();
                pitchDataTimer.Interval = TimeSpan.FromMilliseconds(1000);
                pitchDataTimer.Tick += (s, e) =>
                {
                    pitchDataTimer.Stop();
                    retry();
                };
                pitchDataTimer.Start();
            }

            return sb.ToString();
        }



        #region Methods
        /// <summary>
        /// Reads the whole stream from the start into a byte array and sends it asynchronously
        /// under the current exercise's user audio name. The stream is closed afterwards, so
        /// callers must not use it again.
        /// </summary>
        private void UploadFile(string fileToUpload, Stream stream)
        {
            FileManager.WebServiceSoapClient ws = new FileManager.WebServiceSoapClient();
            ws.Endpoint.Address = new EndpointAddress(GetBaseAddress());
            ws.UploadFilesCompleted += ws_UploadFilesCompleted;

            // Rewinds so the copy starts at the first byte, whatever position earlier writes left.
            stream.Position = 0;
            byte[] bytes;
            using (StreamReader streamReader = new StreamReader(stream))
            {
                bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
            }

            stream.Close();
            ws.UploadFilesAsync(ExerciseManager.Instance.CurrentExercise.UserAudioName, bytes, "1");
        }
        #endregion

        #region Silverlight File Methods
        void ws_UploadFilesCompleted(object sender, FileManager.UploadFilesCompletedEventArgs e)
        {

        }

        #region LocalHandling
        // Event Handler
        void upload_UploadProgressChanged(object sender, UploadProgressChangedEventArgs args)
        {

        }

        // Event Handler
        void upload_StatusChanged(object sender, EventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// Filled by GetSilverlightFiles; the setter is private, so bindings keep one instance that
        /// is cleared and refilled.
        /// </summary>
        public ObservableCollection<FileManager.SilverlightFile> SilverlightFiles
        {
            get { return _SilverlightFiles; }
            private set
            {
                if (_SilverlightFiles != value)
                {
                    _SilverlightFiles = value;
                    NotifyPropertyChanged("SilverlightFiles");
                }
            }
        }
        private ObservableCollection<FileManager.SilverlightFile> _SilverlightFiles = new ObservableCollection<FileManager.SilverlightFile>();
        #endregion

        #region Helper Methods
        /// <summary>
        /// Derives the service address from the XAP location: everything before /ClientBin, matched
        /// without regard to case, followed by /Webservice/WebService.asmx. If /clientbin is
        /// absent, IndexOf gives -1 and Strings.Left throws for the negative length.
        /// </summary>
        private static Uri GetBaseAddress()
        {
            string webDomain = Application.Current.Host.Source.AbsoluteUri;
            int clientBinIndex = Application.Current.Host.Source.AbsoluteUri.ToLower().IndexOf("/clientbin");
            webDomain = Strings.Left(webDomain, clientBinIndex);
            Uri serviceUri = new Uri(string.Format("{0}/Webservice/WebService.asmx", webDomain));

            return serviceUri;
        }
        #endregion

        #region Handlers

        // Event Handler
        private void ADefUploadControlViewModel_VM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of SelectedFileProperty re-queries UploadFileCommand.CanExecute; other
            // property changes are ignored.
            if (e.PropertyName == "SelectedFileProperty")
            {
                UploadFileCommand.CanExecute(null);
            }
        }

        #endregion

        #region INotifyPropertyChanged Members
        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String info)
        {
            // Skipped when nothing is subscribed, since the event is null then.
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
        #endregion

        #region Capture

        /// <summary>
        /// Returns true at once when access was granted earlier; otherwise it asks the user, which
        /// in Silverlight works only from a user-initiated event such as the command clicks that
        /// reach this.
        /// </summary>
        private bool EnsureAudioAccess()
        {
            return CaptureDeviceConfiguration.AllowedDeviceAccess ||
                CaptureDeviceConfiguration.RequestDeviceAccess();
        }

        /// <summary>
        /// Removes the exact, case-sensitive /ClientBin/PitchContour.xap from the XAP URI and
        /// appends WebService/FileUpload.ashx; a URI without that text is used whole.
        /// </summary>
        private string GetWebserviceAddress()
        {
            string xap = "/ClientBin/PitchContour.xap";
            string url = Application.Current.Host.Source.AbsoluteUri.Replace(xap, "");
            return string.Format("{0}/{1}", url, "WebService/FileUpload.ashx");
        }

        #endregion


    }
}
