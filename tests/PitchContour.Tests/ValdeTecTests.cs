/*
 * The ValdeTec behaviours as a view uses them: the dialog behaviour on a button's Click, the drop
 * behaviour attached to an element.
 */
using System.IO;
using System.Windows.Controls;
using System.Windows.Interactivity;
using ValdeTec;
using Xunit;

namespace PitchContour.Tests
{
    public class ValdeTecTests
    {
        [Fact]
        public void DialogBehaviourTakesThePickedFileAndACancelKeepsIt()
        {
            UserControl parent = new UserControl();
            Button browse = new Button();
            OpenFileDialogBoxBehavior dialog = new OpenFileDialogBoxBehavior { ParentControl = parent };
            // The trigger fires its actions on the button's Click, as a view's markup would wire
            // them.
            EventTrigger click = new EventTrigger("Click");
            click.Actions.Add(dialog);
            click.Attach(browse);
            Assert.EndsWith("WAV Files (*.wav)|*.wav", dialog.DialogFilter);

            OpenFileDialog.NextFile = new FileInfo("recording_2.wav");
            browse.PerformClick();
            Assert.Equal("recording_2.wav", dialog.FileDialogDialogResult.Name);
            // "recording_2.wav" is 15 characters and is cut to its first ten, "recording_",
            // followed by " ...".
            Assert.Equal("recording_ ...", dialog.SelectedFileName);
            Assert.Equal("FileSelectedState", parent.VisualState);

            // No file is set for this click, and the earlier result is still expected.
            browse.PerformClick();
            Assert.Equal("recording_2.wav", dialog.FileDialogDialogResult.Name);
        }

        [Fact]
        public void DropBehaviourDimsWhileDraggedOverAndTakesAListedFile()
        {
            UserControl parent = new UserControl();
            StackPanel area = new StackPanel { Opacity = 0.8 };
            DropFilesToUploadBehavior drop = new DropFilesToUploadBehavior { ParentControl = parent };
            // The element raises drag events only while AllowDrop is true, so every later
            // assertion also rests on Attach turning it on.
            drop.Attach(area);

            area.RaiseDragOver();
            // Opacity drops from the 0.8 set above to 0.5 while dragged over and goes back to 0.8
            // on leave or drop.
            Assert.Equal(0.5, area.Opacity);
            area.RaiseDragLeave();
            Assert.Equal(0.8, area.Opacity);

            area.RaiseDragOver();
            area.RaiseDrop(new FileInfo("Voice.WAV"));
            Assert.Equal(0.8, area.Opacity);
            // The allowed list is written in lower case, so the upper-case .WAV shows that the
            // extension check ignores case; a nine-character name is kept whole.
            Assert.Equal("Voice.WAV", drop.FileDialogDialogResult.Name);
            Assert.Equal("Voice.WAV", drop.SelectedFileName);
            Assert.Equal("FileSelectedState", parent.VisualState);
        }

        [Fact]
        public void DropBehaviourRefusesAnUnlistedExtension()
        {
            UserControl parent = new UserControl();
            StackPanel area = new StackPanel();
            DropFilesToUploadBehavior drop = new DropFilesToUploadBehavior { ParentControl = parent };
            drop.Attach(area);

            string printed = Output.Of(() => area.RaiseDrop(new FileInfo("song.mp3")));

            Assert.Contains("Only .gif, .jpg, .jpeg, .doc, .docx, .xls, .xlsx, .pdf, .png, .txt, .wav files may be used.", printed);
            Assert.Null(drop.FileDialogDialogResult);
            // A refused drop leaves the parent's visual state unset.
            Assert.Null(parent.VisualState);
        }
    }
}
