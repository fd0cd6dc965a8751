/*
 * HTTP helper contract. It sends HEAD requests, and GET and POST requests typed to a reference
 * type T. Synchronous forms report the status code through an out parameter, while async forms
 * return only T. It also classifies a host as a WASupportedComponent and checks server, portal and
 * workflow manager health per host.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework
{
    public interface IWebAdaptorHttpUtil
    {
        HttpResponseMessage SendHeadRequest(string requestUrl);

        T SendGetRequest<T>(string requestUrl, out HttpStatusCode statusCode) where T : class;

        Task<T> SendGetRequestAsync<T>(string requestUrl) where T : class;

        T SendPostRequest<T>(string requestUrl, string postData, out HttpStatusCode statusCode) where T : class;

        Task<T> SendPostRequestAsync<T>(string requestUrl, string postData) where T : class;

        WASupportedComponent GetServerFunction(WebAdaptorConfig config,  string host);

        Task<bool> IsServerMachineHealthy(WebAdaptorConfig config, string host);

        Task<bool> IsPortalMachineHealthy(WebAdaptorConfig config, string host);
        Task<bool> IsWorkflowManagerHealthy(WebAdaptorConfig config, string host);
        /// <summary>
        /// Header setting takes name/value pairs; removal takes names only.
        /// </summary>
        void SetHeaders(IEnumerable<KeyValuePair<string, string>> headers);
        void RemoveHeaders(IEnumerable<string> headers);
    }
}
