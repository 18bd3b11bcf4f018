/*
 * Declares the upload status values and the progress event delegate that the upload view model
 * subscribes to.
 */
using PitchContour.FileManager;
using System.Net;
using System.Windows.Browser;
using System.Windows.Threading;

namespace PitchContour
{
    public enum FileUploadStatus
    {
        Pending, Uploading, Complete, Error, Canceled, Removed, Resizing
    }
    public delegate void ProgressChangedEvent(object sender, UploadProgressChangedEventArgs args);
}
