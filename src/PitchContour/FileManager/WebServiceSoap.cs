using System.Xml.Serialization;
using System;
using System.ServiceModel;


namespace PitchContour.FileManager {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [ServiceContractAttribute(Namespace="http://RalriNo.net/", ConfigurationName="FileManager.WebServiceSoap")]
    public interface WebServiceSoap {
        
        [OperationContractAttribute(AsyncPattern=true, Action="http://RalriNo.net/GetLocalFiles", ReplyAction="*")]
        System.IAsyncResult BeginGetLocalFiles(GetLocalFilesRequest request, System.AsyncCallback callback, object asyncState);

        GetLocalFilesResponse EndGetLocalFiles(System.IAsyncResult result);

        [OperationContractAttribute(AsyncPattern=true, Action="http://RalriNo.net/UploadFiles", ReplyAction="*")]
        System.IAsyncResult BeginUploadFiles(UploadFilesRequest request, System.AsyncCallback callback, object asyncState);

        UploadFilesResponse EndUploadFiles(System.IAsyncResult result);

        [OperationContractAttribute(AsyncPattern=true, Action="http://RalriNo.net/GetAudioAnalysis", ReplyAction="*")]
        System.IAsyncResult BeginGetAudioAnalysis(GetAudioAnalysisRequest request, System.AsyncCallback callback, object asyncState);

        GetAudioAnalysisResponse EndGetAudioAnalysis(System.IAsyncResult result);

        [OperationContractAttribute(AsyncPattern=true, Action="http://RalriNo.net/GetWaveValues", ReplyAction="*")]
        System.IAsyncResult BeginGetWaveValues(GetWaveValuesRequest request, System.AsyncCallback callback, object asyncState);

        GetWaveValuesResponse EndGetWaveValues(System.IAsyncResult result);
    }
}
