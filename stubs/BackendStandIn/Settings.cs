// Stand-in for the back-end site that the web adaptor talks to (not the real product).
// Settings come from ASP.NET configuration: command line (--Name=value), environment, and the
// optional JSON file named by Settings. Role, ports, addresses and the state file are read once
// at start; everything else is read from IConfiguration on each request, so editing the
// settings file changes it while the stand-in runs.

namespace BackendStandIn;

public sealed class Settings
{
    private readonly IConfiguration _c;

    public Settings(IConfiguration c)
    {
        _c = c;
        Role = (c["Role"] ?? "server").Trim().ToLowerInvariant();
        if (Role is not ("server" or "portal" or "monitor"))
            throw new ArgumentException($"Role must be server, portal or monitor, not '{Role}'.");
        Addresses = List(c["Addresses"]) is { Length: > 0 } a ? a : ["127.0.0.1"];
        var (http, https) = Role switch { "portal" => (7080, 7443), "monitor" => (30080, 30443), _ => (6080, 6443) };
        HttpPort = int.TryParse(c["HttpPort"], out var hp) ? hp : http;
        HttpsPort = int.TryParse(c["HttpsPort"], out var sp) ? sp : https;
        Https = !bool.TryParse(c["Https"], out var h) || h;
        StateFile = Path.GetFullPath(c["StateFile"] is { Length: > 0 } f ? f
            : Path.Combine(Path.GetTempPath(), $"standin-{Role}-{HttpPort}.json"));
    }

    public string Role { get; }
    public bool IsPortal => Role == "portal";
    public bool IsMonitor => Role == "monitor";
    public string[] Addresses { get; }
    public int HttpPort { get; }
    public int HttpsPort { get; }
    public bool Https { get; }
    public string StateFile { get; }

    public string Protocol => (_c["Protocol"] ?? "HTTP").Trim().ToUpperInvariant();
    public string[] Machines => List(_c["Machines"]) is { Length: > 0 } m ? m : Addresses;
    public string AdminUser => _c["AdminUser"] ?? "admin";
    public string AdminPassword => _c["AdminPassword"] ?? "admin1234";
    public string Version => _c["Version"] ?? (IsMonitor ? "2025.0" : "11.5.0");
    public string WebContextURL => _c["WebContextURL"] ?? "";
    public string[] WorkflowDown => List(_c["WorkflowDown"]);
    public int WebSocketMaxMessageSize => int.TryParse(_c["WebSocketMaxMessageSize"], out var n) ? n : 64;
    public string? Certificate => _c["Certificate"];

    /// <summary>Notebook containers from "c1=127.0.0.2,c2=127.0.0.1".</summary>
    public (string Id, string Machine)[] Containers => List(_c["Containers"])
        .Select(x => x.Split('=', 2))
        .Select(p => (p[0].Trim(), p.Length > 1 ? p[1].Trim() : ""))
        .ToArray();

    private static string[] List(string? value) =>
        (value ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
}
