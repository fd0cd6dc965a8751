/*
 * Launches the back-end and adaptor builds as child dotnet processes and gives tests helpers
 * around them. The constructor starts a process and collects its standard output and error into
 * one buffer. It then blocks until a line containing "Application started" appears or 60 seconds
 * pass, so a returned RunningProgram is already listening. StandIn and Adaptor find the built DLLs
 * under the repository root, located by walking up to the solution file. Client,
 * ClientCertificate, Register and AdminToken are static helpers the test classes import, and
 * Dispose kills the whole process tree.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WebAdaptor.Tests
{
    /// <summary>
    /// Starts the programs as a user does, each its own process: the back end's stand-in and the
    /// adaptor, from the solution's build output.
    /// </summary>
    internal sealed class RunningProgram : IDisposable
    {
        /// <summary>
        /// These match the --urls passed in Adaptor; only one adaptor can listen on ports 5080 and
        /// 5443 at a time.
        /// </summary>
        internal const string AdaptorHttp = "http://localhost:5080/arcgis";
        internal const string AdaptorHttps = "https://localhost:5443/arcgis";

        private readonly Process _process;
        private readonly StringBuilder _output = new();
        private bool _stopped;
        /// <summary>
        /// RunContinuationsAsynchronously keeps TrySetResult, called from the output callback, from
        /// running waiting continuations inline on that callback's thread.
        /// </summary>
        private readonly TaskCompletionSource _started = new(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>
        /// Computed once, when the type is first used; every build and certificate path is relative
        /// to it.
        /// </summary>
        internal static readonly string Root = FindRoot();

        internal static string Certificates => Path.Combine(Root, "stubs", "certs");

        private RunningProgram(string dll, IEnumerable<string> arguments)
        {
            // Redirected streams require UseShellExecute to be off; ArgumentList passes each
            // argument as given, with no hand quoting.
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            start.ArgumentList.Add(dll);
            foreach (var argument in arguments)
            {
                start.ArgumentList.Add(argument);
            }
            _process = new Process { StartInfo = start };
            // Both streams feed the same buffer, so Output interleaves them in arrival order and
            // either stream can signal the start.
            _process.OutputDataReceived += (_, line) => Record(line.Data);
            _process.ErrorDataReceived += (_, line) => Record(line.Data);
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // A program that never logs the start line is killed after 60 seconds, and the
            // exception carries everything it printed.
            if (!_started.Task.Wait(TimeSpan.FromSeconds(60)))
            {
                Dispose();
                throw new Exception("did not start: " + Output);
            }
        }

        /// <summary>
        /// A stand-in role with its own state file unless the settings name one.
        /// </summary>
        internal static RunningProgram StandIn(params string[] settings)
        {
            var all = settings.Any(s => s.StartsWith("--StateFile=")) ? settings : settings.Append("--StateFile=" + TempFile("state.json"));
            return new RunningProgram(Build("stubs/BackendStandIn", "BackendStandIn.dll"), all);
        }

        /// <summary>
        /// The adaptor on http://localhost:5080 and https://localhost:5443, with the given
        /// WebAdaptor.config.
        /// </summary>
        internal static RunningProgram Adaptor(string configFile, params string[] settings)
        {
            // Extra settings are appended after the listening URLs, the default Kestrel
            // certificate and the config path.
            return new RunningProgram(Build("src", "ESRI.ArcGIS.WebAdaptor.dll"), new[]
            {
                "--urls=http://localhost:5080;https://localhost:5443",
                "--Kestrel:Certificates:Default:Path=" + Path.Combine(Certificates, "localhost.pfx"),
                "--ConfigFilePath=" + configFile
            }.Concat(settings));
        }

        internal string Output
        {
            // Locked because the output callbacks append from other threads while a test reads.
            get { lock (_output) return _output.ToString(); }
        }

        internal static string TempFile(string name)
        {
            // Every call creates a new directory, so equal names never clash between calls; the
            // file itself is not created.
            return Path.Combine(Directory.CreateTempSubdirectory("webadaptor").FullName, name);
        }

        /// <summary>
        /// A client that shows redirects and carries the given client certificate.
        /// </summary>
        internal static HttpClient Client(X509Certificate2 certificate = null)
        {
            // Redirects are not followed, so tests can read the Location header, and cookies are
            // not kept, so each request carries only the headers a test sets.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            if (certificate != null)
            {
                handler.ClientCertificates.Add(certificate);
            }
            return new HttpClient(handler);
        }

        /// <summary>
        /// A client certificate named by the part before the '@', signed by the stand-in's
        /// authority, which this machine trusts; a name with an '@' is its user principal name.
        /// </summary>
        internal static X509Certificate2 ClientCertificate(string userPrincipalName)
        {
            using var authority = X509Certificate2.CreateFromPemFile(Path.Combine(Certificates, "ca.crt"), Path.Combine(Certificates, "ca.key"));
            using var key = RSA.Create(2048);
            // For "user@domain" the subject is CN=user and the full name also goes into the
            // subject alternative name; a name without '@' sets only the CN.
            var request = new CertificateRequest("CN=" + userPrincipalName.Split('@')[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (userPrincipalName.Contains('@'))
            {
                var names = new SubjectAlternativeNameBuilder();
                names.AddUserPrincipalName(userPrincipalName);
                request.CertificateExtensions.Add(names.Build());
            }
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
            // Signed by the authority, valid from the authority's own start time until a day from
            // now, with a random 8-byte serial number.
            using var certificate = request.Create(authority, authority.NotBefore, DateTimeOffset.Now.AddDays(1), RandomNumberGenerator.GetBytes(8));
            // The created certificate holds only the public key; CopyWithPrivateKey returns a copy
            // with the key attached, while the original is disposed by its using.
            return certificate.CopyWithPrivateKey(key);
        }

        internal static async Task<JObject> Register(HttpClient client, string adaptorUrl, string component, string url, string password = "admin1234")
        {
            // Posts the same form a user submits, with reindex set to false; a status other than
            // 200 fails with the response body as the message.
            var response = await client.PostAsync(adaptorUrl + "/webadaptor", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["component"] = component, ["url"] = url, ["username"] = "admin", ["password"] = password, ["reindex"] = "false"
            }));
            string body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return JObject.Parse(body);
        }

        /// <summary>
        /// An admin token of the stand-in's own, from its generateToken URL.
        /// </summary>
        internal static async Task<string> AdminToken(string tokenUrl)
        {
            using var client = Client();
            var credentials = new FormUrlEncodedContent(new Dictionary<string, string> { ["username"] = "admin", ["password"] = "admin1234", ["f"] = "json" });
            // Returns null when the reply has no token field.
            return (string)JObject.Parse(await (await client.PostAsync(tokenUrl, credentials)).Content.ReadAsStringAsync())["token"];
        }

        /// <summary>
        /// Stops the program, as a machine that goes down; a second call does nothing.
        /// </summary>
        public void Dispose()
        {
            // Dispose can run twice, once from a failed start and once from a using, and the flag
            // makes the second call return at once.
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            // Kill(true) ends the whole process tree, and WaitForExit ensures the process has
            // ended before Dispose returns.
            _process.Kill(true);
            _process.WaitForExit();
            _process.Dispose();
        }

        private void Record(string line)
        {
            // A null line marks the end of a redirected stream.
            if (line == null)
            {
                return;
            }
            lock (_output)
            {
                _output.AppendLine(line);
            }
            // The ASP.NET Core host logs this line once it is listening; TrySetResult lets any
            // later match pass without effect.
            if (line.Contains("Application started"))
            {
                _started.TrySetResult();
            }
        }

        private static string Build(string project, string dll)
        {
            // The same configuration (Debug, Release) as the tests were built in.
            string configuration = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory)).Parent.Name;
            return Path.Combine(Root, project, "bin", configuration, "net10.0", dll);
        }

        private static string FindRoot()
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            // Walks up from the test output to the directory holding BackEnd.slnx; with no such
            // file above, directory becomes null and the loop fails with a NullReferenceException.
            while (!File.Exists(Path.Combine(directory.FullName, "BackEnd.slnx")))
            {
                directory = directory.Parent;
            }
            return directory.FullName;
        }
    }
}
