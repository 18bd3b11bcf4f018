/*
 * Declares the upload status values and the progress event delegate that the upload view model
 * subscribes to, and FileUpload, which posts one file in chunks of ChunkSize to the site's upload
 * handler (the handler address, with the file's name and the chunk's offset in the query, so that
 * the site can put the chunks together). It reports the percent sent after each chunk and ends in
 * Complete, or in Error when the site refuses a chunk or cannot be reached. Both events are
 * raised through the dispatcher it is given.
 */
using PitchContour.FileManager;
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Windows.Threading;

namespace PitchContour
{
    public enum FileUploadStatus
    {
        Pending, Uploading, Complete, Error, Canceled, Removed, Resizing
    }
    public delegate void ProgressChangedEvent(object sender, UploadProgressChangedEventArgs args);

    public class UploadProgressChangedEventArgs : EventArgs
    {
        public UploadProgressChangedEventArgs(int progressPercentage)
        {
            ProgressPercentage = progressPercentage;
        }

        public int ProgressPercentage { get; private set; }
    }

    public class FileUpload
    {
        private readonly Dispatcher dispatcher;
        private readonly Uri uploadUrl;
        private readonly FileInfo file;

        public FileUpload(Dispatcher dispatcher, Uri uploadUrl, FileInfo file)
        {
            this.dispatcher = dispatcher;
            this.uploadUrl = uploadUrl;
            this.file = file;
            ChunkSize = 1024 * 1024;
            Status = FileUploadStatus.Pending;
        }

        public int ChunkSize { get; set; }

        public FileUploadStatus Status { get; private set; }

        public event EventHandler StatusChanged;

        public event ProgressChangedEvent UploadProgressChanged;

        public async void Upload()
        {
            SetStatus(FileUploadStatus.Uploading);
            try
            {
                using (HttpClient client = new HttpClient())
                using (FileStream stream = file.OpenRead())
                {
                    byte[] buffer = new byte[ChunkSize];
                    long offset = 0;
                    do
                    {
                        int read = await stream.ReadAsync(buffer, 0, ChunkSize).ConfigureAwait(false);
                        string address = string.Format("{0}?file={1}&offset={2}", uploadUrl, Uri.EscapeDataString(file.Name), offset);
                        HttpResponseMessage response = await client.PostAsync(address, new ByteArrayContent(buffer, 0, read)).ConfigureAwait(false);
                        response.EnsureSuccessStatusCode();
                        offset += read;
                        int percent = stream.Length == 0 ? 100 : (int)(offset * 100 / stream.Length);
                        dispatcher.BeginInvoke(() =>
                        {
                            if (UploadProgressChanged != null)
                                UploadProgressChanged(this, new UploadProgressChangedEventArgs(percent));
                        });
                    }
                    while (offset < stream.Length);
                }
                SetStatus(FileUploadStatus.Complete);
            }
            catch (Exception)
            {
                SetStatus(FileUploadStatus.Error);
            }
        }

        private void SetStatus(FileUploadStatus status)
        {
            dispatcher.BeginInvoke(() =>
            {
                Status = status;
                if (StatusChanged != null)
                    StatusChanged(this, EventArgs.Empty);
            });
        }
    }
}
