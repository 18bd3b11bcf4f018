/*
 * A trigger action that shows the open-file dialog when its trigger fires, using DialogFilter as
 * the filter. It exposes the picked file through FileDialogDialogResult and a shortened name
 * through SelectedFileName. It also moves ParentControl into "FileSelectedState". All four are
 * dependency properties, so XAML bindings can read or supply them.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;

namespace ValdeTec
{
    [Description("Launches a Open File Dialog Box on Event Trigger")]

    public class OpenFileDialogBoxBehavior : TargetedTriggerAction<Button>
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

        public string DialogFilter
        {
            get
            {

                // When nothing has been set or bound, the filter falls back to a built-in list of
                // ten label|pattern pairs. These are the same extensions the drop behaviour
                // accepts.
                if (GetValue(DialogFilterProperty) == null)
                    return "JPEG Files (*.jpg;*.jpeg)|*.jpg;*.jpeg|Gif Files (*.gif)|*.gif|DOC Files (*.doc)|*.doc|DOCX Files (*.docx)|*.docx|XLS Files (*.xls)|*.xls|XLSX Files (*.xlsx)|*.xlsx|PDF Files (*.pdf)|*.pdf|PNG Files (*.png)|*.png|TXT Files (*.txt)|*.txt|WAV Files (*.wav)|*.wav";
                else
                    return (string)GetValue(DialogFilterProperty);
            }
            set
            {
                SetValue(DialogFilterProperty, value);
            }
        }

        public string SelectedFileName
        {
            get { return (string)GetValue(SelectedFileNameProperty); }
            set { SetValue(SelectedFileNameProperty, value); }
        }

        #endregion

        #region Dependency Properties

        public static readonly DependencyProperty FileDialogDialogResultProperty = DependencyProperty.Register("FileDialogDialogResult", typeof(System.IO.FileInfo), typeof(OpenFileDialogBoxBehavior), null);

        public static readonly DependencyProperty ParentControlProperty = DependencyProperty.Register("ParentControl", typeof(object), typeof(OpenFileDialogBoxBehavior), null);

        public static readonly DependencyProperty DialogFilterProperty = DependencyProperty.Register("DialogFilter", typeof(string), typeof(OpenFileDialogBoxBehavior), null);

        public static readonly DependencyProperty SelectedFileNameProperty = DependencyProperty.Register("SelectedFileName", typeof(string), typeof(OpenFileDialogBoxBehavior), null);

 

        #endregion

        protected override void Invoke(object parameter)
        {
            OpenFileDialog _dialog = new OpenFileDialog();
            _dialog.Filter = DialogFilter;

            // On cancel the earlier result, its name and the visual state are left unchanged.
            if (_dialog.ShowDialog() != true)
                return;

            FileDialogDialogResult = _dialog.File;

            if (FileDialogDialogResult != null)
            {
                SelectedFileName = ShortenFileName(FileDialogDialogResult.Name);

                // The cast throws if ParentControl is not a Control, so it must be bound before a
                // file is picked.
                VisualStateManager.GoToState((Control)ParentControl, "FileSelectedState", true);

            }
        }

        /// <summary>
        /// Names of ten characters or fewer are returned unchanged. "recording_2.wav" (15
        /// characters) becomes "recording_ ...". The initial "..." value is always overwritten.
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
    }
}
