/*
 * Serves WebSocket connections on GET only. An upgrade request is accepted, and the socket manager
 * gets the context, socket, filtered headers and configuration service before
 * ProcessWebSocketRequest is awaited. A plain HTTP request gets status 400 with no body written.
 * The socket is disposed once processing returns.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Security;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.WebSockets.Framework;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils.WebAdaptorConstants;
using static ESRI.ArcGIS.WebAdaptor.WebAdaptor.Security.WASecurityConstants;

namespace ESRI.ArcGIS.WebAdaptor.Controllers
{
    public class WebSocketRequestController : Controller
    {
        private readonly ILogger<WebSocketRequestController> _logger;
        private IWebAdaptorWebSocketManager _webAdaptorWebSocketManager;
        private IWebAdaptorConfigurationService _configurationService;

        public WebSocketRequestController(IWebAdaptorWebSocketManager webAdaptorWebSocketManager, ILogger<WebSocketRequestController> logger, IWebAdaptorConfigurationService configurationService)
        {
            _webAdaptorWebSocketManager = webAdaptorWebSocketManager;
            _logger = logger;
            _configurationService = configurationService;
        }

        [HttpGet]
        public async Task Get()
        {

            if (HttpContext.WebSockets.IsWebSocketRequest)
            {
                // Disposal at the end of this block closes out the socket after the manager's
                // processing and the log line.
                using (var webSocket = await HttpContext.WebSockets.AcceptWebSocketAsync())
                {
                    var headers = GetWebSocketHeaders(HttpContext);
                    _webAdaptorWebSocketManager.setHttpContext(HttpContext);
                    _webAdaptorWebSocketManager.setWebSocket(webSocket);
                    _webAdaptorWebSocketManager.setWebSocketHeaders(headers);
                    _webAdaptorWebSocketManager.setConfigurationService(_configurationService);
                    await _webAdaptorWebSocketManager.ProcessWebSocketRequest(webSocket);
                    // This runs only after ProcessWebSocketRequest has returned, so it is logged
                    // once the manager is done with the connection.
                    _logger.LogInformation("WebSocket connection established");
                }
            }
            else
            {
                // Only the status code is set; nothing is written to the response body.
                HttpContext.Response.StatusCode = 400;
            }
        }



        /// <summary>
        /// Keeps just the Cookie and Authorization headers, matched by exact case-sensitive name;
        /// all others are left out, and the dictionary is empty if neither header is sent.
        /// </summary>
        private Dictionary<string, string> GetWebSocketHeaders(HttpContext context)
        {
            var headersToPropagate = new Dictionary<string, string>();

            var req = context.Request;
            var keys = req.Headers.Keys;
            foreach (var hdrName in keys)
            {
                // Converting StringValues to a string joins multiple values with commas, so two
                // Cookie lines "a=1" and "b=2" become "a=1,b=2".
                string headerValue = req.Headers[hdrName];

                // Check if the incoming header should be propagated to the outgoing request
                switch (hdrName)
                {
                    case "Cookie":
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
