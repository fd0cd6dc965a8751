/*
 * Tests registration with server-type components. End-to-end runs use a back-end process in the
 * matching role and a separately launched adaptor, and one in-process run uses ScriptedHttpUtil,
 * which answers each URL fragment with a fixed reply. The end-to-end tests check the saved config,
 * the back end's list of adaptors and what later requests reach. AssertErrorPage and
 * ListedAdaptors are shared with the other test classes.
 */
using System.Net;
using System.Security.Cryptography;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Data;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static WebAdaptor.Tests.RunningProgram;

namespace WebAdaptor.Tests
{
    /// <summary>
    /// Registering the adaptor with a server-type component through POST /arcgis/webadaptor.
    /// </summary>
    public class ServerRegistrationTests
    {
        [Fact]
        public async Task RegistersOnceAndForwardsWithoutRestart()
        {
            using var standIn = StandIn("--Addresses=127.0.0.1,127.0.0.2");
            string configFile = TempFile("WebAdaptor.config");
            using var adaptor = Adaptor(configFile);
            using var client = Client();

            // The second, identical registration also succeeds, but its reply has no sharedKey and
            // the back end still lists exactly one adaptor.
            await Register(client, AdaptorHttp, "server", "http://127.0.0.1:6080");
            var reply = await Register(client, AdaptorHttp, "server", "http://127.0.0.1:6080");
            Assert.Null(reply["sharedKey"]);

            var saved = JObject.Parse(File.ReadAllText(configFile))["server"];
            Assert.Equal((string)reply["webAdaptor"]["id"], (string)saved["id"]);
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, saved["nodes"].Values<string>());
            // Registering the http URL on 6080 saves both ports and HTTP as the protocol.
            Assert.Equal((6080, 6443, "HTTP"), ((int)saved["httpPort"], (int)saved["httpsPort"], (string)saved["protocol"]));
            Assert.False(string.IsNullOrEmpty((string)saved["sharedKey"]));
            // The admin token is fetched over https on 6443, while the list is read over http on
            // 6080 from the same back end.
            Assert.Single(await ListedAdaptors("https://127.0.0.1:6443/arcgis/admin/generateToken", "http://127.0.0.1:6080/arcgis/admin/system/webadaptors"));

            // This request, made right after registering, is forwarded with no adaptor restart and
            // reaches the back end with the /arcgis prefix kept.
            var echo = JObject.Parse(await client.GetStringAsync(AdaptorHttp + "/rest/info?f=json"));
            Assert.Equal("/arcgis/rest/info", (string)echo["path"]);
        }

        [Fact]
        public async Task RefusesAWrongPasswordAndAnotherVersion()
        {
            // The back end reports version 11.4.0, so once the password is right, the version
            // check is what refuses.
            using var standIn = StandIn("--Version=11.4.0");
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using var client = Client();

            // With the wrong password the general failure message appears, not the version one.
            await AssertErrorPage(client, "server", "http://127.0.0.1:6080", "wrong", "Unable to register the web adaptor with " + WebAdaptorConstants.SERVER + ".");
            await AssertErrorPage(client, "server", "http://127.0.0.1:6080", "admin1234", "The version of " + WebAdaptorConstants.SERVER + " does not match the version of the web adaptor.");
        }

        [Fact]
        public async Task GetsTheTokenThroughThePublicKeyWhenHttpsFails()
        {
            // With https turned off on the back end, registration must still reach a success
            // status.
            using var standIn = StandIn("--Https=false");
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using var client = Client();

            var reply = await Register(client, AdaptorHttp, "server", "http://127.0.0.1:6080");
            Assert.Equal("success", (string)reply["status"]);
        }

        [Fact]
        public async Task RegistersWithTheMonitorItsPlainSharedKey()
        {
            using var standIn = StandIn("--Role=monitor");
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using var client = Client();

            // After registering with the monitor, the adaptor root redirects to /arcgis/monitor;
            // the client does not follow redirects, so Location is read as sent.
            await Register(client, AdaptorHttp, "monitor", "http://127.0.0.1:30080");
            var response = await client.GetAsync(AdaptorHttp);
            Assert.Equal("/arcgis/monitor", response.Headers.Location.OriginalString);
        }

        [Fact]
        public void RefusesASuccessReplyWithoutTheAdaptorsId()
        {
            // Each pair maps a URL fragment to the JSON returned for it: a token, a version, a
            // register reply that says success but whose webAdaptor has no id, and an empty
            // adaptor list.
            var httpUtil = new ScriptedHttpUtil(("generateToken", "{\"token\":\"t\"}"), ("/info", "{\"currentversion\":\"11.5.0\"}"),
                ("/register", "{\"status\":\"success\",\"webAdaptor\":{},\"sharedKey\":\"00\"}"), ("/webadaptors/", "{\"webAdaptors\":[]}"));
            string configFile = TempFile("WebAdaptor.config");
            var manager = new WebAdaptorRegistrationManager(InProcess.ConfigurationService(configFile, httpUtil), httpUtil, InProcess.Localizers);
            using var rsa = RSA.Create(2048);
            var request = new WARequest { _component = WASupportedComponent.Server, _componentStr = "server", _componentUrl = "http://127.0.0.1:6080", _username = "admin", _password = "p", _privateKey = rsa.ExportParameters(true) };

            var error = Assert.Throws<Exception>(() => manager.Register(request, InProcess.Request(AdaptorHttp)));
            Assert.Equal("Unable to register the web adaptor with " + WebAdaptorConstants.SERVER + ".", error.Message);
            // The refusal leaves no WebAdaptor.config behind.
            Assert.False(File.Exists(configFile));
        }

        /// <summary>
        /// Posts the form without reindex and expects a 500 whose page, once HTML-decoded, contains
        /// the message; decoding lets messages with characters such as an apostrophe match.
        /// </summary>
        internal static async Task AssertErrorPage(HttpClient client, string component, string url, string password, string message, string adaptorUrl = AdaptorHttp)
        {
            var response = await client.PostAsync(adaptorUrl + "/webadaptor", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["component"] = component, ["url"] = url, ["username"] = "admin", ["password"] = password
            }));
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains(message, WebUtility.HtmlDecode(await response.Content.ReadAsStringAsync()));
        }

        /// <summary>
        /// The adaptors that the stand-in lists.
        /// </summary>
        internal static async Task<JArray> ListedAdaptors(string tokenUrl, string listUrl)
        {
            using var client = Client();
            // The token goes in the query string, and the body posted is empty.
            var list = await client.PostAsync(listUrl + "?f=json&token=" + await AdminToken(tokenUrl), new StringContent(""));
            // Returns null if the reply has no webAdaptors field.
            return (JArray)JObject.Parse(await list.Content.ReadAsStringAsync())["webAdaptors"];
        }
    }
}
