/*
 * Uploads one selected file to the hosting site's upload handler and refreshes the file list when
 * it finishes. UploadFileCommand runs the public UploadFile, which sets Uploading and calls the
 * private overload. That overload derives the handler address from the plug-in's own source URI,
 * creates a FileUpload and subscribes to its progress and status events. Progress feeds
 * FileuploadPercentProperty, and a Complete status clears the selection, resets Uploading and runs
 * GetFilesCommand on MainViewModel_VM; Error and Canceled reset Uploading only. MainViewModel_VM
 * must therefore be assigned before any upload completes. Every property raises PropertyChanged so
 * bound views stay in step.
 */
using System;
using System.Net;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.IO;
using PitchContour.ViewModels;

namespace PitchContour
{
    public class ADefUploadControlViewModel : INotifyPropertyChanged
    {

        #region Properties

    /// <summary>
    /// The file waiting to be uploaded; null means there is nothing to send, and it is set back to
    /// null once an upload reports Complete.
    /// </summary>
    FileInfo _SelectedFileProperty;

        public Uri UploadUrl { get; set; }


        /// <summary>
        /// True from the moment the command starts an upload until it ends in Complete, Error or Canceled;
        /// CanUploadFile reads it to refuse a second start.
        /// </summary>
        bool _Uploading = false;

        string _SelectedFileNameProperty = "File Name";

        /// <summary>
        /// Holds only the number text; the public getter adds the percent sign, so "42" is shown as
        /// "42 %" and an unset value as " %".
        /// </summary>
        string _FileuploadPercentProperty;
        MainViewModel _MainViewModel_VM;

        #endregion

        public ADefUploadControlViewModel()
        {
            UploadFileCommand = new DelegateCommand(UploadFile, CanUploadFile);
        }

        #region Commands

        public System.Windows.Input.ICommand UploadFileCommand { get; set; }

        /// <summary>
        /// Does nothing when no file is selected; Uploading is raised before the transfer starts so
        /// CanUploadFile already answers false while it runs.
        /// </summary>
        public void UploadFile(object param)
        {
            if (SelectedFileProperty != null)
            {
                Uploading = true;
                UploadFile();
            }
        }

        private bool CanUploadFile(object param)
        {
            return !Uploading;
        }

        #endregion

        public bool Uploading
        {
            get { return _Uploading; }
            set
            {
                // Notifies only on a real change, so setting the same value twice raises no event.
                if (Uploading != value)
                {
                    _Uploading = value;
                    NotifyPropertyChanged("Uploading");
                }
            }
        }

        public FileInfo SelectedFileProperty
        {
            get { return _SelectedFileProperty; }
            set
            {
                if (SelectedFileProperty != value)
                {
                    _SelectedFileProperty = value;

                    NotifyPropertyChanged("SelectedFileProperty");
                }
            }
        }

        public string SelectedFileNameProperty
        {
            get { return _SelectedFileNameProperty; }
            set
            {
                if (SelectedFileNameProperty != value)
                {
                    _SelectedFileNameProperty = value;
                    NotifyPropertyChanged("SelectedFileNameProperty");
                } }
        }

        public string FileuploadPercentProperty
        {
            // Unlike the other setters, this one notifies on every assignment, even when the value
            // is the same.
            get { return string.Format("{0} %", _FileuploadPercentProperty); }
            set
            {
                _FileuploadPercentProperty = value;
                NotifyPropertyChanged("FileuploadPercentProperty");
            }
        }


        public MainViewModel MainViewModel_VM
        {
            get { return _MainViewModel_VM; }
            set 
            {
                if (MainViewModel_VM != value)
                {
                    _MainViewModel_VM = value;
                    NotifyPropertyChanged("MainViewModel_VM");             
                }
            }
        }

        #region File Upload

        private void UploadFile()
        {
            if (SelectedFileProperty != null)
            {
                UploadUrl = new Uri(GetWebserviceAddress(), UriKind.Absolute);

                var upload = new FileUpload(Application.Current.RootVisual.Dispatcher, UploadUrl, SelectedFileProperty);
                // 1024 * 1024 * 4 is 4,194,304 bytes.
                upload.ChunkSize = 1024 * 1024 * 4;
                upload.StatusChanged += new EventHandler(upload_StatusChanged);
                upload.UploadProgressChanged += new ProgressChangedEvent(upload_UploadProgressChanged);
                upload.Upload();
            }
        }


        void upload_UploadProgressChanged(object sender, UploadProgressChangedEventArgs args)
        {
            FileuploadPercentProperty = args.ProgressPercentage.ToString();
        }

        /// <summary>
        /// Complete clears the selected file and Uploading; Error and Canceled clear only Uploading,
        /// so the same file can be sent again.
        /// </summary>
        void upload_StatusChanged(object sender, EventArgs e)
        {
            FileUpload _fileupload = sender as FileUpload;
            if (_fileupload.Status == FileUploadStatus.Complete)
            {
                SelectedFileProperty = null;
                Uploading = false;

                // Throws if MainViewModel_VM was never assigned, because it is used without a
                // null check.
                MainViewModel_VM.GetFilesCommand.Execute(null);

            }
            else if (_fileupload.Status == FileUploadStatus.Error || _fileupload.Status == FileUploadStatus.Canceled)
                Uploading = false;
        }

        #endregion

        /// Retrieve the address of the upload handler on the website that the client is connected to
        private string GetWebserviceAddress()
        {
            string appBase = "/ClientBin/PitchContour.xap";

            string appAddress = Application.Current.Host.Source.AbsoluteUri;

            string webDomain = appAddress.Replace(appBase, "");

            return string.Format("{0}/{1}", webDomain, "WebService/FileUpload.ashx");
        }

        /// <summary>
        /// Property Changed to call when a property changes
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Method to call to notify that a property has changed
        /// </summary>
        /// <param name="info">Property Name that changed</param>
        private void NotifyPropertyChanged(string info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(info));
            }
        }
    }
}
