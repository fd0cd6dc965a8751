using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;
using static WebAdaptor.Tests.RunningProgram;

namespace WebAdaptor.Tests
{
    /// <summary>
    /// The background checks that InitializeFramework arms: the first tick comes 10 seconds after
    /// the registration.
    /// </summary>
    public class BackgroundChecksTests
    {
        [Fact]
        public async Task TickTakesAStoppedMachineOutOfTheTurns()
        {
            string state = TempFile("state.json");
            using var first = StandIn("--Addresses=127.0.0.1", "--Machines=127.0.0.1,127.0.0.2", "--StateFile=" + state);
            using var second = StandIn("--Addresses=127.0.0.2", "--Machines=127.0.0.1,127.0.0.2", "--StateFile=" + state);
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using var client = Client();
            await Register(client, AdaptorHttp, "server", "http://127.0.0.1:6080");
            Assert.Equal(2, (await ForwardingTests.Machines(client, "/rest/info", "/rest/info")).Distinct().Count());

            second.Dispose();
            // Before the tick, a request that the stopped machine fails goes on to the next, body and all.
            foreach (string body in new[] { "where=1", "where=2" })
            {
                var echo = JObject.Parse(await (await client.PostAsync(AdaptorHttp + "/rest/info", new StringContent(body))).Content.ReadAsStringAsync());
                Assert.Equal(("127.0.0.1", body), ((string)echo["machine"], (string)echo["body"]));
            }
            await WaitForTick(adaptor);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1", "127.0.0.1" }, await ForwardingTests.Machines(client, "/rest/info", "/rest/info", "/rest/info"));
        }

        /// <summary>
        /// Unregistered on the back end: the tick resets that part of WebAdaptor.config, and a
        /// request answers the not-configured page.
        /// </summary>
        [Theory]
        [InlineData("server", "http://127.0.0.1:6080", "https://127.0.0.1:6443/arcgis/admin/generateToken", "https://127.0.0.1:6443/arcgis/admin")]
        [InlineData("portal", "https://localhost:7443", "https://localhost:7443/arcgis/sharing/rest/generateToken", "https://localhost:7443/arcgis/portaladmin")]
        public async Task TickResetsTheUnregisteredAdaptor(string component, string url, string tokenUrl, string adminUrl)
        {
            using var standIn = StandIn("--Role=" + component);
            string configFile = TempFile("WebAdaptor.config");
            using var adaptor = Adaptor(configFile);
            using var client = Client();
            string id = (string)(await Register(client, AdaptorHttp, component, url))["webAdaptor"]["id"];

            await ConfigurationServiceTests.Unregister(tokenUrl, adminUrl, id);
            await WaitForTick(adaptor);
            Assert.Equal(string.Empty, (string)JObject.Parse(File.ReadAllText(configFile))[component]["id"]);
            var response = await client.GetAsync(AdaptorHttp + "/rest/info");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("The web adaptor is not configured yet.", await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Waits for the tick's health checks, which it logs, after the registration's.
        /// </summary>
        private static async Task WaitForTick(RunningProgram adaptor)
        {
            int registration = adaptor.Output.Split("Health check of machine").Length;
            for (int waited = 0; adaptor.Output.Split("Health check of machine").Length == registration; waited++)
            {
                Assert.True(waited < 300, "no tick");
                await Task.Delay(100);
            }
            await Task.Delay(1000);
        }
    }
}
