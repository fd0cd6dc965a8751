/*
 * Tests portal registration in two ways. End to end, a back-end process runs in the portal role
 * and the adaptor runs as its own process over HTTP. In process, WebAdaptorRegistrationManager is
 * called with a WARequest built by hand. The end-to-end tests read the saved WebAdaptor.config and
 * the echoed request headers to check what registration stored and what later forwarding sends.
 * The in-process test checks that failed attempts leave no registration headers on the
 * WebAdaptorHttpUtil it shares with the test.
 */
using System.Security.Cryptography;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation;
using Newtonsoft.Json.Linq;
using Xunit;
using static WebAdaptor.Tests.RunningProgram;

namespace WebAdaptor.Tests
{
    /// <summary>
    /// Registering the adaptor with a portal through POST /arcgis/webadaptor.
    /// </summary>
    public class PortalRegistrationTests
    {
        [Fact]
        public async Task RegistersAndForwardsToThePortal()
        {
            using var standIn = StandIn("--Role=portal", "--Addresses=127.0.0.1,127.0.0.2");
            string configFile = TempFile("WebAdaptor.config");
            using var adaptor = Adaptor(configFile);
            using var client = Client();

            // The reply's webAdaptor.id must equal the id written under the portal key of the
            // config file.
            var reply = await Register(client, AdaptorHttp, "portal", "https://localhost:7443");
            var saved = JObject.Parse(File.ReadAllText(configFile))["portal"];
            Assert.Equal((string)reply["webAdaptor"]["id"], (string)saved["id"]);
            // Both addresses given to the back end with --Addresses become the saved nodes, in the
            // same order.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, saved["nodes"].Values<string>());
            // Both ports, 7080 and 7443, are saved even though only the https URL on 7443 was
            // registered.
            Assert.Equal((7080, 7443), ((int)saved["httpPort"], (int)saved["httpsPort"]));
            Assert.False(string.IsNullOrEmpty((string)saved["sharedKey"]));

            // The back end answers with the request it received as JSON, so a forwarded
            // /sharing/rest call shows the webAdaptorID header the adaptor added.
            var echo = JObject.Parse(await client.GetStringAsync(AdaptorHttp + "/sharing/rest?f=json"));
            Assert.Equal((string)saved["id"], (string)echo["headers"]["webAdaptorID"]);
        }

        /// <summary>
        /// Another adaptor URL registers only when the portal's WebContextURL is set.
        /// </summary>
        [Fact]
        public async Task AnotherAdaptorNeedsTheWebContextUrl()
        {
            // Both back-end runs use one state file, so the second run still holds the first
            // registration.
            string state = TempFile("state.json");
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using var client = Client();
            using (StandIn("--Role=portal", "--StateFile=" + state))
            {
                await Register(client, AdaptorHttp, "portal", "https://localhost:7443");
                await Register(client, AdaptorHttp, "portal", "https://localhost:7443");
                await ServerRegistrationTests.AssertErrorPage(client, "portal", "https://localhost:7443", "admin1234",
                    "set the portal's WebContextURL before you register another one", AdaptorHttp.Replace("localhost", "127.0.0.1"));
            }
            // Restarted on the same state with WebContextURL set, the back end now accepts the
            // second adaptor URL.
            using (StandIn("--Role=portal", "--StateFile=" + state, "--WebContextURL=https://localhost:5443/arcgis"))
            {
                await Register(client, AdaptorHttp.Replace("localhost", "127.0.0.1"), "portal", "https://localhost:7443");
            }
            // The refusal is also written to the adaptor's own output.
            Assert.Contains("WebContextURL is not set", adaptor.Output);
        }

        /// <summary>
        /// An adaptor on another port than the default, with the port validation on, and a wrong
        /// password are refused; the registration's headers do not reach the requests after it.
        /// </summary>
        [Fact]
        public void RefusesAndTakesItsHeadersOff()
        {
            using var standIn = StandIn("--Role=portal");
            var httpUtil = new WebAdaptorHttpUtil();
            // The manager uses the same httpUtil as the test, so the GET further down sees any
            // default headers registration left on it.
            var configurationService = InProcess.ConfigurationService(TempFile("WebAdaptor.config"), httpUtil);
            var manager = new WebAdaptorRegistrationManager(configurationService, httpUtil, InProcess.Localizers);
            // A fresh 2048-bit key pair is exported with its private parameters into the request's
            // _privateKey.
            using var rsa = RSA.Create(2048);
            var request = new WARequest { _componentStr = "portal", _component = WASupportedComponent.Portal, _componentUrl = "https://localhost:7443", _username = "admin", _password = "wrong", _privateKey = rsa.ExportParameters(true) };

            // A wrong password makes Register throw a plain Exception carrying this message.
            var error = Assert.Throws<Exception>(() => manager.Register(request, InProcess.Request(AdaptorHttp)));
            Assert.Equal("Unable to register the web adaptor with the portal.", error.Message);
            var echo = httpUtil.SendGetRequest<JObject>("http://127.0.0.1:7080/arcgis/home", out _);
            Assert.Null(echo["headers"]["portalWebAdaptorID"]);
            Assert.Null(echo["headers"]["Referer"]);

            configurationService.GetCurrentConfig().PortalConfigurations.EnableDefaultPortValidation = true;
            request._password = "admin1234";
            error = Assert.Throws<Exception>(() => manager.Register(request, InProcess.Request(AdaptorHttp)));
            Assert.Equal("Unable to register the web adaptor with the portal.", error.Message);
            manager.Register(request, InProcess.Request("https://localhost/arcgis"));
        }
    }
}
