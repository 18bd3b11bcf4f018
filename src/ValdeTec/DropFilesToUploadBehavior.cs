/*
 * Turns any UIElement into a drop target for one file at a time. The element dims while something
 * is dragged over it and returns to the opacity captured at attach time on leave or drop. A
 * dropped file is checked against the allowed extensions. A rejected file shows a message and
 * clears FileDialogDialogResult. An accepted file sets a shortened SelectedFileName and moves
 * ParentControl into "FileSelectedState", the same outcome as the open-file dialog behaviour.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace ValdeTec
{
    [Description("Allows files to be dropped for upload")]

    public class DropFilesToUploadBehavior : Behavior<UIElement>
    {
        #region Properties
        public System.IO.FileInfo FileDialogDialogResult
        {
            get { return (System.IO.FileInfo)GetValue(FileDialogDialogResultProperty); }
            set { SetValue(FileDialogDialogResultProperty, value); }
        }

        public object ParentControl
        {
            get { return GetValue(ParentControlProperty); }
            set { SetValue(ParentControlProperty, value); }
        }

        public string SelectedFileName
        {
            get { return (string)GetValue(SelectedFileNameProperty); }
            set { SetValue(SelectedFileNameProperty, value); }
        }

        #endregion

        #region Dependency Properties

        public static readonly DependencyProperty FileDialogDialogResultProperty = DependencyProperty.Register("FileDialogDialogResult", typeof(System.IO.FileInfo), typeof(DropFilesToUploadBehavior), null);

        public static readonly DependencyProperty ParentControlProperty = DependencyProperty.Register("ParentControl", typeof(object), typeof(DropFilesToUploadBehavior), null);

        public static readonly DependencyProperty SelectedFileNameProperty = DependencyProperty.Register("SelectedFileName", typeof(string), typeof(DropFilesToUploadBehavior), null);

        #endregion

        /// <summary>
        /// Captured once in OnAttached; any opacity change made to the element after attaching is
        /// overwritten on the next leave or drop.
        /// </summary>
        private double DropUIElementOpacity;

        protected override void OnAttached()
        {
            base.OnAttached();

            DropUIElementOpacity = AssociatedObject.Opacity;

            // Without AllowDrop the element raises no drag or drop events, so none of the handlers
            // below would ever run.
            AssociatedObject.AllowDrop = true;
            AssociatedObject.DragOver +=
               new DragEventHandler(DropUIElement_DragOver);
            AssociatedObject.DragLeave +=
               new DragEventHandler(DropUIElement_DragLeave);
            AssociatedObject.Drop += new DragEventHandler(DropUIElement_Drop);
        }
        protected override void OnDetaching()
        {
            base.OnDetaching();
            // Removing freshly created delegates works because delegates compare equal when they
            // share the same target and method.
            AssociatedObject.DragOver -= 
               new DragEventHandler(DropUIElement_DragOver);
            AssociatedObject.DragLeave -=
               new DragEventHandler(DropUIElement_DragLeave);
            AssociatedObject.Drop -= new DragEventHandler(DropUIElement_Drop);
        }


        void DropUIElement_DragOver(object sender, DragEventArgs e)
        {
            AssociatedObject.Opacity = 0.5;
        }
        void DropUIElement_DragLeave(object sender, DragEventArgs e)
        {
            AssociatedObject.Opacity = DropUIElementOpacity;
        }

        void DropUIElement_Drop(object sender, DragEventArgs e)
        {
            AssociatedObject.Opacity = DropUIElementOpacity;

            if (e.Data != null)
            {
                // When several files are dropped, only the first is used and the others are
                // ignored.
                FileInfo[] files = e.Data.GetData(DataFormats.FileDrop) as FileInfo[];
                if (files == null)
                    return;
                FileDialogDialogResult = files[0];

                // Extension already includes the dot. CheckFileExtension calls Path.GetExtension
                // on it again, which returns ".wav" unchanged for ".wav".
                if (CheckFileExtension(FileDialogDialogResult.Extension) == false)
                {
                    MessageBox.Show("Only .gif, .jpg, .jpeg, .doc, .docx, .xls, .xlsx, .pdf, .png, .txt, .wav files may be used.");
                    // A rejected drop clears only the file; SelectedFileName and the visual state
                    // keep whatever an earlier selection left.
                    FileDialogDialogResult = null;
                }
                else
                {
                    SelectedFileName = ShortenFileName(FileDialogDialogResult.Name);

                    VisualStateManager.GoToState((Control)ParentControl, "FileSelectedState", true);
                }
            }
        }

        /// <summary>
        /// Same rule as in the dialog behaviour: more than ten characters keep the first ten plus "
        /// ...", otherwise the name is unchanged.
        /// </summary>
        private string ShortenFileName(string filename)
        {
            // shorten filename
            string _filename = "...";
            if (filename.Length > 10)
            {
                _filename = filename.Substring(0, 10) + " ...";
            }
            else
            {
                _filename = filename;
            }

            return _filename;
        }

        /// <summary>
        /// Returns false only when the lower-cased extension matches none of the eleven entries.
        /// The non-short-circuit &amp; evaluates every comparison. Example: ".WAV" lowers to ".wav"
        /// and passes, while ".mp3" fails all eleven and is refused. The list matches the message
        /// shown on rejection.
        /// </summary>
        private bool CheckFileExtension(string strExtension)
        {

            if (
            (String.Compare(System.IO.Path.GetExtension(strExtension).ToLower(), ".gif") != 0) &
            (String.Compare(System.IO.Path.GetExtension(strExtension).ToLower(), ".jpg") != 0) &
            (String.Compare(System.IO.Path.GetExtension(strExtension).ToLower(), ".jpeg") != 0) &
           (String.Compare(System.IO.Path.GetExtension(strExtension).ToLower(), ".doc") != 0) &
             (String.Compare(System.IO.Path.GetExtension(strExtension).ToLower(), ".docx") != 0) &
              (String.Compare(System.IO.Path.GetExtension(strExtension).ToLower(), ".xls") != 0) &
               (String.Compare(System.IO.Path.GetExtension(strExtension).ToLower(), ".xlsx") != 0) &
              (String.Compare(System.IO.Path.GetExtension(strExtension).ToLower(), ".pdf") != 0) &
              (String.Compare(System.IO.Path.GetExtension(strExtension).ToLower(), ".txt") != 0) &
               (String.Compare(System.IO.Path.GetExtension(strExtension).ToLower(), ".png") != 0) &
                (String.Compare(System.IO.Path.GetExtension(strExtension).ToLower(), ".wav") != 0)
            )
            {
                return false;
            }
            return true;
        }
    }
}
