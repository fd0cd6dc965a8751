/*
 * Proxies incoming ASP.NET Core requests to a back-end server node and relays the reply to the
 * client. ProcessRequest checks registration and redirects an empty path to a landing page. It
 * then loops: ConstructRequestUrlFromWebAdaptorToAGS picks a node and builds the target URL, and
 * HandleRequest clones the body, copies headers with TransferRequestHeadersForHttpClient, sends
 * through one static HttpClient, applies TransferResponseHeadersForHttpClient and copies the body.
 * A failed attempt moves to the next node until the node count is used up or the response has
 * started. Localizers and the client are static, set by the first instance; the chunked and stream
 * flags belong to each instance.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Resources;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Serilog;
using Serilog.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation
{
    /// <summary>
    /// Represents a class that handles proxying the request from the Web Adaptor clients to the proper ArcGIS Server.
    /// </summary>
    public class WebAdaptorRequestManager : IWebAdaptorRequestManager, IWebAdaptorPortalRequestManager
    {

        /// <summary>
        /// The instance of logger used to log messages to logger database.
        /// </summary>
        private static readonly Microsoft.Extensions.Logging.ILogger LOGGER = new SerilogLoggerFactory().CreateLogger<WebAdaptorRequestManager>();

        /// <summary>
        /// The instance of resource file used to retrieve log messages from.
        /// </summary>
        private static IStringLocalizer s_logsLocalizer = null;

        /// <summary>
        /// The instance of resource file used to retrieve from.
        /// </summary>
        private static IStringLocalizer s_localizer = null;

        /// <summary>
        /// private flag to indicate that the Webadaptor is running for the first time.
        /// </summary>
        private static bool s_isStartup = true;

        /// <summary>
        /// Flag to check Chunked response to process
        /// </summary>
        private bool isChunkedResponse;
        /// <summary>
        /// Set by TransferResponseHeadersForHttpClient when the server sends the stream-response
        /// header with the exact value "true"; together with isChunkedResponse it selects the
        /// piece-by-piece copy in HandleRequest. Neither flag is cleared anywhere in this class, so
        /// once set on an instance it stays set for later attempts made through that instance.
        /// </summary>
        private bool isEsriStreamHeaderReceived;

        /// <summary>
        /// Private configuration service reference.
        /// </summary>
        private readonly IWebAdaptorConfigurationService _configurationService;

        /// <summary>
        /// Private role manager reference.
        /// </summary>
        private readonly IWebAdaptorRoleManager _roles;

        /// <summary>
        /// Private reference to the Web Adaptor's configuration
        /// </summary>
        private readonly Data.WebAdaptorConfig _config;

        /// <summary>
        /// The registration that requests go to: the portal's for the portal request manager,
        /// else the server-type component's.
        /// </summary>
        private readonly Data.WebAdaptorServerConfig _serverConfig;

        /// <summary>
        /// Whether this manager serves the portal.
        /// </summary>
        private readonly bool _isPortal;

        /// <summary>
        /// The component the Web Adaptor is configured for.
        /// </summary>
        readonly Data.WASupportedComponent _component;

        /// <summary>
        /// Shared client used to send the requests to the server.
        /// </summary>
        static HttpClient serverclient;

        /// <summary>
        /// Constructor of WebAdaptorRequestManager 
        /// </summary>
        /// <param name="factory">The StringLocalizerFactory to pull in all resources</param>
        /// <param name="configurationService">The Web Adaptor Configuration Service</param>
        /// <param name="auth">The Authentication service</param>
        /// <param name="clientFactory">The factory creating the client used to reach the server</param>
        /// <param name="isPortal">Whether the requests go to the portal</param>
        public WebAdaptorRequestManager(IStringLocalizerFactory factory, IWebAdaptorConfigurationService configurationService, IWebAdaptorRoleManager auth, IHttpClientFactory clientFactory, bool isPortal = false)
        {
            // The localizers and the HttpClient are static, so only the first constructed instance
            // builds them; every later instance reuses what that one created, including the named
            // client from the first instance's factory.
            if (s_isStartup)
            {
                // The resource types are used only for their assembly's simple name, which the
                // localizer factory takes as the location argument alongside the base resource
                // name.
                Type resource = typeof(WebAdaptorResource);
                Type resourcelog = typeof(WebAdaptorLogsResource);
                AssemblyName nameResource = new(resource.GetTypeInfo().Assembly.FullName);
                AssemblyName nameResourceLog = new(resourcelog.GetTypeInfo().Assembly.FullName);
                s_localizer = factory.Create("WebAdaptorResource", nameResource.Name);
                s_logsLocalizer = factory.Create("WebAdaptorLogsResource", nameResourceLog.Name);
                // The client named "webadaptor" is taken from the factory once and kept for the
                // life of the process, so whatever handler settings are registered under that name
                // apply to every proxied request.
                serverclient = clientFactory.CreateClient("webadaptor");
                // Cleared only after all setup above has run, so an exception during setup leaves
                // the flag set and the next construction tries the whole setup again.
                s_isStartup = false;
            }

            _configurationService = configurationService;
            _roles = auth;
            // The configuration is read once per instance; changes made to it after construction
            // are not seen by this manager.
            _config = _configurationService.GetCurrentConfig();
            _isPortal = isPortal;
            // This choice decides which registration supplies the nodes, ports, protocol,
            // identifier, component and encryption used for every request this instance sends.
            _serverConfig = isPortal ? _config.PortalConfigurations : _config.ServerConfigurations;

            // Read by ProcessRequest to choose the monitor landing page for an empty path.
            _component = _serverConfig.ComponentID;

        }

        /// <summary>
        /// Processes the proxy request, and dispatches it to appropriate handler for processing the requests
        /// </summary>
        /// <param name="context"></param>
        /// <param name="userPrincipalName"></param>
        /// <returns> void object.</returns>
        public async Task ProcessRequest(HttpContext context, string userPrincipalName)
        {
            // Add a check to see if the server configuration has been completed yet. If it has not have there be a difference in type and
            // wording with the message
            if (!_configurationService.IsWebAdaptorRegistered())
            {
                // An unregistered adaptor fails every request before any path handling, so even
                // the landing-page redirect below needs a completed registration.
                throw new Exception(s_localizer["wa_server_not_configured_status"]);
            }
            else
            {
                // The final UriComponent may be '/'. If so, ignore actual target server context path
                string requestPath = context.Request.Path.ToUriComponent().TrimEnd(WebAdaptorConstants.URL_SEPARATOR);

                // Trailing separators were trimmed above, so both an empty path and "/" land here
                // and get a redirect instead of being proxied.
                if (requestPath == string.Empty)
                {
                    string pathBase = context.Request.PathBase.ToUriComponent();
                    // Landing page order: the monitor component goes to /monitor, otherwise /home
                    // whenever a portal identifier is registered, otherwise /rest/services. The
                    // portal identifier is read from the portal registration even when this
                    // manager serves the server.
                    if (_component == Data.WASupportedComponent.ArcGISMonitor)
                    {
                        context.Response.Redirect(pathBase + "/monitor");
                    }
                    else if (!string.IsNullOrEmpty(_config.PortalConfigurations.WaId))
                    {
                        context.Response.Redirect(pathBase + "/home");
                    }
                    else
                    {
                        context.Response.Redirect(pathBase + "/rest/services");
                    }
                    // No node is chosen and nothing is sent to a server for the landing redirect.
                    return;
                }

                // Counts attempts; the loop ends once it reaches the number of configured nodes,
                // so three nodes allow at most three attempts, and the do-while always makes at
                // least one.
                int executionCount = 0;
                // webadaptor calls a single server node per attempt; a retry goes to the next one
                string requestUrlFromWebadaptor = ConstructRequestUrlFromWebAdaptorToAGS(context);
                // The first lookup runs outside the loop, so a missing node throws the
                // configuration message at once and an exception from the lookup itself propagates
                // without any retry.
                if( string.IsNullOrEmpty(requestUrlFromWebadaptor))
                    throw new Exception(s_localizer["wa_no_server_nodes"]);
                bool success;
                do
                {
                    try
                    {
                        // Later attempts build a fresh URL, which asks the configuration service
                        // for its next node instead of reusing the one that failed.
                        if (executionCount > 0)
                            requestUrlFromWebadaptor = ConstructRequestUrlFromWebAdaptorToAGS(context);
                        executionCount++;
                        if (!string.IsNullOrEmpty(requestUrlFromWebadaptor))
                        {
                            await HandleRequest(context, new UriBuilder(requestUrlFromWebadaptor), userPrincipalName);
                        }
                        // An empty URL on a retry counts as a failed attempt and nothing is sent.
                        success = !string.IsNullOrEmpty(requestUrlFromWebadaptor);
                    }
                    catch (Exception ex)
                    {
                        // Any exception from URL building, sending or relaying is logged and
                        // absorbed here so the loop can try another node.
                        success = false;
                        if (ex != null)
                        {
                            LOGGER.LogError(ex.Message);
                            LOGGER.LogError(ex.Source);
                            LOGGER.LogError(ex.StackTrace);
                        }
                    }
                } while (!success && executionCount < _serverConfig.Nodes.Count && !context.Response.HasStarted);

                // The loop also stops once the response has started, because headers already sent
                // cannot be replaced by another node's reply; a failure still ends in this
                // exception.
                if (!success)
                {
                    throw new Exception(s_logsLocalizer["wa_logging_send_request_error"]);
                }
            }

        }

        /// <summary>
        /// Handles the proxy request to the proper ArcGIS server
        /// </summary>
        /// <param name="context"></param>
        /// <param name="requestUriFromWebadaptor"></param>
        /// <param name="userPrincipalName"></param>
        /// <returns> void object.</returns>
        private async Task HandleRequest(HttpContext context, UriBuilder requestUriFromWebadaptor,string userPrincipalName)
        {
            // Assigned only by the redirect branch of the WebException handler; kept so the
            // finally block can release it.
            HttpWebResponse responseToWebadaptor = null;
            HttpResponseMessage httpResponse = null;

            //  Set up the headers to be passed onto the ArcGIS Server.
            string m_remoteUser = _isPortal ? _roles.GetRemoteUserStringForPortal(context, userPrincipalName) : _roles.GetRemoteUserString(context, userPrincipalName);
            HttpRequest inhttpRequest = context.Request;
            // Workflow manager requests coming in over https are sent to its https port.
            if (requestUriFromWebadaptor != null && requestUriFromWebadaptor.ToString().Contains("/workflow/") && inhttpRequest.IsHttps)
            {
                string getpath = requestUriFromWebadaptor.Path;
                if (getpath != null)
                {
                    string[] splitpath = getpath.Split('/');
                    if (splitpath != null && splitpath.Length > 2)
                    {
                        // Workflow rewrite example: the path /arcgis/workflow/jobs splits into "",
                        // "arcgis", "workflow", "jobs"; the third entry is workflow, so the path
                        // is cut at the separator searched from index 1, giving /workflow/jobs,
                        // and the URL is rebuilt as https on the workflow manager's HTTPS port
                        // with the original query kept.
                        if (splitpath[2] == "workflow")
                        {
                            string getpathcur = getpath.Substring(getpath.IndexOf(WebAdaptorConstants.URL_SEPARATOR_STRING, 1));
                            // The host of the chosen node is kept; only the scheme, the port and
                            // the leading path segment change.
                            string requestUriFromWebadaptorCur = "https://" + requestUriFromWebadaptor.Host + WebAdaptorConstants.COLON + WebAdaptorConstants.DEFAULT_WORKFLOWMANAGER_SERVER_HTTPS_PORT + getpathcur + requestUriFromWebadaptor.Query;
                            requestUriFromWebadaptor = new UriBuilder(requestUriFromWebadaptorCur);
                        }
                    }
                }
            }
            // log the proxy url 
            LOGGER.LogDebug(s_localizer["wa_logging_proxy_url"]+requestUriFromWebadaptor.Uri.GetLeftPart(UriPartial.Path));
            // values needed by helper functions.
            int m_adaptorPortNumber = context.Connection.LocalPort;
            // Host and port are those the client used to reach this adaptor; they feed the
            // forwarded-context header and the rewriting of redirect locations.
            string m_adaptorHostName = context.Request.Host.Host;
            // The adaptor's own path base without its leading slash, for example "gis" for "/gis";
            // used for the forwarded URL base and to replace the first segment of redirect
            // locations.
            string m_applicationPath = context.Request.PathBase.ToString().TrimStart('/');
            // socket buffer for read write stream
            byte[] buffer = new byte[WebAdaptorConstants.BUFFER_SIZE];
            // Shared by the request-body copy and the error-body copy further down.
            int read = 0;
            // work around filling in the httpwebRequest

            MemoryStream memoryStream = null;
            // Stays null for methods other than POST, PUT and PATCH, so those requests go out with
            // no content and none of the content headers below are set.
            HttpContent dataToYourEndpointAsHttpContent = null;
            if (inhttpRequest.Method == "POST" || inhttpRequest.Method == "PUT" || inhttpRequest.Method == "PATCH")
            {
                // Create memory stream object. POST/PUT method contains the message body. 
                // In this case the input request have both stream and body so it can read bytes directly 
                // thereby it will hand Transfer-Encoding value : 'chunked' 
                memoryStream = new MemoryStream();
                // Each attempt reads the body from its start.
                inhttpRequest.EnableBuffering();
                // Buffering makes the body seekable, and rewinding to zero lets a retry on another
                // node resend the whole body after an earlier attempt already read it to the end.
                // The read below is synchronous.
                inhttpRequest.Body.Position = 0;
                // The whole body is held in memory, then copied again by ToArray, before anything
                // is sent, so each attempt costs the full upload size in memory.
                using (BinaryWriter writer = new BinaryWriter(memoryStream))
                {
                    // Read in inputstream to clone the remote stream
                    while ((read = inhttpRequest.Body.Read(buffer, 0, WebAdaptorConstants.BUFFER_SIZE)) > 0)
                    {
                        writer.Write(buffer, 0, read);
                    }
                }
                // Wrap the cloned bytes as the content of the request to the server
                dataToYourEndpointAsHttpContent = new ByteArrayContent(memoryStream.ToArray());
            }
            
            // The target URI comes from the builder after any workflow rewrite; the content is
            // null for bodiless methods.
            HttpRequestMessage httpRequest = new(WebAdaptorUtil.GetHttpMethod(inhttpRequest.Method), requestUriFromWebadaptor.Uri)
            {
                Content = dataToYourEndpointAsHttpContent
            };
            // Only the notebook component turns PATCH into POST; the body already attached to the
            // message is still sent, and the override header carries the real method to the
            // server.
            if (string.Equals(inhttpRequest.Method, "PATCH") && _serverConfig.ComponentID == Data.WASupportedComponent.NotebookServer)
            {
                // when notebook server webadaptor is behind f5, F5 is removing PATCH method from request
                // this is done to facilitate uploading the large file like 3GB+ as websocket is not supported in ANB currently. 
                // the f5 PATCH handler code will covert the POST request with X-HTTP-Method-Override header value as PATCH
                httpRequest.Method = HttpMethod.Post;
                httpRequest.Headers.TryAddWithoutValidation("X-HTTP-Method-Override", "PATCH");
            }
            // Request headers are copied once the message and method are final; the content
            // headers are filled in separately below, because this helper skips Content-Type and
            // Content-Length.
            TransferRequestHeadersForHttpClient(httpRequest, context, inhttpRequest, m_applicationPath, m_remoteUser,
                    m_adaptorHostName, m_adaptorPortNumber);

            // Set only in the streaming branch and closed in the finally block.
            Stream streamFromServerResponse = null;

            try
            {
                try
                {
                    // Send request and load response.
                    if (inhttpRequest.Method == "POST" || inhttpRequest.Method == "PUT" || inhttpRequest.Method == "PATCH")
                    {
                        // The same method test as above guarantees the content object exists here.
                        // A Content-Length that is not a number makes Convert.ToInt64 throw, which
                        // ends this attempt and is caught by the retry loop in ProcessRequest.
                        string contentLength = inhttpRequest.Headers[WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONTENT_LENGTH];
                        string contentType = inhttpRequest.Headers[WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONTENT_TYPE];
                        string contentEncoding = inhttpRequest.Headers[WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONTENT_ENCODING];
                        if (!string.IsNullOrEmpty(contentLength))
                            dataToYourEndpointAsHttpContent.Headers.ContentLength = Convert.ToInt64(contentLength);

                        if (!string.IsNullOrEmpty(contentType))
                            dataToYourEndpointAsHttpContent.Headers.TryAddWithoutValidation("Content-Type", contentType);
                        if (!string.IsNullOrEmpty(contentEncoding))
                            dataToYourEndpointAsHttpContent.Headers.TryAddWithoutValidation("Content-Encoding", contentEncoding);
                    }
                    // Start and stop times are formatted with the en-US culture so debug lines
                    // read the same whatever the host culture is.
                    DateTime requestStartTime = DateTime.Now;
                    string cultureName = "en-US";
                    CultureInfo culture = new(cultureName);
                    // Log the request timing
                    LOGGER.LogDebug("Request Url : {0} ,  Request Start time {1}: {2}", httpRequest.RequestUri.GetLeftPart(UriPartial.Path), cultureName, requestStartTime.ToString(culture));
                    // ResponseHeadersRead returns as soon as headers arrive and leaves the body
                    // unread, so it can be relayed while it arrives instead of being buffered
                    // first. A connection failure throws HttpRequestException, which neither
                    // handler here catches, so it reaches ProcessRequest.
                    httpResponse = await serverclient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead);
                    DateTime requestStopTime = DateTime.Now;
                    LOGGER.LogDebug("Request Url : {0} ,  Request Stop time {1}: {2}", httpRequest.RequestUri.GetLeftPart(UriPartial.Path), cultureName, requestStopTime.ToString(culture));
                    // Must run before any body is written: it sets the status code and the
                    // headers, and it sets the two flags tested on the next line.
                    TransferResponseHeadersForHttpClient(context, httpResponse, requestUriFromWebadaptor, m_applicationPath,
                        m_adaptorHostName, m_adaptorPortNumber);
                    // A reply carrying both Transfer-Encoding and the stream header "true" is read
                    // in BUFFER_SIZE pieces, and each piece is written straight to the response
                    // pipe so the client sees data as the server produces it; every other reply
                    // goes through CopyToAsync.
                    if (isChunkedResponse && isEsriStreamHeaderReceived)
                    {
                        // The pipe writer is wrapped as a stream so the synchronous loop below can
                        // write into it.
                        var bodyFeature = context.Response.BodyWriter.AsStream();
                        read = 0;
                        byte[] buffersize = new byte[WebAdaptorConstants.BUFFER_SIZE];
                        using (bodyFeature)
                        {
                            var cancellationToken = context.RequestAborted;
                            if (streamFromServerResponse == null)
                                streamFromServerResponse = httpResponse.Content.ReadAsStream();
                            while ((read = streamFromServerResponse.Read(buffersize, 0, WebAdaptorConstants.BUFFER_SIZE)) > 0)
                            {
                                // A client disconnect stops the loop between pieces; the piece
                                // just read is then not written.
                                if (cancellationToken.IsCancellationRequested)
                                    break;
                                bodyFeature.Write(buffersize, 0, read);
                            }
                        }
                    }
                    else
                        await httpResponse.Content.CopyToAsync(context.Response.Body);
                }
                catch (WebException we)
                {
                    // A message naming status 301, 302, 303 or 304 keeps the exception's response
                    // for disposal and ends the attempt normally; any other WebException is logged
                    // and rethrown to the outer handler.
                    if (we.Message.Contains("301") || we.Message.Contains("302") || we.Message.Contains("303") || we.Message.Contains("304"))
                    {
                        /** Handle cases where:
                         * Error code 301 = Moved Permanently
                         * Error code 302 = Redirect or Moved Temporarily (HTTP HttpStatusCode.Found or HttpStatusCode.RedirectMethod or HttpStatusCode.Moved)
                         * Error code 303 = See Other
                         * Error code 304 = Not Modified
                        */
                        responseToWebadaptor = (HttpWebResponse)we.Response;
                    }
                    else
                    {
                        if (we != null)
                        {
                            LOGGER.LogError(we.Message);
                            LOGGER.LogError(we.Source);
                            LOGGER.LogError(we.StackTrace);
                        }
                        throw;
                    }
                }
            }
            catch (System.Net.WebException exc)
            {
                if (exc != null)
                {
                    LOGGER.LogError(exc.Message);
                    LOGGER.LogError(exc.Source);
                    LOGGER.LogError(exc.StackTrace);
                }
                TransferResponseHeadersForHttpClient(context, httpResponse, requestUriFromWebadaptor, m_applicationPath,
                    m_adaptorHostName, m_adaptorPortNumber);
                // The error body from the exception's response is copied to the client, the status
                // is set to 500 and the exception is rethrown, so the retry loop in ProcessRequest
                // records the attempt as failed.
                using (Stream stream = exc.Response.GetResponseStream())
                {
                    while ((read = stream.Read(buffer, 0, WebAdaptorConstants.BUFFER_SIZE)) > 0)
                        context.Response.Body.Write(buffer, 0, read);
                    context.Response.StatusCode = 500;
                    throw;
                }
            }
            finally
            {
                // Releases everything created for this attempt, whether it finished or threw, so a
                // retry starts with fresh objects; the client's request body stays open for that
                // retry.
                if (responseToWebadaptor != null)
                {
                    responseToWebadaptor.Close();
                    responseToWebadaptor.Dispose();
                }
                if (httpResponse != null)
                {
                    httpResponse.Dispose();
                }
                if (streamFromServerResponse != null)
                {
                    streamFromServerResponse.Close();
                }
                if (dataToYourEndpointAsHttpContent != null)
                {
                    dataToYourEndpointAsHttpContent.Dispose();
                }
                if (memoryStream != null)
                {
                    memoryStream.Close();
                    memoryStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Transfers the request headers from the client's request to the ArcGIS Server request
        /// </summary>
        /// <param name="httpRequest">The request which will go to ArcGIS Server.</param>
        /// <param name="httpContext">The incoming HttpContext To read the</param>
        /// <param name="srcRequest">The incoming request.</param>
        /// <param name="m_applicationPath">The application path instance as defined in config.properties file.</param>
        /// <param name="m_remoteUser">The remote user instance.</param>
        /// <param name="m_adaptorHostName">The host name from the url.</param>
        /// <param name="m_adaptorPortNumber">The port number from the url.</param>
        /// <returns> void object.</returns>
        private void TransferRequestHeadersForHttpClient(HttpRequestMessage httpRequest, HttpContext httpContext, HttpRequest srcRequest, string m_applicationPath, string m_remoteUser, string m_adaptorHostName, int m_adaptorPortNumber)
        {
            // Header names are matched by a case-sensitive switch, so each case fires only for the
            // exact spelling of its constant. Each value is read as one string, so several values
            // for one header arrive joined by commas.
            ICollection<string> headers = srcRequest.Headers.Keys;
            // Referer, If-Modified-Since and Transfer-Encoding are gathered during the loop and
            // applied after it through typed properties or a single add.
            string referingURL = string.Empty;
            DateTime? ifModifiedSince = null;
            string transferEncoding = string.Empty;

            foreach (var inheader in headers)
            {
                string value = srcRequest.Headers[inheader];

                switch (inheader)
                {
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_REFERER:
                        referingURL = value;
                        break;
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_IF_MODIFIED_SINCE:
                        try
                        {
                            // An If-Modified-Since that does not parse is dropped instead of being
                            // forwarded; a parsed one becomes the typed header after the loop.
                            if (DateTime.TryParse(value, out var timeStamp))
                            {
                                ifModifiedSince = timeStamp;
                            }
                        }
                        catch { }

                        break;
                    case WebAdaptorConstants.TRANSFER_ENCODING:
                        transferEncoding = value;
                        break;
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_DATE:
                        try
                        {
                            // Date is set through the typed property only when it parses; an
                            // unparsable value is not forwarded.
                            if (DateTime.TryParse(value, out var dt))
                            {
                                httpRequest.Headers.Date = dt;
                            }
                        }
                        catch { }
                        break;
                    // Request Header Name : Range
                    // Format : "bytes=0-100" or "bytes=0--1" ([bytesFrom]-[bytesTo]) which means "bytesFrom" to "end of file"/"bytesTo" bytes,
                    // or "bytes=-100", the last 100 bytes
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_RANGE:
                        /** Handles scenario where hosted feature hosted over webadaptor 
                         * serves the vector tiles data (Accept-Encoding == gzip) 
                         * with HTTP 206 Partial Content
                         */
                        if (value.ToLower().StartsWith(WebAdaptorConstants.HTTP_HEADER_BYTES))
                        {
                            // Range examples: "bytes=0-100" yields 0 to 100; "bytes=500-" leaves
                            // the second group empty and yields 500 with no end; "bytes=-100"
                            // fails on the first group and yields a suffix of the last 100 bytes.
                            // Only the first range of a multi-range value is read, a value with
                            // neither number sets nothing, and a start above the end makes
                            // RangeHeaderValue throw, ending the attempt.
                            Match range = Regex.Match(value, @"bytes=(\d*)-(\d*)");
                            if (range.Groups.Count > 1)
                            {
                                long bytesFrom;

                                if (long.TryParse(range.Groups[1].Value, out bytesFrom))
                                {
                                    long bytesTo;
                                    if (range.Groups.Count > 2)
                                    {
                                        if (long.TryParse(range.Groups[2].Value, out bytesTo))
                                        {
                                            RangeHeaderValue rangeValue = new(bytesFrom, bytesTo);
                                            httpRequest.Headers.Range = rangeValue;
                                        }
                                        else
                                        {
                                            httpRequest.Headers.Range = new RangeHeaderValue(bytesFrom, null);
                                        }

                                    }
                                    else
                                    {
                                        httpRequest.Headers.Range = new RangeHeaderValue(bytesFrom, null);
                                    }
                                }
                                else if (long.TryParse(range.Groups[2].Value, out long suffixLength))
                                {
                                    httpRequest.Headers.Range = new RangeHeaderValue(null, suffixLength);
                                }
                            }
                        }
                        break;
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_IF_NONE_MATCH:
                        // If-None-Match is added without validation so entity-tag lists reach the
                        // server as the client sent them.
                        httpRequest.Headers.TryAddWithoutValidation(inheader, value);
                        break; 
                    // In case the server follows HTTP 1.1, don't copy certain headers.
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONNECTION:
                        break;
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_KEEPALIVE:
                        break;
                    // Content-Type and Content-Length are not accepted on HttpClient request
                    // headers; HandleRequest sets them on the content object instead.
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONTENT_TYPE:
                        break;
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONTENT_LENGTH:
                        break;
                    // Host is not copied; HttpClient derives it from the target URI, so the server
                    // sees the node's host name, and the client-facing host travels in the
                    // forwarded-context header instead.
                    case "Host":
                        break;
                    case "Expect":
                        // Setting this header results in lockup waiting for ExpectContinue bit to be set, which may never occur.
                        break;
                    default:
                        // Every other header, cookies and authorization included, passes through
                        // unvalidated; a name HttpClient reserves for content, such as
                        // Content-Encoding, is rejected by TryAddWithoutValidation and is set on
                        // the content in HandleRequest.
                        httpRequest.Headers.TryAddWithoutValidation(inheader, value);
                        break;
                }
            }

            // The Referer header is used to validate portal items. The value points to the client URL, not the actual URL
            // used in the Web Adaptor.
            if (!string.IsNullOrEmpty(referingURL))
            {
                // Added after the loop so the value gathered above is sent once, unchanged from
                // the client's request.
                httpRequest.Headers.TryAddWithoutValidation(WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_REFERER, referingURL);
            }

            if (ifModifiedSince != null)
            {
                httpRequest.Headers.IfModifiedSince = ifModifiedSince;
            }

            if (!string.IsNullOrEmpty(transferEncoding))
            {
                string trans = transferEncoding.Trim().ToLower();
                // Only a chunked Transfer-Encoding is reproduced, through the typed flag; any
                // other value is not forwarded.
                if (trans == WebAdaptorConstants.COMMON_CHUNKED)
                {
                    httpRequest.Headers.TransferEncodingChunked = true;
                }
            }

            // Host string example: plain HTTP on the default HTTP port gives just the host name,
            // while HTTPS on port 8443 gives host:8443; the port is appended only when it differs
            // from the default constant for the client's scheme.
            string hostURL;

            if (!srcRequest.IsHttps)
            {
                hostURL = m_adaptorPortNumber == WebAdaptorConstants.DEFAULTPORT_HTTP ? m_adaptorHostName : m_adaptorHostName + WebAdaptorConstants.COLON
                            + m_adaptorPortNumber;
            }
            else if (srcRequest.IsHttps)
            {
                hostURL = m_adaptorPortNumber == WebAdaptorConstants.DEFAULTPORT_HTTPS ? m_adaptorHostName : m_adaptorHostName + WebAdaptorConstants.COLON
                            + m_adaptorPortNumber;
            }
            else
            {
                hostURL = m_adaptorHostName + WebAdaptorConstants.COLON
                            + m_adaptorPortNumber;
            }

            // X-Forwarded-Url-Base is sent only when the adaptor's path is not arcgis, compared
            // ignoring case; for "/gis" it carries "/gis".
            if (string.Compare(m_applicationPath, "arcgis", true) != 0)
            {
                httpRequest.Headers.TryAddWithoutValidation("X-Forwarded-Url-Base", WebAdaptorConstants.URL_SEPARATOR_STRING + m_applicationPath);
            }
            httpRequest.Headers.TryAddWithoutValidation("X-Forwarded-Request-Context", string.Format("{0}://{1}/{2}", WebAdaptorConstants.HTTPS, hostURL, m_applicationPath));

            // The user identity is sent only when a remote user string exists and forwarding is
            // enabled in configuration, and its value passes through the registration's Encrypt
            // before it is added.
            if (!string.IsNullOrEmpty(m_remoteUser) && ForwardUserIdentity())
            {
                httpRequest.Headers.TryAddWithoutValidation("REMOTE-USER", _serverConfig.Encrypt(m_remoteUser));
            }
            // If the attribute is set, add a new header
            if (!string.IsNullOrEmpty(_serverConfig.WaId))
            {
                // Sent only when the registration holds an identifier.
                httpRequest.Headers.TryAddWithoutValidation("webAdaptorID", _serverConfig.WaId);
            }
            // The connection's remote address only decides whether to look further: when it is
            // known, the REMOTE_ADDR server variable replaces it if the server supplies one.
            // X-Forwarded-For is always added, empty when no address is known.
            string remoteAddress = httpContext.Connection.RemoteIpAddress?.ToString();
            if (!string.IsNullOrEmpty(remoteAddress))
                remoteAddress = httpContext.GetServerVariable("REMOTE_ADDR") ?? remoteAddress;
            httpRequest.Headers.TryAddWithoutValidation("X-Forwarded-For", !string.IsNullOrEmpty(remoteAddress) ? remoteAddress : string.Empty);
        }

        /// <summary>
        /// Transfer response headers from ArcGIS Server to the client. Helper method for proxying the responses.
        /// </summary>
        /// <param name="httpContext">The incoming Httpcontext.</param>
        /// <param name="serverResponse">The response from the ArcGIS Server.</param>
        /// <param name="requestFromWebAdaptor">The request from Web Adaptor to server</param>
        /// <param name="m_applicationPath">The application path instance as defined in config.properties file.</param>
        /// <param name="m_adaptorHostName">The host name from the url.</param>
        /// <param name="m_adaptorPortNumber">The port number from the url.</param>
        /// <returns> void object.</returns>
        private void TransferResponseHeadersForHttpClient(HttpContext httpContext, HttpResponseMessage serverResponse,
            UriBuilder requestFromWebAdaptor, string m_applicationPath, string m_adaptorHostName, int m_adaptorPortNumber)
        {
            HttpResponse outputresponse = httpContext.Response;
            string locationURL = string.Empty;

            // check resource was moved
            if (serverResponse != null && (serverResponse.StatusCode == HttpStatusCode.Found ||
                                            serverResponse.StatusCode == HttpStatusCode.RedirectMethod ||
                                            serverResponse.StatusCode == HttpStatusCode.Moved))
            {
                // Only 301, 302 and 303 replies (Moved, Found, RedirectMethod) get here. A
                // location is rewritten when it is relative or absolute on a port other than the
                // registration's HTTP and HTTPS ports; an absolute location on one of those ports
                // leaves locationURL empty and passes through unchanged.
                UriBuilder redirectLocation = null;
                Uri respLocation = serverResponse.Headers.Location;
                if (respLocation != null)
                {
                    if (!respLocation.IsAbsoluteUri ||
                            (respLocation.Port != _serverConfig.HttpPort &&
                             respLocation.Port != _serverConfig.HttpsPort))
                    {
                        try
                        {
                            if (respLocation.IsAbsoluteUri)
                            {
                                // Absolute locations keep their scheme, path and query but take
                                // the adaptor's host and port.
                                redirectLocation = new UriBuilder(respLocation.AbsoluteUri);
                                redirectLocation.Host = m_adaptorHostName;
                                redirectLocation.Port = m_adaptorPortNumber;
                            }
                            else
                            {
                                // Relative locations are resolved against the request scheme and
                                // the adaptor host and port; if resolving fails, that base with an
                                // empty path is kept.
                                redirectLocation = new UriBuilder(requestFromWebAdaptor.Scheme, m_adaptorHostName, m_adaptorPortNumber);
                                if (Uri.TryCreate(redirectLocation.Uri, respLocation.OriginalString, out var finalRedirectLocation))
                                {
                                    redirectLocation = new UriBuilder(finalRedirectLocation);
                                }
                            }
                        }
                        catch (Exception)
                        {
                            // Any failure above falls back to the scheme, adaptor host and port
                            // with locationURL, which is still empty here, as the path.
                            redirectLocation = new UriBuilder(requestFromWebAdaptor.Scheme, m_adaptorHostName, m_adaptorPortNumber,
                                locationURL);
                        }

                        // Path example: with an application path of gis, /arcgis/rest/services has
                        // its next separator at index 7 and becomes /gis/rest/services; a path
                        // with no second separator, such as /, is left as it is.
                        int pathIndex = redirectLocation.Path.IndexOf('/', 1);
                        if (pathIndex > 0)
                        {
                            redirectLocation.Path = WebAdaptorConstants.URL_SEPARATOR_STRING + m_applicationPath
                                        + redirectLocation.Path.Substring(pathIndex);
                        }

                        // do actual transformation
                        locationURL = redirectLocation.Uri.AbsoluteUri;
                        LOGGER.LogDebug("   Location:" + locationURL);
                    }
                }
            }

            // Get the first Http version from the client request
            string protocol = httpContext.Request.Protocol;

            // Copy all headers from ArcGIS Server to the ArcGIS Web Adaptor headers 
            if (serverResponse != null && serverResponse.Headers != null)
            {
                // The special cases below use each header's first value, while unmatched headers
                // are appended with every value.
                foreach (KeyValuePair<string, IEnumerable<string>> rspheader in serverResponse.Headers)
                {
                    string sHeaderName = rspheader.Key;
                    IEnumerable<string> sHeaderValues = serverResponse.Headers.GetValues(sHeaderName);
                    string sHeaderValue = sHeaderValues.FirstOrDefault();
                    // Skip all headers to be reset by the web server.
                    switch (sHeaderName)
                    {
                        // The rewritten location replaces the server's when one was built;
                        // otherwise the server's value is copied as sent.
                        case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_LOCATION:
                            if (!string.IsNullOrEmpty(locationURL))
                            {
                                outputresponse.Headers.Add(WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_LOCATION, locationURL);
                            }
                            else
                            {
                                outputresponse.Headers.Add(WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_LOCATION, sHeaderValue);
                            }

                            break;
                        // In the event of an HTTP 1.1 request, the Keep-Alive header could be copied and only revealed to the WEb Browser.
                        case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_KEEPALIVE:
                            // Keep-Alive and Connection are copied only when the client itself
                            // spoke HTTP/1.1.
                            if (protocol == WebAdaptorConstants.HTTP_PROTOCOL1_1)
                            {
                                outputresponse.Headers.Add(WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_KEEPALIVE, sHeaderValue);
                            }
                            else
                            {
                                //request made is other than HTTP1.1
                                //do not copy the header
                            }

                            break;
                        case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONNECTION:
                            if (protocol == WebAdaptorConstants.HTTP_PROTOCOL1_1)
                            {
                                outputresponse.Headers.Add(WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONNECTION, sHeaderValue);
                            }
                            else
                            {
                                //request made is other than HTTP1.1
                                //do not copy the header
                            }
                            break;
                        // Copy the remote server's Content-Length.
                        case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONTENT_LENGTH:
                            // long.Parse throws on a non-numeric length, which ends the attempt
                            // before any body is written.
                            long contentLen = long.Parse(sHeaderValue);
                            outputresponse.Headers.Add(WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONTENT_LENGTH, sHeaderValue);
                            break;
                        // Copy the content type and stop buffering binary downloads.
                        case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONTENT_TYPE:
                            // The content type goes through the typed property; zip, NetCDF and
                            // octet-stream replies also turn off response buffering so large
                            // downloads flow through instead of piling up in memory.
                            outputresponse.ContentType = sHeaderValue;

                            switch (sHeaderValue)
                            {
                                case WebAdaptorConstants.HTTP_HEADER_APPLICATION_ZIP:
                                    var httpBufferingFeatureZip = httpContext.Features.Get<IHttpResponseBodyFeature>();
                                    if (httpBufferingFeatureZip != null)
                                    {
                                        httpBufferingFeatureZip.DisableBuffering();
                                    }
                                    break;
                                case WebAdaptorConstants.HTTP_HEADER_APPLICATION_NETCDF:
                                    var httpBufferingFeatureNetCDF = httpContext.Features.Get<IHttpResponseBodyFeature>();
                                    if (httpBufferingFeatureNetCDF != null)
                                    {
                                        httpBufferingFeatureNetCDF.DisableBuffering();
                                    }
                                    break;
                                case "application/octet-stream":
                                    var httpBufferingFeatureBinary = httpContext.Features.Get<IHttpResponseBodyFeature>();
                                    if (httpBufferingFeatureBinary != null)
                                    {
                                        httpBufferingFeatureBinary.DisableBuffering();
                                    }
                                    break;
                                default:
                                    break;
                            }
                            break;
                        // Sets the cache policy of the response from the server's cache control header.
                        case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CACHE_CONTROL:
                            // The cache policy of the response is derived from the server's
                            // Cache-Control value by the shared helper instead of copying the
                            // header.
                            WebAdaptorUtil.ConfigureCachePolicy(outputresponse, sHeaderValue);
                            break;
                        case WebAdaptorConstants.TRANSFER_ENCODING:
                            // Transfer-Encoding is not copied, since the hosting server frames the
                            // response itself; the flag only chooses the copy loop in
                            // HandleRequest.
                            isChunkedResponse = true;
                            break;
                        case WebAdaptorConstants.DISPOSITION:
                            // The disposition header is copied and buffering is turned off,
                            // treating the reply as a download.
                            outputresponse.Headers.Add(sHeaderName, sHeaderValue);
                            var httpBufferingFeature = httpContext.Features.Get<IHttpResponseBodyFeature>();
                            if (httpBufferingFeature != null)
                            {
                                httpBufferingFeature.DisableBuffering();
                            }
                            break;
                        case WebAdaptorConstants.X_ESRI_STREAM_RESPONSE:
                            // Only the exact lowercase string "true" sets the flag.
                            if (sHeaderValue.Equals("true"))
                                isEsriStreamHeaderReceived = true;
                            break;
                        default:
                            // Append keeps every value, so several Set-Cookie headers survive as
                            // separate values.
                            foreach (string headerValue in sHeaderValues)
                                outputresponse.Headers.Append(sHeaderName, headerValue);
                            break;
                    }
                }
            }
            // HttpClient keeps content headers such as Content-Type, Content-Length,
            // Content-Disposition and Expires on the content object, so they need this second
            // loop.
            var colheaders = serverResponse.Content.Headers;
            foreach (KeyValuePair<string, IEnumerable<string>> header in colheaders)
            {
                string sHeaderName = header.Key;
                IEnumerable<string> sHeaderValues = serverResponse.Content.Headers.GetValues(sHeaderName);
                string sHeaderValue = sHeaderValues.FirstOrDefault();

                // Skip all headers to be reset by the web server.
                switch (sHeaderName)
                {
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_LOCATION:
                        outputresponse.Headers.Add(WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_LOCATION, locationURL);
                        break;
                    // Copy the remote server's Content-Length.
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONTENT_LENGTH:
                        outputresponse.Headers.Add(WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONTENT_LENGTH, sHeaderValue);
                        break;
                    // Copy the content type and stop buffering binary downloads.
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONTENT_TYPE:
                        outputresponse.ContentType = sHeaderValue;
                        switch (sHeaderValue)
                        {
                            case WebAdaptorConstants.HTTP_HEADER_APPLICATION_ZIP:
                                var httpBufferingFeatureZip = httpContext.Features.Get<IHttpResponseBodyFeature>();
                                if (httpBufferingFeatureZip != null)
                                {
                                    httpBufferingFeatureZip.DisableBuffering();
                                }
                                break;
                            case WebAdaptorConstants.HTTP_HEADER_APPLICATION_NETCDF:
                                var httpBufferingFeatureNetCDF = httpContext.Features.Get<IHttpResponseBodyFeature>();
                                if (httpBufferingFeatureNetCDF != null)
                                {
                                    httpBufferingFeatureNetCDF.DisableBuffering();
                                }
                                break;
                            case "application/octet-stream":
                                var httpBufferingFeatureBinary = httpContext.Features.Get<IHttpResponseBodyFeature>();
                                if (httpBufferingFeatureBinary != null)
                                {
                                    httpBufferingFeatureBinary.DisableBuffering();
                                }
                                break;
                            default:
                                break;
                        }
                        break;
                    case WebAdaptorConstants.TRANSFER_ENCODING:
                        // Transfer-Encoding is not copied from the content headers either.
                        break;
                    case WebAdaptorConstants.HTTP_HEADER_WWW_AUTHENTICATE:
                        outputresponse.Headers.Add(WebAdaptorConstants.HTTP_HEADER_WWW_AUTHENTICATE, sHeaderValue);
                        break;
                    case WebAdaptorConstants.DISPOSITION:
                        outputresponse.Headers.Add(sHeaderName, sHeaderValue);
                        var httpBufferingFeature = httpContext.Features.Get<IHttpResponseBodyFeature>();
                        if (httpBufferingFeature != null)
                        {
                            httpBufferingFeature.DisableBuffering();
                        }
                        break;
                    // In case the server follows HTTP 1.1, don't copy certain headers.
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_KEEPALIVE:
                        break;
                    case WebAdaptorConstants.HTTP_HEADER_ATTRIBUTE_CONNECTION:
                        break;
                    default:
                        // Other content headers replace any value already present and keep only
                        // their first value, so a header set earlier is overwritten, not
                        // duplicated.
                        if (outputresponse.Headers.ContainsKey(sHeaderName))
                            outputresponse.Headers.Remove(sHeaderName);
                        outputresponse.Headers.Add(sHeaderName, sHeaderValue);
                        break;
                }
            }
            // The server's status is applied last, after all headers, and only when a response
            // exists.
            if (serverResponse != null)
                outputresponse.StatusCode = (int)serverResponse.StatusCode;
        }

        /// <summary>
        /// Builds the target URL for one attempt: checks that the client's scheme matches the
        /// registration's protocol, picks a node by path, then joins scheme, node, port, the fixed
        /// arcgis prefix, the request path and the query. Returns an empty string when no node is
        /// found and rethrows any exception after logging it.
        /// </summary>
        private string ConstructRequestUrlFromWebAdaptorToAGS(HttpContext context)
        {
            string parameter = string.Empty;
            // e.g. http://localhost:8080/arcgis/webadaptor
            string request = string.Empty;
            try
            {
                bool isHttps = context.Request.IsHttps;

                // The portal is reached in the request's own protocol.
                string serverProtocol = _isPortal ? (isHttps ? WebAdaptorConstants.HTTPS : WebAdaptorConstants.HTTP) : _serverConfig.Protocol;
                // The port follows the client's scheme, taking the registration's HTTPS or HTTP
                // port; a null port leaves nothing between the colon and the path.
                int? portToQuery = isHttps ? _serverConfig.HttpsPort : _serverConfig.HttpPort;
                string targetHTTPorHTTPs = isHttps ? WebAdaptorConstants.HTTPS : WebAdaptorConstants.HTTP;

                // The scheme check matters only for the server: for the portal serverProtocol
                // comes from the request itself and always matches. A mismatch sets status 500 and
                // throws, and the catch below logs and rethrows it.
                if (isHttps && serverProtocol.Equals(WebAdaptorConstants.HTTP, StringComparison.OrdinalIgnoreCase))
                {
                    LOGGER.LogError(s_localizer["wa_https_req"]);
                    context.Response.StatusCode = 500;
                    throw new HttpRequestException(s_localizer["wa_https_req"]);
                }
                else if (!isHttps && serverProtocol.Equals(WebAdaptorConstants.HTTPS, StringComparison.OrdinalIgnoreCase))
                {
                    LOGGER.LogError(s_localizer["wa_https_req"]);
                    context.Response.StatusCode = 500;
                    throw new HttpRequestException(s_localizer["wa_https_req"]);
                }

                // copy the query string
                QueryString queryString = context.Request.QueryString;
                // QueryString.ToString includes its leading question mark, so it can be appended
                // as is; an empty query adds nothing.
                if (!string.IsNullOrEmpty(queryString.ToString()))
                {
                    parameter = queryString.ToString();
                }

                string serverurl;
                // Path example: /notebooks/abc/api splits into notebooks, abc, api; a first
                // segment of notebooks sends the request to the container host that serves that
                // URL.
                string[] nodeUrl = context.Request.Path.ToUriComponent().TrimStart(WebAdaptorConstants.URL_SEPARATOR).Split(WebAdaptorConstants.URL_SEPARATOR);
                // redirectUrl serves only as the lookup key for notebook containers and as the
                // workflow test; it is built from the registration URL, not from the chosen node.
                string redirectUrl = _serverConfig.Url.TrimEnd(WebAdaptorConstants.URL_SEPARATOR) + "/arcgis" + context.Request.Path.ToString();
                if (nodeUrl.Length != 0 && nodeUrl[0] == "notebooks")
                {
                    serverurl = _configurationService.GetHostNameForContainer(redirectUrl);
                    // A miss refreshes the containers list once and looks again; a second miss
                    // leaves serverurl empty.
                    if (string.IsNullOrEmpty(serverurl))
                    {
                        _configurationService.UpdateContainersList();
                        serverurl = _configurationService.GetHostNameForContainer(redirectUrl);
                    }
                }
                else if (redirectUrl.Contains("/workflow/"))
                {
                    serverurl = _configurationService.GetNextWorkflowManagerNode();
                }
                else
                {
                    serverurl = _isPortal ? _configurationService.GetNextPortalNode() : _configurationService.GetNextServerNode();
                }
                if (!string.IsNullOrEmpty(serverurl))
                {
                    request = targetHTTPorHTTPs + "://" + serverurl + ":" + portToQuery + "/arcgis" + context.Request.Path.ToString();
                    // attach query string
                    if (!string.IsNullOrEmpty(parameter))
                    {
                        request += parameter;
                    }
                    // log the url being sent to arcgis server 
                    LOGGER.LogDebug(s_logsLocalizer["wa_logging_proxy_url"] + request.Split('?')[0]);
                }
                else
                {
                    // With no node, the empty string is returned and ProcessRequest treats it as a
                    // failed lookup.
                    LOGGER.LogError(s_localizer["wa_no_server_nodes"]);
                }
            }
            catch (Exception ex)
            {
                // Every failure here is logged and rethrown, including the scheme mismatch above,
                // so callers always see the original exception.
                LOGGER.LogError(s_logsLocalizer["wa_logging_construct_request_url_error"]);
                if (ex != null)
                {
                    LOGGER.LogError(ex.Message);
                    LOGGER.LogError(ex.Source);
                    LOGGER.LogError(ex.StackTrace);
                }
                throw;
            }
            return request;
        }

        /// <summary>
        /// For finding forward user identity
        /// In case of management web app, even though its not exposed
        /// to the user to enable or disable the forward user identity, this has to forward
        /// user identity else, all the user get admin privilege and can edit/delete the 
        /// sites, services.
        /// </summary>
        /// <returns>returns the flag value.</returns>
        public bool ForwardUserIdentity()
        {
            // Defaults to false when no configuration was loaded, so the user identity header is
            // then never sent.
            bool forwardUserIdentity = false;
            if (_config != null)
            {
                forwardUserIdentity = _config.ForwardUserIdentity;
            }
            return forwardUserIdentity;
        }
    }
}
