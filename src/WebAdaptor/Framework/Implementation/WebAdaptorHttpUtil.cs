/*
 * Sends the adaptor's own HTTP calls to the back end through one shared HttpClient and returns
 * either the raw body or a parsed JObject, together with the status. Extra headers such as the
 * adaptor id are held per async flow: SetHeaders and RemoveHeaders replace the flow's dictionary,
 * and Send copies it onto each request. Health checks build a machine URL from the component's
 * protocol and ports, pass the adaptor id explicitly, and turn any failure into false. The
 * synchronous methods block on the async ones.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Serilog.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation
{
    /// <summary>
    /// Sends the adaptor's own requests to the back end (registration, machine lists, health
    /// checks). A request that cannot be sent throws; any answer, whatever its status, is returned.
    /// </summary>
    public class WebAdaptorHttpUtil : IWebAdaptorHttpUtil
    {
        /// <summary>
        /// One static logger, created outside dependency injection.
        /// </summary>
        private static readonly ILogger LOGGER = new SerilogLoggerFactory().CreateLogger<WebAdaptorHttpUtil>();

        /// <summary>
        /// One client for all the adaptor's own requests; certificate validation stays on.
        /// </summary>
        private static readonly HttpClient s_client = new() { Timeout = TimeSpan.FromMinutes(WebAdaptorConstants.UTIL_CLIENT_TIMEOUT_MINUTES) };

        /// <summary>
        /// The headers that SetHeaders adds, kept for the flow that set them (one registration, one
        /// background check), so that they reach no other flow's requests.
        /// </summary>
        private static readonly AsyncLocal<Dictionary<string, string>> s_headers = new();

        /// <summary>
        /// Blocks until the answer arrives; the caller owns the response and must dispose it.
        /// </summary>
        public HttpResponseMessage SendHeadRequest(string requestUrl)
        {
            return Send(HttpMethod.Head, requestUrl, null, null).GetAwaiter().GetResult();
        }

        /// <summary>
        /// The body is parsed as JSON when T is JObject, so a non-JSON answer throws here. Any
        /// other T receives the text as it came.
        /// </summary>
        public T SendGetRequest<T>(string requestUrl, out HttpStatusCode statusCode) where T : class
        {
            T result;
            (result, statusCode) = Read<T>(HttpMethod.Get, requestUrl, null).GetAwaiter().GetResult();
            return result;
        }

        public async Task<T> SendGetRequestAsync<T>(string requestUrl) where T : class
        {
            return (await Read<T>(HttpMethod.Get, requestUrl, null)).Item1;
        }

        public T SendPostRequest<T>(string requestUrl, string postData, out HttpStatusCode statusCode) where T : class
        {
            T result;
            (result, statusCode) = Read<T>(HttpMethod.Post, requestUrl, postData ?? string.Empty).GetAwaiter().GetResult();
            return result;
        }

        public async Task<T> SendPostRequestAsync<T>(string requestUrl, string postData) where T : class
        {
            return (await Read<T>(HttpMethod.Post, requestUrl, postData ?? string.Empty)).Item1;
        }

        /// <summary>
        /// The component that the configuration registers for a host among its nodes, else None.
        /// </summary>
        public WASupportedComponent GetServerFunction(WebAdaptorConfig config, string host)
        {
            // Server nodes are checked first, so a host listed on both sides reports the server
            // component.
            if (config.ServerConfigurations.Nodes.Contains(host))
            {
                return config.ServerConfigurations.ComponentID;
            }
            if (config.PortalConfigurations.Nodes.Contains(host))
            {
                return config.PortalConfigurations.ComponentID;
            }
            return WASupportedComponent.None;
        }

        public Task<bool> IsServerMachineHealthy(WebAdaptorConfig config, string host)
        {
            return IsHealthy(GetMachineUrl(config.ServerConfigurations, host) + "/arcgis/rest/info/healthCheck?f=json", config.ServerConfigurations.WaId);
        }

        public Task<bool> IsPortalMachineHealthy(WebAdaptorConfig config, string host)
        {
            var portal = config.PortalConfigurations;
            // The portal is always reached over HTTPS on its configured HTTPS port, whatever its
            // protocol setting.
            return IsHealthy($"{Uri.UriSchemeHttps}://{host}:{portal.HttpsPort}/arcgis/portaladmin/healthCheck?f=json", portal.WaId);
        }

        public Task<bool> IsWorkflowManagerHealthy(WebAdaptorConfig config, string host)
        {
            return IsHealthy(GetMachineUrl(config.ServerConfigurations, host) + "/arcgis/workflow/healthCheck?f=json", config.ServerConfigurations.WaId);
        }

        public void SetHeaders(IEnumerable<KeyValuePair<string, string>> headers)
        {
            // Copies before editing and then assigns a new dictionary, so flows that inherited the
            // old one keep their headers. A repeated key takes the last value given.
            var current = new Dictionary<string, string>(s_headers.Value ?? new Dictionary<string, string>());
            foreach (var header in headers)
            {
                current[header.Key] = header.Value;
            }
            s_headers.Value = current;
        }

        public void RemoveHeaders(IEnumerable<string> headers)
        {
            // Builds a new dictionary the same way; names that are not present are ignored.
            var current = new Dictionary<string, string>(s_headers.Value ?? new Dictionary<string, string>());
            foreach (var header in headers)
            {
                current.Remove(header);
            }
            s_headers.Value = current;
        }

        /// <summary>
        /// The machine's base URL in the component's protocol and on its port.
        /// </summary>
        private static string GetMachineUrl(WebAdaptorServerConfig serverConfig, string host)
        {
            bool https = string.Equals(serverConfig.Protocol, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);
            return https ? $"{Uri.UriSchemeHttps}://{host}:{serverConfig.HttpsPort}" : $"{Uri.UriSchemeHttp}://{host}:{serverConfig.HttpPort}";
        }

        /// <summary>
        /// Healthy only for a success answer; a refused or failed request is unhealthy.
        /// </summary>
        private async Task<bool> IsHealthy(string url, string webAdaptorId)
        {
            try
            {
                // The explicit id replaces whatever id header the flow has set.
                using var response = await Send(HttpMethod.Get, url, null, webAdaptorId);
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                LOGGER.LogDebug(ex, url);
                return false;
            }
        }

        private async Task<(T, HttpStatusCode)> Read<T>(HttpMethod method, string url, string postData) where T : class
        {
            // The response is disposed once the body has been read.
            using var response = await Send(method, url, postData, null);
            string body = await response.Content.ReadAsStringAsync();
            object result = typeof(T) == typeof(JObject) ? JObject.Parse(body) : body;
            return ((T)result, response.StatusCode);
        }

        private static Task<HttpResponseMessage> Send(HttpMethod method, string url, string postData, string webAdaptorId)
        {
            var request = new HttpRequestMessage(method, url);
            if (postData != null)
            {
                request.Content = new StringContent(postData, Encoding.UTF8, WebAdaptorConstants.MEDIA_TYPE_FORM);
            }
            foreach (var header in s_headers.Value ?? new Dictionary<string, string>())
            {
                // Added without validation, so values the typed header parsers would reject still
                // go out.
                request.Headers.TryAddWithoutValidation(header.Key, header.Value);
            }
            if (webAdaptorId != null)
            {
                // Removed first so the explicit id replaces a flow header of the same name instead
                // of being added as a second value.
                request.Headers.Remove(WebAdaptorConstants.WEBADAPTORID);
                request.Headers.TryAddWithoutValidation(WebAdaptorConstants.WEBADAPTORID, webAdaptorId);
            }
            // Only scheme, host and path are logged; the query, which can carry a token, is left
            // out.
            LOGGER.LogDebug("{Method} {Url}", method, new Uri(url).GetLeftPart(UriPartial.Path));
            return s_client.SendAsync(request);
        }
    }
}
