using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using static WebAdaptor.Tests.RunningProgram;

namespace WebAdaptor.Tests
{
    /// <summary>
    /// Forwarding requests to the machines of a server-type component.
    /// </summary>
    public class ForwardingTests
    {
        [Fact]
        public async Task ForwardsRequestsToTheMachinesInTurn()
        {
            // Listening on two addresses lets successive requests show the adaptor's turns in the
            // echoed machine.
            using var standIn = StandIn("--Addresses=127.0.0.1,127.0.0.2");
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using var client = Client();
            string id = (string)(await Register(client, AdaptorHttp, "server", "http://127.0.0.1:6080"))["webAdaptor"]["id"];

            // A GET on the adaptor's root is redirected to the services path, and the Location is
            // compared as a relative string.
            Assert.Equal("/arcgis/rest/services", (await client.GetAsync(AdaptorHttp)).Headers.Location.OriginalString);
            var request = new HttpRequestMessage(HttpMethod.Post, AdaptorHttp + "/rest/services/A/MapServer/query?f=json")
            {
                Content = new FormUrlEncodedContent(new Dictionary<string, string> { ["where"] = "1=1" })
            };
            request.Headers.Add("Cookie", "a=1");
            var response = await client.SendAsync(request);
            var echo = JObject.Parse(await response.Content.ReadAsStringAsync());
            // The echoed path is the raw target with the query cut off, and the form body arrives
            // still encoded, so "=" shows as %3D.
            Assert.Equal(("POST", "/arcgis/rest/services/A/MapServer/query", "?f=json", "where=1%3D1"), ((string)echo["method"], (string)echo["path"], (string)echo["query"], (string)echo["body"]));
            var headers = echo["headers"];
            Assert.Equal(("application/x-www-form-urlencoded", "a=1", id), ((string)headers["Content-Type"], (string)headers["Cookie"], (string)headers["webAdaptorID"]));
            Assert.Equal(("HTTPS://localhost:5080/arcgis", "127.0.0.1"), ((string)headers["X-Forwarded-Request-Context"], (string)headers["X-Forwarded-For"]));
            Assert.Equal((string)echo["machine"], response.Headers.GetValues("X-Standin-Machine").Single());

            var json = await client.PostAsync(AdaptorHttp + "/rest/info", new StringContent("{\"a\":1}", Encoding.UTF8, "application/json"));
            var second = JObject.Parse(await json.Content.ReadAsStringAsync());
            Assert.Equal("{\"a\":1}", (string)second["body"]);
            // The second request goes to the other address, which proves the turns alternate.
            Assert.NotEqual((string)echo["machine"], (string)second["machine"]);

            // The component's protocol is HTTP: an HTTPS request is refused.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync(AdaptorHttps + "/rest/info")).StatusCode);
            // The refusal reason shows up only in the adaptor's console output, not in the 500
            // response.
            Assert.Contains("is not the protocol that the site accepts", adaptor.Output);
        }

        /// <summary>
        /// Over HTTPS to a component whose protocol is HTTPS: the back end's relative redirect comes
        /// back pointing at the adaptor; an HTTP request is refused.
        /// </summary>
        [Fact]
        public async Task RewritesRedirectsAndRefusesTheOtherProtocol()
        {
            using var standIn = StandIn("--Protocol=HTTPS");
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using var client = Client();
            await Register(client, AdaptorHttp, "server", "http://127.0.0.1:6080");

            var response = await client.GetAsync(AdaptorHttps + "/rest/services");
            Assert.Equal(HttpStatusCode.Found, response.StatusCode);
            Assert.Equal("https://localhost:5443/arcgis/rest/services/", response.Headers.Location.ToString());
            // The trailing slash avoids the redirect, so the 500 can only come from the protocol
            // refusal.
            Assert.Equal(HttpStatusCode.InternalServerError, (await client.GetAsync(AdaptorHttp + "/rest/services/")).StatusCode);
        }

