/*
 * Single entry action for general requests, split by request type. A WebSocket upgrade is
 * accepted, and the socket manager gets the HTTP context, the socket, a filtered set of request
 * headers and the configuration service. Only then is ProcessWebSocketRequest awaited, so the
 * manager has all its per-connection state before it runs. Any other request goes to the request
 * manager together with a user principal name. That name is set only for certificate-authenticated
 * users when identity forwarding is on; it is read from the cache first, or else from the UPN
 * claim.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Logger;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Security;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.WebSockets.Framework;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;
using static ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils.WebAdaptorConstants;

namespace ESRI.ArcGIS.WebAdaptor.Controllers
{
    /// <summary>
    /// RequestFilter is resolved from dependency injection and runs around this controller's
    /// action.
    /// </summary>
    [ServiceFilter(typeof(RequestFilter))]
    public class WebAdaptorRequestController : Controller
    {
        private readonly IWebAdaptorRequestManager _webAdaptorRequestManager;
        private readonly IWebAdaptorCache _cache;
        private readonly IWebAdaptorWebSocketManager _webAdaptorWebSocketManager;
        private IWebAdaptorConfigurationService _configurationService;

        public WebAdaptorRequestController(IWebAdaptorRequestManager webAdaptorRequestManager, IWebAdaptorCache cache, IWebAdaptorWebSocketManager webAdaptorWebSocketManager, IWebAdaptorConfigurationService configurationService)
        {
            _webAdaptorRequestManager = webAdaptorRequestManager;
            _cache = cache;
            _webAdaptorWebSocketManager = webAdaptorWebSocketManager;
            _configurationService = configurationService;
        }

        public async Task ProcessRequest()
        {
            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                // The socket is disposed when this block exits, so the manager must finish all
                // work on it before ProcessWebSocketRequest completes.
                using (var webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync())
                {
                    var headers = GetWebSocketHeaders(HttpContext);
                    // These four setters put state on the manager that ProcessWebSocketRequest
                    // reads, so they have to come before that call.
                    _webAdaptorWebSocketManager.setHttpContext(HttpContext);
                    _webAdaptorWebSocketManager.setWebSocket(webSocket);
                    _webAdaptorWebSocketManager.setWebSocketHeaders(headers);
                    _webAdaptorWebSocketManager.setConfigurationService(_configurationService);
                    await _webAdaptorWebSocketManager.ProcessWebSocketRequest(webSocket);
                }
            }
            else
            {
                string userPrincipalName = null;
                var currentUser = User;
                // If any condition fails, userPrincipalName stays null and the manager is called
                // with null.
                if (currentUser != null && _webAdaptorRequestManager.ForwardUserIdentity() && currentUser.Identity.AuthenticationType == "Certificate" && _cache != null)
                {
                    userPrincipalName = (string)_cache.GetObjectFromCache(currentUser.Identity.Name);
                    // On a cache miss the UPN claim is read and stored, even when it is null, with
                    // the default sliding expiration and -1 as the absolute expiration.
                    if (userPrincipalName == null)
                    {
                        var upnClaim = currentUser.FindFirst(ClaimTypes.Upn);
                        userPrincipalName = upnClaim?.Value;
                        _cache.AddObjectToCache(currentUser.Identity.Name, userPrincipalName, DEFAULT_CACHE_EXPIRATION, -1L);
                    }
                }
                await _webAdaptorRequestManager.ProcessRequest(HttpContext, userPrincipalName);
            }
        }


        /// <summary>
        /// Builds the headers the WebSocket manager forwards. Only Cookie and Authorization are
        /// copied and every other request header is dropped. The result is empty when neither is
        /// present.
        /// </summary>
        private Dictionary<string, string> GetWebSocketHeaders(HttpContext context)
        {
            var headersToPropagate = new Dictionary<string, string>();

            var req = context.Request;
            var keys = req.Headers.Keys;
            foreach (var hdrName in keys)
            {
                // A header sent with several values becomes one string, so the values are
                // joined into a single entry.
                string headerValue = req.Headers[hdrName];

                // Check if the incoming header should be propagated to the outgoing request
                switch (hdrName)
                {
                    case "Cookie":
                        // Add cannot hit a duplicate, because each header name appears once in the
                        // request's header collection.
                        headersToPropagate.Add(hdrName, headerValue);
                        break;
                    case "Authorization":
                        headersToPropagate.Add(hdrName, headerValue);
                        break;
                }
            }
            return headersToPropagate;
        }

    }
}
