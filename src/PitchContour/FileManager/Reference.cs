/*
 * The client of the site's web service (WebService.asmx), in the shape of a generated proxy: the
 * messages and data of the operations in WebServiceSoap, and WebServiceSoapClient with an
 * event-based ...Async / ...Completed pair for each operation the trainer calls. A completion is
 * raised on the thread that made the call, through its SynchronizationContext.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace PitchContour.FileManager
{
    /// <summary>
    /// Serialises as an ArrayOfInt element holding one int element per value, the shape the service
    /// uses for integer lists such as the pitch and wave values.
    /// </summary>
    [CollectionDataContract(Name = "ArrayOfInt", Namespace = "http://RalriNo.net/", ItemName = "int")]
    public class ArrayOfInt : List<int>
    {
    }

    /// <summary>
    /// Only Name is read from each file entry; the data contract ignores any other elements the
    /// service sends for it.
    /// </summary>
    [DataContract(Namespace = "http://RalriNo.net/")]
    public class SilverlightFile
    {
        [DataMember]
        public string Name { get; set; }
    }

    [DataContract(Namespace = "http://RalriNo.net/")]
    public class AudioAnalysis
    {
        /// <summary>
        /// Order places PitchValues before WaveValues in the AudioAnalysis element, which is the
        /// sequence the serializer writes and expects when it reads.
        /// </summary>
        [DataMember(Order = 0)]
        public ArrayOfInt PitchValues { get; set; }

        [DataMember(Order = 1)]
        public ArrayOfInt WaveValues { get; set; }
    }

    /// <summary>
    /// Wrapped: the SOAP body is one GetLocalFiles element whose children are the body members,
    /// named after the fields, so the field names act as the operation's parameter names; the
    /// wrapper and member namespaces must equal the service's for the parameters to be found.
    /// </summary>
    [MessageContract(WrapperName = "GetLocalFiles", WrapperNamespace = "http://RalriNo.net/", IsWrapped = true)]
    public class GetLocalFilesRequest
    {
        [MessageBodyMember(Namespace = "http://RalriNo.net/", Order = 0)]
        public string path;
    }

    [MessageContract(WrapperName = "GetLocalFilesResponse", WrapperNamespace = "http://RalriNo.net/", IsWrapped = true)]
    public class GetLocalFilesResponse
    {
        [MessageBodyMember(Namespace = "http://RalriNo.net/", Order = 0)]
        public ObservableCollection<SilverlightFile> GetLocalFilesResult;
    }

    [MessageContract(WrapperName = "UploadFiles", WrapperNamespace = "http://RalriNo.net/", IsWrapped = true)]
    public class UploadFilesRequest
    {
        [MessageBodyMember(Namespace = "http://RalriNo.net/", Order = 0)]
        public string fileName;

        /// <summary>
        /// The recording travels as base64 text inside the body, four characters for every three
        /// bytes, so a 3,000,000-byte buffer becomes 4,000,000 characters.
        /// </summary>
        [MessageBodyMember(Namespace = "http://RalriNo.net/", Order = 1)]
        public byte[] buffer;

        [MessageBodyMember(Namespace = "http://RalriNo.net/", Order = 2)]
        public string option;
    }

    [MessageContract(WrapperName = "UploadFilesResponse", WrapperNamespace = "http://RalriNo.net/", IsWrapped = true)]
    public class UploadFilesResponse
    {
        [MessageBodyMember(Namespace = "http://RalriNo.net/", Order = 0)]
        public bool UploadFilesResult;
    }

    [MessageContract(WrapperName = "GetAudioAnalysis", WrapperNamespace = "http://RalriNo.net/", IsWrapped = true)]
    public class GetAudioAnalysisRequest
    {
        [MessageBodyMember(Namespace = "http://RalriNo.net/", Order = 0)]
        public string fileName;

        [MessageBodyMember(Namespace = "http://RalriNo.net/", Order = 1)]
        public bool createAnalysisFilesIfMissing;
    }

    [MessageContract(WrapperName = "GetAudioAnalysisResponse", WrapperNamespace = "http://RalriNo.net/", IsWrapped = true)]
    public class GetAudioAnalysisResponse
    {
        [MessageBodyMember(Namespace = "http://RalriNo.net/", Order = 0)]
        public AudioAnalysis GetAudioAnalysisResult;
    }

    [MessageContract(WrapperName = "GetWaveValues", WrapperNamespace = "http://RalriNo.net/", IsWrapped = true)]
    public class GetWaveValuesRequest
    {
        [MessageBodyMember(Namespace = "http://RalriNo.net/", Order = 0)]
        public string fileName;
    }

    [MessageContract(WrapperName = "GetWaveValuesResponse", WrapperNamespace = "http://RalriNo.net/", IsWrapped = true)]
    public class GetWaveValuesResponse
    {
        [MessageBodyMember(Namespace = "http://RalriNo.net/", Order = 0)]
        public ArrayOfInt GetWaveValuesResult;
    }

    public class GetLocalFilesCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// CallAsync's end delegate fills this with a single entry, the operation's result; when
        /// the call failed, Error is set and Result throws before it reads this.
        /// </summary>
        private readonly object[] results;

        public GetLocalFilesCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public ObservableCollection<SilverlightFile> Result
        {
            get
            {
                // RaiseExceptionIfNecessary throws a TargetInvocationException wrapping Error when
                // the call failed, or an InvalidOperationException when it was cancelled, so a
                // handler should check Error before it reads Result.
                RaiseExceptionIfNecessary();
                // The cast matches what GetLocalFilesAsync's end delegate stored at index 0.
                return (ObservableCollection<SilverlightFile>)results[0];
            }
        }
    }

    public class UploadFilesCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] results;

        public UploadFilesCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public bool Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                // Unboxes the UploadFilesResult that UploadFilesAsync's end delegate stored.
                return (bool)results[0];
            }
        }
    }

    public class GetAudioAnalysisCompletedEventArgs : AsyncCompletedEventArgs
    {
        private readonly object[] results;

        public GetAudioAnalysisCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState)
            : base(exception, cancelled, userState)
        {
            this.results = results;
        }

        public AudioAnalysis Result
        {
            get
            {
                RaiseExceptionIfNecessary();
                return (AudioAnalysis)results[0];
            }
        }
    }

    public class WebServiceSoapClient : ClientBase<WebServiceSoap>, WebServiceSoap
    {
        /// <summary>
        /// A BasicHttpBinding to a fixed endpoint address. Raising MaxReceivedMessageSize above its
        /// 65,536-byte default lets long replies, such as big AudioAnalysis arrays, through. Under
        /// buffered transfer MaxBufferSize must equal MaxReceivedMessageSize, and setting both to
        /// int.MaxValue keeps them equal.
        /// </summary>
        public WebServiceSoapClient()
            : base(new BasicHttpBinding { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue },
                   new EndpointAddress("http://localhost:51188/PitchContour.Web/Webservice/WebService.asmx"))
        {
        }

        /// <summary>
        /// Each ...Async call raises its matching event once; the handler is looked up only when
        /// the call completes, and if none is attached then the result is dropped.
        /// </summary>
        public event EventHandler<GetLocalFilesCompletedEventArgs> GetLocalFilesCompleted;

        public event EventHandler<UploadFilesCompletedEventArgs> UploadFilesCompleted;

        public event EventHandler<GetAudioAnalysisCompletedEventArgs> GetAudioAnalysisCompleted;

        public void GetLocalFilesAsync(string path)
        {
            // The request is built in the begin delegate, when InvokeAsync starts the call, with
            // path captured by the closure; the end delegate unwraps the reply to its result.
            CallAsync((callback, state) => Channel.BeginGetLocalFiles(new GetLocalFilesRequest { path = path }, callback, state),
                result => Channel.EndGetLocalFiles(result).GetLocalFilesResult,
                e => GetLocalFilesCompleted?.Invoke(this, new GetLocalFilesCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState)));
        }

        public void UploadFilesAsync(string fileName, byte[] buffer, string option)
        {
            UploadFilesRequest request = new UploadFilesRequest { fileName = fileName, buffer = buffer, option = option };
            CallAsync((callback, state) => Channel.BeginUploadFiles(request, callback, state),
                result => Channel.EndUploadFiles(result).UploadFilesResult,
                e => UploadFilesCompleted?.Invoke(this, new UploadFilesCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState)));
        }

        public void GetAudioAnalysisAsync(string fileName, bool createAnalysisFilesIfMissing)
        {
            GetAudioAnalysisRequest request = new GetAudioAnalysisRequest { fileName = fileName, createAnalysisFilesIfMissing = createAnalysisFilesIfMissing };
            CallAsync((callback, state) => Channel.BeginGetAudioAnalysis(request, callback, state),
                result => Channel.EndGetAudioAnalysis(result).GetAudioAnalysisResult,
                e => GetAudioAnalysisCompleted?.Invoke(this, new GetAudioAnalysisCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState)));
        }

        /// <summary>
        /// Adapts one operation to ClientBase.InvokeAsync. The begin delegate already holds its
        /// request, so null is passed as the input values and InvokeAsync's inValues are ignored.
        /// The end result is wrapped in a one-element array, which becomes results[0] of the typed
        /// completed args. The completion callback receives its state as
        /// InvokeAsyncCompletedEventArgs. userState is null, so e.UserState is always null and
        /// concurrent calls cannot be told apart by it.
        /// </summary>
        private void CallAsync(Func<AsyncCallback, object, IAsyncResult> begin, Func<IAsyncResult, object> end, Action<InvokeAsyncCompletedEventArgs> completed)
        {
            // If end throws, for a SOAP fault or a transport failure, InvokeAsync catches the
            // exception and hands it on as e.Error, which the typed args rethrow from Result.
            InvokeAsync((inValues, callback, state) => begin(callback, state), null,
                result => new object[] { end(result) },
                state => completed((InvokeAsyncCompletedEventArgs)state), null);
        }

        /// <summary>
        /// The explicit implementations only forward to Channel, so the client itself can be used
        /// as a WebServiceSoap; GetWaveValues is reachable only this way, as it has no Async pair.
        /// </summary>
        IAsyncResult WebServiceSoap.BeginGetLocalFiles(GetLocalFilesRequest request, AsyncCallback callback, object asyncState)
        {
            return Channel.BeginGetLocalFiles(request, callback, asyncState);
        }

        GetLocalFilesResponse WebServiceSoap.EndGetLocalFiles(IAsyncResult result)
        {
            return Channel.EndGetLocalFiles(result);
        }

        IAsyncResult WebServiceSoap.BeginUploadFiles(UploadFilesRequest request, AsyncCallback callback, object asyncState)
        {
            return Channel.BeginUploadFiles(request, callback, asyncState);
        }

        UploadFilesResponse WebServiceSoap.EndUploadFiles(IAsyncResult result)
        {
            return Channel.EndUploadFiles(result);
        }

        IAsyncResult WebServiceSoap.BeginGetAudioAnalysis(GetAudioAnalysisRequest request, AsyncCallback callback, object asyncState)
        {
            return Channel.BeginGetAudioAnalysis(request, callback, asyncState);
        }

        GetAudioAnalysisResponse WebServiceSoap.EndGetAudioAnalysis(IAsyncResult result)
        {
            return Channel.EndGetAudioAnalysis(result);
        }

        IAsyncResult WebServiceSoap.BeginGetWaveValues(GetWaveValuesRequest request, AsyncCallback callback, object asyncState)
        {
            return Channel.BeginGetWaveValues(request, callback, asyncState);
        }

        GetWaveValuesResponse WebServiceSoap.EndGetWaveValues(IAsyncResult result)
        {
            return Channel.EndGetWaveValues(result);
        }
    }
}
