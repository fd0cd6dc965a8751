using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static WebAdaptor.Tests.RunningProgram;

namespace WebAdaptor.Tests
{
    /// <summary>
    /// The configuration service against the stand-in: the load balancer, the 404 reset, the
    /// configuration file.
    /// </summary>
    public class ConfigurationServiceTests
    {
        [Fact]
        public async Task LoadBalancerAddsRemovesAndTellsWhetherItsListChanged()
        {
            string state = TempFile("state.json");
            using var first = StandIn("--Addresses=127.0.0.1", "--Machines=127.0.0.1,127.0.0.2", "--StateFile=" + state);
            var configurationService = InProcess.Registered("server", "http://127.0.0.1:6080");
            var nodes = configurationService.GetCurrentConfig().ServerConfigurations.Nodes;
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, nodes);

            // The second machine's process is not running: it is in the list, and not in the turns.
            Assert.True(await configurationService.ConfigureLoadBalancer(nodes, null, true));
            Assert.Equal(new[] { true, false }, WebAdaptorServerNodes.GetLoadBalancerSnapshot().Select(node => node.Healthy));
            // With the unhealthy node skipped, both turns land on the one healthy node.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1" }, new[] { configurationService.GetNextServerNode(), configurationService.GetNextServerNode() });

            // Passing the same list again reports no change; shrinking it to one node reports a
            // change.
            Assert.False(await configurationService.ConfigureLoadBalancer(nodes, null));
            Assert.True(await configurationService.ConfigureLoadBalancer(new[] { "127.0.0.1" }, null));
            Assert.Equal("127.0.0.1", WebAdaptorServerNodes.GetLoadBalancerSnapshot().Single().Name);
            Assert.True(configurationService.ResetServerLoadBalancer());
            // Once the balancer is reset it has no nodes, so asking for the next node gives null.
            Assert.Null(configurationService.GetNextServerNode());
        }

        [Fact]
        public async Task ResetsTheRegistrationThatTheBackEndNoLongerKnows()
        {
            using var standIn = StandIn("--WebSocketMaxMessageSize=128");
            var configurationService = InProcess.Registered("server", "http://127.0.0.1:6080");
            var config = configurationService.GetCurrentConfig();
            string id = config.ServerConfigurations.WaId;

            configurationService.PerformWebAdaptorsApiRequest(config, false, out bool reset);
            Assert.False(reset);
            Assert.Equal(128, configurationService.GetWebSocketSize());

            await Unregister("https://127.0.0.1:6443/arcgis/admin/generateToken", "https://127.0.0.1:6443/arcgis/admin", id);
            configurationService.PerformWebAdaptorsApiRequest(config, false, out reset);
            Assert.True(reset);
            Assert.Equal(string.Empty, config.ServerConfigurations.WaId);
            Assert.False(configurationService.IsWebAdaptorRegistered());
        }

        [Fact]
        public void ReadsBackWhatItSavedWithTheSharedKey()
        {
            using var standIn = StandIn();
            var configurationService = InProcess.Registered("server", "http://127.0.0.1:6080");
            var saved = configurationService.GetCurrentConfig();

            var read = InProcess.ConfigurationService(configurationService.ConfigFilePath).ReadWebAdaptorConfigFile();
            Assert.Equal(JsonConvert.SerializeObject(saved), JsonConvert.SerializeObject(read));
            Assert.Equal(64, read.ServerConfigurations._sharedKeyPlainText.Length);
            Assert.Equal(saved.ServerConfigurations._sharedKeyPlainText, read.ServerConfigurations._sharedKeyPlainText);
            // The plain-text key must not appear anywhere in the saved file, even though reading
            // the file gives it back.
            Assert.DoesNotContain(saved.ServerConfigurations._sharedKeyPlainText, File.ReadAllText(configurationService.ConfigFilePath));
        }

        /// <summary>
        /// The back end's own unregister call.
        /// </summary>
        internal static async Task Unregister(string tokenUrl, string adminUrl, string id)
        {
            using var client = Client();
            var form = new Dictionary<string, string> { ["f"] = "json", ["token"] = await AdminToken(tokenUrl) };
            var reply = await client.PostAsync($"{adminUrl}/system/webadaptors/{id}/unregister", new FormUrlEncodedContent(form));
            Assert.Contains("success", await reply.Content.ReadAsStringAsync());
        }
    }
}
