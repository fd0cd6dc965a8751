/*
 * Registers the adaptor with a notebook-server back end and checks WebSocket relaying end to end.
 * A ClientWebSocket connects through the adaptor, sends a short text message and a long binary
 * one, and expects each back as one message of the same type. It then closes with a custom status.
 * EchoBytes does one send and one full receive, looping over frames until EndOfMessage, and Echo
 * decodes the bytes as UTF-8.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Xunit;
using static WebAdaptor.Tests.RunningProgram;

namespace WebAdaptor.Tests
{
    /// <summary>
    /// Relaying WebSocket connections to a server machine, on any forwarded path and on the
    /// WebSocket route.
    /// </summary>
    public class WebSocketTests
    {
        [Theory]
        [InlineData("/notebooks/c1/api/kernels/k1/channels")]
        [InlineData("/websocket/events")]
        public async Task RelaysMessagesBothWaysUntilTheClientCloses(string path)
        {
            // The back end listens on 11080 and 11443 for this role, and the registered URL uses
            // 11080.
            using var standIn = StandIn("--HttpPort=11080", "--HttpsPort=11443");
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            // The registration client is disposed at once; the socket below is a separate
            // connection.
            using (var client = Client())
            {
                await Register(client, AdaptorHttp, "notebookserver", "http://127.0.0.1:11080");
            }
            using var socket = new ClientWebSocket();
            // These headers must reach the back end unchanged; its output is checked after
            // closing.
            socket.Options.SetRequestHeader("Cookie", "session=s1");
            socket.Options.SetRequestHeader("Authorization", "Bearer t1");
            await socket.ConnectAsync(new Uri(AdaptorHttp.Replace("http", "ws") + path), CancellationToken.None);

            Assert.Equal(("hello", WebSocketMessageType.Text), await Echo(socket, Encoding.UTF8.GetBytes("hello"), WebSocketMessageType.Text));
            // Longer than the relay's buffer of 64 KB: it still comes back as one message.
            var longMessage = new byte[200 * 1024];
            Random.Shared.NextBytes(longMessage);
            // The 200 KB message arrives over many 8 KB receives here, and EchoBytes joins them
            // into one array.
            var (received, type) = await EchoBytes(socket, longMessage, WebSocketMessageType.Binary);
            Assert.Equal(longMessage, received);
            Assert.Equal(WebSocketMessageType.Binary, type);

            // After CloseAsync, CloseStatus and its description are what the other side sent back,
            // so 4001 and "bye" returning shows the close passed through in both directions.
            await socket.CloseAsync((WebSocketCloseStatus)4001, "bye", CancellationToken.None);
            Assert.Equal(((WebSocketCloseStatus)4001, "bye"), (socket.CloseStatus, socket.CloseStatusDescription));
            Assert.Contains("Cookie=\"session=s1\" Authorization=\"Bearer t1\"", standIn.Output);
            // The WebSocket route logs when its relay has ended.
            for (int waited = 0; path.StartsWith("/websocket") && !adaptor.Output.Contains("WebSocket connection established"); waited++)
            {
                Assert.True(waited < 50, "the relay did not end");
                await Task.Delay(100);
            }
        }

        [Fact]
        public async Task PlainGetOnTheWebSocketRouteIsABadRequest()
        {
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using var client = Client();
            // Without an upgrade request this route answers 400, even with the adaptor
            // unregistered.
            Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync(AdaptorHttp + "/websocket/events")).StatusCode);
        }

        private static async Task<(string, WebSocketMessageType)> Echo(ClientWebSocket socket, byte[] message, WebSocketMessageType type)
        {
            var (received, receivedType) = await EchoBytes(socket, message, type);
            return (Encoding.UTF8.GetString(received), receivedType);
        }

        /// <summary>
        /// Sends one message and reads the one that comes back, whole.
        /// </summary>
        private static async Task<(byte[], WebSocketMessageType)> EchoBytes(ClientWebSocket socket, byte[] message, WebSocketMessageType type)
        {
            // Sent as a single frame with endOfMessage set.
            await socket.SendAsync(message, type, true, CancellationToken.None);
            using var received = new MemoryStream();
            // The 8 KB buffer is smaller than the long message, so the loop runs many times for
            // it.
            var buffer = new byte[8192];
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, CancellationToken.None);
                received.Write(buffer, 0, result.Count);
            }
            while (!result.EndOfMessage);
            // The message type is taken from the last frame received.
            return (received.ToArray(), result.MessageType);
        }
    }
}
