using Newtonsoft.Json.Linq;
using Xunit;
using static WebAdaptor.Tests.RunningProgram;

namespace WebAdaptor.Tests
{
    /// <summary>
    /// Forwarding to a portal's machines, and forwarding the signed-in user's identity.
    /// </summary>
    public class PortalAndIdentityTests
    {
        [Fact]
        public async Task ForwardsToThePortalsMachinesOverTheRequestsProtocol()
        {
            using var standIn = StandIn("--Role=portal", "--Addresses=127.0.0.1,127.0.0.2");
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using var client = Client();
            string id = (string)(await Register(client, AdaptorHttp, "portal", "https://localhost:7443"))["webAdaptor"]["id"];

            Assert.Equal("/arcgis/home", (await client.GetAsync(AdaptorHttp)).Headers.Location.OriginalString);
            var first = JObject.Parse(await client.GetStringAsync(AdaptorHttp + "/sharing/rest?f=json"));
            var second = JObject.Parse(await client.GetStringAsync(AdaptorHttps + "/sharing/rest?f=json"));
            Assert.Equal(first["machine"] + ":7080", (string)first["headers"]["Host"]);
            Assert.Equal(second["machine"] + ":7443", (string)second["headers"]["Host"]);
            Assert.NotEqual((string)first["machine"], (string)second["machine"]);
            Assert.Equal((id, "HTTPS://localhost:5443/arcgis"), ((string)second["headers"]["webAdaptorID"], (string)second["headers"]["X-Forwarded-Request-Context"]));
        }

        /// <summary>
        /// With forwarding on, a user signed in with a client certificate reaches the back end as
        /// REMOTE-USER, encrypted with the registration's shared key, also after a restart; with
        /// forwarding off, or for nobody signed in, there is no REMOTE-USER. A certificate without a
        /// user principal name forwards its user's name.
        /// </summary>
        [Theory]
        [InlineData("server", "http://127.0.0.1:6080", "/rest/info")]
        [InlineData("portal", "https://localhost:7443", "/sharing/rest")]
        public async Task ForwardsTheSignedInUserEncrypted(string component, string url, string path)
        {
            using var standIn = StandIn("--Role=" + component, "--Protocol=HTTPS");
            string configFile = TempFile("WebAdaptor.config");
            using var certificate = ClientCertificate("alice@example.com");
            using var signedIn = Client(certificate);
            using var anonymous = Client();
            using var bobsCertificate = ClientCertificate("bob");
            using var bob = Client(bobsCertificate);
            using (Adaptor(configFile))
            {
                await Register(signedIn, AdaptorHttp, component, url);
                Assert.Equal(JTokenType.Null, JObject.Parse(await signedIn.GetStringAsync(AdaptorHttps + path))["remoteUser"].Type);
            }
            var config = JObject.Parse(File.ReadAllText(configFile));
            config["forwardUserIdentity"] = true;
            File.WriteAllText(configFile, config.ToString());
            using (Adaptor(configFile))
            {
                Assert.Equal("alice@example.com", (string)JObject.Parse(await signedIn.GetStringAsync(AdaptorHttps + path))["remoteUser"]);
                Assert.Equal(JTokenType.Null, JObject.Parse(await anonymous.GetStringAsync(AdaptorHttps + path))["remoteUser"].Type);
                Assert.Equal("bob", (string)JObject.Parse(await bob.GetStringAsync(AdaptorHttps + path))["remoteUser"]);
            }
        }
    }
}
