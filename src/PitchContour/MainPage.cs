/*
 * The trainer's page, written in C# as there is no XAML engine: its DataContext is a new
 * MainViewModel, which gets the page's two MediaElements. Named buttons run the view model's
 * commands, the Microphone toggle records, and the upload control works on
 * ADefUploadControlViewModel_VM.
 */
using System.Windows.Controls;
using PitchContour.Controls;
using PitchContour.ViewModels;

namespace PitchContour
{
    public class MainPage : UserControl
    {
        public MainPage()
        {
            MainViewModel viewModel = new MainViewModel();
            DataContext = viewModel;
            viewModel.SampleVoiceMediaElement = new MediaElement { Name = "sampleVoice" };
            viewModel.UserVoiceMediaElement = new MediaElement { Name = "userVoice" };

            Content = new StackPanel
            {
                Children =
                {
                    viewModel.SampleVoiceMediaElement,
                    viewModel.UserVoiceMediaElement,
                    new Button { Name = "previous", Command = viewModel.MovePreviousExerciseCommand },
                    new Button { Name = "next", Command = viewModel.MoveNextExerciseCommand },
                    new Button { Name = "playSample", Command = viewModel.PlaySampleVoiceCommand },
                    new Button { Name = "playOwnVoice", Command = viewModel.PlayUserVoiceCommand },
                    new Microphone { Name = "microphone", Command = viewModel.MicrophoneToggleCommand },
                    new Button { Name = "getFiles", Command = viewModel.GetFilesCommand },
                    new Button { Name = "upload", Command = viewModel.UploadFileCommand },
                    new ADefUploadControl(viewModel.ADefUploadControlViewModel_VM)
                }
            };
        }
    }
}
