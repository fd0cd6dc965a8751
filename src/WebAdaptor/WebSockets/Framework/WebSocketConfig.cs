namespace ESRI.ArcGIS.WebAdaptor.WebAdaptor.WebSockets.Framework
{
    /// <summary>
    /// The size, in kilobytes, of the buffers that relay WebSocket messages; the background checks
    /// set it from the back end's webSocketMaxMessageSize.
    /// </summary>
    public static class WebSocketConfig
    {
        private static volatile int s_webSocketSize = 64;

        public static int WebSocketSize => s_webSocketSize;

        public static void SetWebSocketSize(int size)
        {
            s_webSocketSize = size;
        }
    }
}
