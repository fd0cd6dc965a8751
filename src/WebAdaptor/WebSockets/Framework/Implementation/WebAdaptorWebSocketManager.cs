/*
 * Relays one client WebSocket to a server machine picked by the server load balancer. The caller
 * must first supply the HTTP context, the accepted socket, the configuration service and the
 * headers through the setters, because ProcessWebSocketRequest reads them all. The server URL
 * keeps the client's scheme, path and query, and the adaptor id is added as a header. Two Relay
 * loops then copy frames in opposite directions at the same time and end on a close or on the
 * first failure.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Resources;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.WebSockets.Framework.Implementation
{
    /// <summary>
    /// Relays one accepted WebSocket to the same path on a server machine, both ways, in buffers of
    /// WebSocketConfig's size, until either side closes.
    /// </summary>
    public class WebAdaptorWebSocketManager : IWebAdaptorWebSocketManager
    {
        private static readonly ILogger LOGGER = new SerilogLoggerFactory().CreateLogger<WebAdaptorWebSocketManager>();

        /// <summary>
        /// These fields hold one connection's state, which is why each connection needs its own
        /// manager.
        /// </summary>
        private readonly IStringLocalizer _localizer;
        private HttpContext _httpContext;
        private WebSocket _webSocket;
        private Dictionary<string, string> _headers;
        private IWebAdaptorConfigurationService _configurationService;

        public WebAdaptorWebSocketManager(IStringLocalizerFactory factory)
        {
            _localizer = factory.Create(nameof(WebAdaptorResource), typeof(WebAdaptorResource).GetTypeInfo().Assembly.GetName().Name);
        }

        public void setHttpContext(HttpContext httpContext) => _httpContext = httpContext;

        public void setWebSocket(WebSocket webSocket) => _webSocket = webSocket;

        public void setConfigurationService(IWebAdaptorConfigurationService configurationService) => _configurationService = configurationService;

        public void setWebSocketHeaders(Dictionary<string, string> headers) => _headers = headers;

        public async Task ProcessWebSocketRequest(WebSocket webSocket)
        {
            var config = _configurationService.GetCurrentAGSConfig();
            string node = _configurationService.GetNextServerNode();
            // With no server node available, the client is closed with an internal-error status
            // and nothing is connected.
            if (string.IsNullOrEmpty(node))
            {
                LOGGER.LogError(_localizer[WebAdaptorConstants.wa_no_server_nodes]);
                await webSocket.CloseAsync(WebSocketCloseStatus.InternalServerError, null, CancellationToken.None);
                return;
            }
            var request = _httpContext.Request;
            var serverUri = new UriBuilder(request.IsHttps ? "wss" : "ws", node, (request.IsHttps ? config.HttpsPort : config.HttpPort) ?? -1,
                WebAdaptorConstants.URL_SEPARATOR_STRING + WebAdaptorConstants.ApplicationPath + request.Path)
            { Query = request.QueryString.ToString() }.Uri;

            using var serverSocket = new ClientWebSocket();
            // A null header dictionary makes this loop throw, so setWebSocketHeaders must be
            // called even when there are no headers.
            foreach (var header in _headers)
            {
                serverSocket.Options.SetRequestHeader(header.Key, header.Value);
            }
            // Set after the copied headers, so the configured id replaces any client value of the
            // same name.
            serverSocket.Options.SetRequestHeader(WebAdaptorConstants.WEBADAPTORID, config.WaId);
            // Connecting is cancelled if the client request aborts.
            await serverSocket.ConnectAsync(serverUri, _httpContext.RequestAborted);
            // Returns only after both directions have finished.
            await Task.WhenAll(Relay(_webSocket, serverSocket), Relay(serverSocket, _webSocket));
        }

        /// <summary>
        /// Passes each piece on with its own end-of-message flag, so a message longer than the
        /// buffer arrives whole; a close from one side is passed on to the other.
        /// </summary>
        private static async Task Relay(WebSocket from, WebSocket to)
        {
            // Sized in units of 1024 bytes: a WebSocketSize of 64 gives a 65,536-byte buffer, one
            // per direction.
            var buffer = new byte[WebSocketConfig.WebSocketSize * 1024];
            try
            {
                while (true)
                {
                    var result = await from.ReceiveAsync(buffer, CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        // The close is passed on only while the other side can still send one;
                        // otherwise it is already closing.
                        if (to.State == WebSocketState.Open || to.State == WebSocketState.CloseReceived)
                        {
                            await to.CloseOutputAsync(result.CloseStatus ?? WebSocketCloseStatus.NormalClosure, result.CloseStatusDescription, CancellationToken.None);
                        }
                        return;
                    }
                    // The buffer is reused only after the send completes, so each piece is sent
                    // before it is overwritten.
                    await to.SendAsync(buffer.AsMemory(0, result.Count), result.MessageType, result.EndOfMessage, CancellationToken.None);
                }
            }
            catch (Exception ex)
            {
                LOGGER.LogDebug(ex.Message);
                // Any failure aborts the other socket, which ends the opposite Relay as well.
                to.Abort();
            }
        }
    }
}
