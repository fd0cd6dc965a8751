/*
 * Starts the adaptor with a path to a WebAdaptor.config that does not exist. Forwarded requests
 * and bad registration forms must both be answered with the error page, and the log must hold the
 * localized text.
 */
using System.Net;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Framework.Implementation;
using ESRI.ArcGIS.WebAdaptor.WebAdaptor.Utils;
using Xunit;
using static WebAdaptor.Tests.RunningProgram;

namespace WebAdaptor.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Started with no WebAdaptor.config: the error pages, with their localized texts and the
        /// help link, also in the log.
        /// </summary>
        [Fact]
        public async Task UnregisteredAdaptorAnswersTheErrorPage()
        {
            // TempFile only names a path in a new directory, so the adaptor finds no config there.
            using var adaptor = Adaptor(TempFile("WebAdaptor.config"));
            using var client = Client();

            var response = await client.GetAsync(AdaptorHttp + "/rest/services");
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            string page = await response.Content.ReadAsStringAsync();
            Assert.Contains("<title>Application error</title>", page);
            Assert.Contains("The web adaptor is not configured yet.", page);
            // The help link is the version's major and minor part placed between the two help
            // constants.
            Assert.Contains("href=\"" + WebAdaptorConstants.HELP_PREFIX + WebAdaptorVersionManager.GetMajorAndMinorVersion() + WebAdaptorConstants.HELP_SUFFIX + "\"", page);

            // An empty URL and an unknown component name each get their own message.
            await ServerRegistrationTests.AssertErrorPage(client, "server", "", "admin1234", "Enter the component's URL");
            await ServerRegistrationTests.AssertErrorPage(client, "gisserver", "http://127.0.0.1:6080", "admin1234", "Choose the component to register with");
            Assert.Contains("The web adaptor is not configured yet.", adaptor.Output);
            // The log holds the localized text, never the resource key.
            Assert.DoesNotContain("wa_server_not_configured_status", adaptor.Output);
        }
    }
}
