// Stand-in for the back-end site that the web adaptor talks to (not the real product).
// One process answers for one role on each loopback address it is given, over HTTP and HTTPS.
// Start: dotnet run --project stubs/BackendStandIn -- --Role=server --Addresses=127.0.0.1,127.0.0.2

using System.Net;
using System.Security.Cryptography.X509Certificates;
using BackendStandIn;
using Microsoft.Extensions.FileProviders;

var builder = WebApplication.CreateBuilder(args);

// The optional settings file is watched by polling, so edits are seen even where file events are not.
if (builder.Configuration["Settings"] is { Length: > 0 } settingsFile)
{
    var full = Path.GetFullPath(settingsFile);
    var provider = new PhysicalFileProvider(Path.GetDirectoryName(full)!) { UsePollingFileWatcher = true, UseActivePolling = true };
    builder.Configuration.AddJsonFile(provider, Path.GetFileName(full), optional: true, reloadOnChange: true);
    builder.Configuration.AddCommandLine(args); // the command line still wins over the file
}

Settings settings;
try
{
    settings = new Settings(builder.Configuration);
}
catch (ArgumentException e)
{
    Console.Error.WriteLine(e.Message);
    return 2;
}

X509Certificate2? certificate = null;
if (settings.Https)
{
    var path = FindCertificate(settings.Certificate, builder.Environment.ContentRootPath);
    if (!File.Exists(path))
    {
        Console.Error.WriteLine($"No certificate at {path}: run 'bash stubs/make-certs.sh' first, pass --Certificate=FILE.pfx, or --Https=false.");
        return 2;
    }
    certificate = X509CertificateLoader.LoadPkcs12FromFile(path, "");
    Console.WriteLine($"HTTPS certificate: {path}");
}

builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    foreach (var address in settings.Addresses)
    {
        var ip = IPAddress.Parse(address);
        kestrel.Listen(ip, settings.HttpPort);
        if (certificate is not null) kestrel.Listen(ip, settings.HttpsPort, listen => listen.UseHttps(certificate));
    }
});

var app = builder.Build();
var store = new Store(settings.StateFile);
store.Use(_ => 0); // makes the state file and the RSA key pair on first start
Console.WriteLine($"Back-end stand-in, role {settings.Role}, addresses {string.Join(",", settings.Addresses)}, " +
                  $"HTTP {settings.HttpPort}" + (settings.Https ? $", HTTPS {settings.HttpsPort}" : ", no HTTPS") +
                  $", state file {store.Path}");

var api = new Api(settings, store);
app.UseWebSockets();
app.Run(api.Handle);
app.Run();
return 0;

// The certificate that stubs/make-certs.sh writes: stubs/certs/localhost.pfx, looked for above the
// program's folder, the content root and the current folder, so it is found from the repository.
static string FindCertificate(string? configured, string contentRoot)
{
    if (!string.IsNullOrEmpty(configured)) return Path.GetFullPath(configured);
    var relative = Path.Combine("stubs", "certs", "localhost.pfx");
    foreach (var start in new[] { AppContext.BaseDirectory, contentRoot, Directory.GetCurrentDirectory() })
    {
        for (var dir = new DirectoryInfo(start); dir is not null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, relative);
            if (File.Exists(candidate)) return candidate;
        }
    }
    return Path.GetFullPath(relative);
}
