/*
 * Requests the site's file list. GetLocalFiles builds a SOAP client, aims it at the
 * WebService.asmx endpoint worked out from the hosting URI, hooks the supplied handler to the
 * completion event and starts an asynchronous request for the backslash root. The caller sees
 * results only in that handler.
 */
using System;
using PitchContour.FileManager;
using Microsoft.VisualBasic;
using System.ServiceModel;

namespace PitchContour
{
    public class ADefUploadControlModel
    {
        // GetLocalFiles
        public static void GetLocalFiles(EventHandler<GetLocalFilesCompletedEventArgs> eh)
        {
            // Create the Service Client
            WebServiceSoapClient Client = new WebServiceSoapClient();
            Client.Endpoint.Address = new EndpointAddress(GetBaseAddress());

            // Set the handler for the method completion.
            Client.GetLocalFilesCompleted += eh;

            // Call the GetLocalFileAsync
            Client.GetLocalFilesAsync(@"\");
        }

        private static Uri GetBaseAddress()
        {

            string _webDomain = System.Windows.Application.Current.Host.Source.AbsoluteUri;
            int clientBinIndex = System.Windows.Application.Current.Host.Source.AbsoluteUri.ToLower().IndexOf("/clientbin");

            _webDomain = Strings.Left(_webDomain, clientBinIndex);

            Uri ServiceAddressUri = new Uri(string.Format("{0}/Webservice/WebService.asmx", _webDomain));

            return ServiceAddressUri;

        }
    }
}