        /// <summary>
        /// The administrative endpoint is refused until WebAdaptor.config turns administrative
        /// access on; the adaptor comes up registered after a restart.
        /// </summary>
        [Fact]
        public async Task AdministrativeEndpointNeedsAdminAccess()
        {
            using var standIn = StandIn();
            string configFile = TempFile("WebAdaptor.config");
            using var client = Client();
            // The first adaptor writes the registration into the config file and is disposed
            // before the file is edited.
            using (var adaptor = Adaptor(configFile))
            {
                await Register(client, AdaptorHttp, "server", "http://127.0.0.1:6080");
                var refused = await client.GetAsync(AdaptorHttp + "/admin/machines?f=json");
                Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
                Assert.Equal("Administrative access through the web adaptor is not enabled.", await refused.Content.ReadAsStringAsync());
            }
            // The edit is picked up only because a new adaptor process reads the file at start; it
            // is not registered again.
            var config = JObject.Parse(File.ReadAllText(configFile));
            config["enableAdminAccess"] = true;
            File.WriteAllText(configFile, config.ToString());
            using (var adaptor = Adaptor(configFile))
            {
                var machines = JObject.Parse(await client.GetStringAsync(AdaptorHttp + "/admin/machines?f=json"));
                Assert.Equal("127.0.0.1", (string)machines["machines"][0]["machineName"]);
            }
        }

        /// <summary>
        /// A notebook's requests go to the machine that holds its container, also for a container
        /// that the adaptor learns of only then.
        /// </summary>
        [Fact]
        public async Task NotebookRequestsGoToTheirContainersMachine()
        {
            string state = TempFile("state.json");
            using var client = Client();
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using (StandIn("--HttpPort=11080", "--HttpsPort=11443", "--Addresses=127.0.0.1,127.0.0.2", "--Containers=c1=127.0.0.2", "--StateFile=" + state))
            {
                await Register(client, AdaptorHttp, "notebookserver", "http://127.0.0.1:11080");
                Assert.Equal(new[] { "127.0.0.2", "127.0.0.2" }, await Machines(client, "/notebooks/c1/api/kernels", "/notebooks/c1/api/kernels"));
            }
            using (StandIn("--HttpPort=11080", "--HttpsPort=11443", "--Addresses=127.0.0.1,127.0.0.2", "--Containers=c1=127.0.0.2,c2=127.0.0.1", "--StateFile=" + state))
            {
                Assert.Equal(new[] { "127.0.0.1", "127.0.0.1" }, await Machines(client, "/notebooks/c2/api", "/notebooks/c2/api"));
            }
        }

        /// <summary>
        /// Workflow requests go only to the machines whose workflow check is healthy.
        /// </summary>
        [Fact]
        public async Task WorkflowRequestsSkipMachinesWithAFailedWorkflowCheck()
        {
            using var standIn = StandIn("--HttpPort=13080", "--HttpsPort=13443", "--Addresses=127.0.0.1,127.0.0.2", "--WorkflowDown=127.0.0.2");
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using var client = Client();
            await Register(client, AdaptorHttp, "workflowmanagerserver", "http://127.0.0.1:13080");

            // All three workflow requests avoid 127.0.0.2.
            Assert.Equal(new[] { "127.0.0.1", "127.0.0.1", "127.0.0.1" }, await Machines(client, "/workflow/jobs", "/workflow/jobs", "/workflow/jobs"));
            // Requests outside the workflow path still alternate over both machines.
            Assert.Equal(2, (await Machines(client, "/rest/info", "/rest/info")).Distinct().Count());
        }

        /// <summary>
        /// The machines that answered the adaptor's requests for the given paths.
        /// </summary>
        internal static async Task<string[]> Machines(HttpClient client, params string[] paths)
        {
            var machines = new List<string>();
            foreach (var path in paths)
            {
                machines.Add((string)JObject.Parse(await client.GetStringAsync(AdaptorHttp + path))["machine"]);
            }
            return machines.ToArray();
        }
    }
}
