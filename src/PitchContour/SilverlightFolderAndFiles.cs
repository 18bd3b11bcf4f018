/*
 * Asks the site's SOAP web service for its file list. GetLocalFiles points a new
 * WebServiceSoapClient at an address derived from the plug-in's own URI and attaches the caller's
 * handler to the completion event. It then starts the asynchronous call with a single backslash as
 * the path. Results reach the caller only through that handler.
 */
using System;
using PitchContour.FileManager;
using Microsoft.VisualBasic;
using System.ServiceModel;


namespace PitchContour
{
    public class SilverlightFolderAndFiles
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
