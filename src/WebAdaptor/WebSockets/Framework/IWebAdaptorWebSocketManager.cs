/*
 * WebSocket proxy contract configured through setters. Both controllers call all four setters with
 * the context, socket, headers and configuration service, and only then await
 * ProcessWebSocketRequest.
 */
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework;
using Microsoft.AspNetCore.Http;
using System.Collections.Generic;
using System.Net.WebSockets;
using System.Threading.Tasks;

namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.WebSockets.Framework
{
    public interface IWebAdaptorWebSocketManager
    {
        Task ProcessWebSocketRequest(WebSocket webSocket);
        void setHttpContext(HttpContext httpContext);
        void setWebSocket(WebSocket webSocket);
        void setConfigurationService(IWebAdaptorConfigurationService configurationService);
        void setWebSocketHeaders(Dictionary<string, string> headers);
    }
}
