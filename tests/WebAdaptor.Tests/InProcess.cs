using System.Net;
using System.Security.Cryptography;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace WebAdaptor.Tests
{
    /// <summary>
    /// The program's own classes, joined as Program joins them, for the tests of their rules.
    /// </summary>
    internal static class InProcess
    {
        /// <summary>
        /// Uses default localization options and discards all logging.
        /// </summary>
        internal static readonly IStringLocalizerFactory Localizers = new ResourceManagerStringLocalizerFactory(Options.Create(new LocalizationOptions()), NullLoggerFactory.Instance);

        internal static WebAdaptorConfigurationService ConfigurationService(string configFile, IWebAdaptorHttpUtil httpUtil = null)
        {
            return new WebAdaptorConfigurationService(httpUtil ?? new WebAdaptorHttpUtil(), Localizers) { ConfigFilePath = configFile };
        }

        /// <summary>
        /// A configuration service whose adaptor the registration manager has registered with the
        /// component at the given URL.
        /// </summary>
        internal static WebAdaptorConfigurationService Registered(string component, string url)
        {
            // The service and the manager share one HTTP utility, matching how Program joins them.
            var httpUtil = new WebAdaptorHttpUtil();
            var configurationService = ConfigurationService(RunningProgram.TempFile("WebAdaptor.config"), httpUtil);
            using var rsa = RSA.Create(2048);
            var request = new WARequest { _componentStr = component, _component = component.ToWASupportedComponent(), _componentUrl = url, _username = "admin", _password = "admin1234", _privateKey = rsa.ExportParameters(true) };
            new WebAdaptorRegistrationManager(configurationService, httpUtil, Localizers).Register(request, Request(RunningProgram.AdaptorHttp));
            return configurationService;
        }

        /// <summary>
        /// A request that came to the adaptor at the given URL.
        /// </summary>
        internal static HttpContext Request(string url)
        {
            var uri = new Uri(url);
            var context = new DefaultHttpContext();
            context.Request.Scheme = uri.Scheme;
            context.Request.Host = new HostString(uri.Authority);
            context.Request.PathBase = uri.AbsolutePath;
            return context;
        }
    }

    /// <summary>
    /// Answers the adaptor's requests from a script, for replies that the stand-in never gives:
    /// the reply of the first URL part that the URL holds.
    /// </summary>
    internal sealed class ScriptedHttpUtil(params (string UrlPart, string Reply)[] script) : IWebAdaptorHttpUtil
    {
        public T SendGetRequest<T>(string requestUrl, out HttpStatusCode statusCode) where T : class => Reply<T>(requestUrl, out statusCode);

        public T SendPostRequest<T>(string requestUrl, string postData, out HttpStatusCode statusCode) where T : class => Reply<T>(requestUrl, out statusCode);

        /// <summary>
        /// These members throw, so a test whose code path reaches them fails loudly instead of
        /// receiving an empty reply.
        /// </summary>
        public HttpResponseMessage SendHeadRequest(string requestUrl) => throw new NotSupportedException();
        public Task<T> SendGetRequestAsync<T>(string requestUrl) where T : class => throw new NotSupportedException();
        public Task<T> SendPostRequestAsync<T>(string requestUrl, string postData) where T : class => throw new NotSupportedException();
        public WASupportedComponent GetServerFunction(WebAdaptorConfig config, string host) => throw new NotSupportedException();
        public Task<bool> IsServerMachineHealthy(WebAdaptorConfig config, string host) => throw new NotSupportedException();
        public Task<bool> IsPortalMachineHealthy(WebAdaptorConfig config, string host) => throw new NotSupportedException();
        public Task<bool> IsWorkflowManagerHealthy(WebAdaptorConfig config, string host) => throw new NotSupportedException();
        /// <summary>
        /// Headers are ignored, so a test cannot check what the code under test set.
        /// </summary>
        public void SetHeaders(IEnumerable<KeyValuePair<string, string>> headers) { }
        public void RemoveHeaders(IEnumerable<string> headers) { }

        private T Reply<T>(string url, out HttpStatusCode statusCode) where T : class
        {
            statusCode = HttpStatusCode.OK;
            // Steps are tried in order and the first match wins, so a more specific URL part must
            // come before a general one; a URL that matches no step throws
            // InvalidOperationException.
            string reply = script.First(step => url.Contains(step.UrlPart)).Reply;
            // A JObject request gets the parsed reply and a string request gets the raw text; any
            // other T comes back as null.
            return typeof(T) == typeof(JObject) ? JObject.Parse(reply) as T : reply as T;
        }
    }
}
