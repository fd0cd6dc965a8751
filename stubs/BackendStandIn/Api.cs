// Stand-in for the back-end site that the web adaptor talks to (not the real product).
// Answers the calls of the back-end contract for one role (server, portal or monitor), and echoes
// every other request under /arcgis so that a tester can see what came through the adaptor.

using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BackendStandIn;

/// <summary>
/// Answers the adaptor's calls in one role chosen by settings, and echoes back whatever it does not
/// recognize. Handle sends each /arcgis request to Server or Portal by a lowercased path with no
/// trailing slash, and falls back to Echo when they return null. Tokens and registrations live in
/// the shared Store, so a token that GenerateToken issued and the ID that Register created are what
/// WithToken, WithId and RemoteUser later look up. The adaptor therefore has to fetch a token and
/// register before any machines, health or container call will pass the webAdaptorID check.
/// </summary>
public sealed record Reply(int Status, JToken Body);

public sealed class Api(Settings settings, Store store)
{
    private const StringComparison Nocase = StringComparison.OrdinalIgnoreCase;
    private const string IdHeader = "webAdaptorID";
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(60);

    public async Task Handle(HttpContext ctx)
    {
        var path = ctx.Request.Path.Value ?? "/";
        if (!path.Equals("/arcgis", Nocase) && !path.StartsWith("/arcgis/", Nocase))
        {
            await Send(ctx, new Reply(404, Error(404, "Not found.")));
            return;
        }
        if (ctx.WebSockets.IsWebSocketRequest)
        {
            await EchoWebSocket(ctx);
            return;
        }
        if (path == "/arcgis/rest/services" && (HttpMethods.IsGet(ctx.Request.Method) || HttpMethods.IsHead(ctx.Request.Method)))
        {
            ctx.Response.StatusCode = StatusCodes.Status302Found;
            ctx.Response.Headers.Location = "/arcgis/rest/services/";
            return;
        }
        var key = path.TrimEnd('/').ToLowerInvariant();
        var reply = settings.IsPortal ? await Portal(ctx, key) : await Server(ctx, key);
        if (reply is null) await Echo(ctx);
        else await Send(ctx, reply);
    }

    // ---- the calls of each role ----

    private async Task<Reply?> Server(HttpContext ctx, string path)
    {
        switch (path)
        {
            case "/arcgis/admin/generatetoken": return GenerateToken(await Params(ctx), allowEncrypted: true);
            case "/arcgis/admin/publickey": return PublicKey();
            case "/arcgis/admin/info": return await WithToken(ctx, () => Ok(new JObject { ["currentversion"] = settings.Version }));
            case "/arcgis/admin/system/webadaptors": return await WithToken(ctx, List);
            case "/arcgis/admin/system/webadaptors/register": return Register(await Params(ctx));
            case "/arcgis/admin/machines": return WithId(ctx, () => Machines(withProtocol: true));
            case "/arcgis/rest/info/healthcheck": return WithId(ctx, () => Ok(Success(true)));
            case "/arcgis/workflow/healthcheck": return WithId(ctx, () => WorkflowHealth(ctx));
            case "/arcgis/admin/notebooks/containers": return WithId(ctx, Containers);
        }
        return await ById(ctx, path, "/arcgis/admin/system/webadaptors/");
    }

    private async Task<Reply?> Portal(HttpContext ctx, string path)
    {
        switch (path)
        {
            case "/arcgis/sharing/rest/generatetoken": return GenerateToken(await Params(ctx), allowEncrypted: false);
            case "/arcgis/portaladmin": return await WithToken(ctx, () => Ok(new JObject { ["version"] = settings.Version }));
            case "/arcgis/portaladmin/system/webadaptors": return await WithToken(ctx, List);
            case "/arcgis/portaladmin/system/webadaptors/register": return Register(await Params(ctx));
            case "/arcgis/portaladmin/machines": return WithId(ctx, () => Machines(withProtocol: false));
            case "/arcgis/portaladmin/healthcheck": return WithId(ctx, () => Ok(Success(true)));
            case "/arcgis/portaladmin/system/properties":
                return await WithToken(ctx, () => Ok(settings.WebContextURL is { Length: > 0 } url
                    ? new JObject { ["WebContextURL"] = url } : new JObject()));
        }
        return await ById(ctx, path, "/arcgis/portaladmin/system/webadaptors/");
    }

    /// <summary>{prefix}{id} answers the record; {prefix}{id}/unregister removes it.</summary>
    private async Task<Reply?> ById(HttpContext ctx, string path, string prefix)
    {
        if (!path.StartsWith(prefix, Nocase)) return null;
        var rest = path[prefix.Length..].Split('/');
        if (rest.Length == 1) return Record(rest[0]);
        if (rest.Length == 2 && rest[1] == "unregister") return await WithToken(ctx, () => Unregister(rest[0]));
        return null;
    }

    private Reply GenerateToken(Dictionary<string, string> p, bool allowEncrypted)
    {
        string? user = Get(p, "username"), password = Get(p, "password");
        if (allowEncrypted && string.Equals(Get(p, "encrypted"), "true", Nocase))
        {
            try
            {
                using var rsa = Rsa();
                user = Crypto.RsaDecryptHex(rsa, user ?? "");
                password = Crypto.RsaDecryptHex(rsa, password ?? "");
                _ = Crypto.RsaDecryptHex(rsa, Get(p, "client") ?? ""); // the client type is not used further
            }
            catch (Exception e) when (e is CryptographicException or FormatException)
            {
                user = password = null;
            }
        }
        if (user != settings.AdminUser || password != settings.AdminPassword)
            return Ok(Error(400, "Unable to generate token.", "Invalid username or password."));

        var token = Crypto.RandomHex(32);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var expires = now + (long)TokenLifetime.TotalMilliseconds;
        store.Update(s =>
        {
            foreach (var old in s.Tokens.Where(t => t.Value <= now).Select(t => t.Key).ToList()) s.Tokens.Remove(old);
            s.Tokens[token] = expires;
        });
        return Ok(new JObject { ["token"] = token, ["expires"] = expires });
    }

    private Reply PublicKey()
    {
        using var rsa = Rsa();
        var key = rsa.ExportParameters(false);
        return Ok(new JObject { ["publicKey"] = Crypto.Hex(key.Exponent!), ["modulus"] = Crypto.Hex(key.Modulus!) });
    }

    private Reply List() => Ok(new JObject
    {
        ["webAdaptors"] = new JArray(store.Use(s => s.WebAdaptors).Select(r => new JObject
        {
            ["id"] = r.Id, ["webAdaptorURL"] = r.WebAdaptorURL, ["machineName"] = r.MachineName, ["machineIP"] = r.MachineIP,
        })),
    });

    private Reply Register(Dictionary<string, string> p)
    {
        if (!TokenValid(Get(p, "token"))) return Fail("Invalid token.");
        if (Get(p, "webAdaptorURL") is not { Length: > 0 } url) return Fail("Missing parameter 'webAdaptorURL'.");
        var reg = new Registration
        {
            Id = Guid.NewGuid().ToString("N"),
            WebAdaptorURL = url,
            MachineName = Get(p, "machineName") ?? "",
            MachineIP = Get(p, "machineIP") ?? "",
            SharedKey = Crypto.RandomHex(32),
        };
        var sharedKey = reg.SharedKey; // portal and monitor send it as plain text
        if (settings.Role == "server")
        {
            if (Get(p, "publicKey") is not { Length: > 0 } exponent || Get(p, "modulus") is not { Length: > 0 } modulus)
                return Fail("Missing parameter 'publicKey' or 'modulus'.");
            try
            {
                sharedKey = Crypto.RsaEncryptHex(exponent, modulus, reg.SharedKey);
            }
            catch (Exception e)
            {
                return Fail("Invalid public key: " + e.Message);
            }
        }
        store.Update(s =>
        {
            // A portal keeps one registration for each adaptor URL.
            if (settings.IsPortal) s.WebAdaptors.RemoveAll(r => string.Equals(r.WebAdaptorURL, url, Nocase));
            s.WebAdaptors.Add(reg);
        });
        var reply = new JObject
        {
            ["status"] = "success",
            ["webAdaptor"] = new JObject { ["id"] = reg.Id, ["webAdaptorURL"] = reg.WebAdaptorURL },
            ["sharedKey"] = sharedKey,
        };
        if (!settings.IsPortal)
        {
            reply["httpPort"] = settings.HttpPort;
            reply["httpsPort"] = settings.HttpsPort;
            reply["protocol"] = settings.Protocol;
        }
        return Ok(reply);
    }

    private Reply Unregister(string id) =>
        store.Use(s => s.WebAdaptors.RemoveAll(r => string.Equals(r.Id, id, Nocase)) > 0, write: true)
            ? Ok(new JObject { ["status"] = "success" })
            : Fail($"Web adaptor '{id}' is not registered.");

    private Reply Record(string id) => store.Use(s => s.Find(id)) is { } r
        ? Ok(new JObject { ["id"] = r.Id, ["webAdaptorURL"] = r.WebAdaptorURL, ["webSocketMaxMessageSize"] = settings.WebSocketMaxMessageSize })
        : new Reply(404, Error(404, $"Web adaptor '{id}' not found."));

    private Reply Machines(bool withProtocol)
    {
        var reply = new JObject { ["machines"] = new JArray(settings.Machines.Select(m => new JObject { ["machineName"] = m })) };
        if (withProtocol) reply["protocol"] = settings.Protocol;
        return Ok(reply);
    }

    private Reply WorkflowHealth(HttpContext ctx) =>
        settings.WorkflowDown.Contains(LocalAddress(ctx)) ? new Reply(503, Success(false)) : Ok(Success(true));

    private Reply Containers() => Ok(new JObject
    {
        ["containers"] = new JArray(settings.Containers.Select(c => new JObject { ["id"] = c.Id, ["machineName"] = c.Machine })),
    });

    // ---- the stand-in's own answers ----

    private async Task Echo(HttpContext ctx)
    {
        var req = ctx.Request;
        var machine = LocalAddress(ctx);
        var body = await new StreamReader(req.Body, Encoding.UTF8).ReadToEndAsync(ctx.RequestAborted);
        var headers = new JObject();
        foreach (var (name, value) in req.Headers) headers[name] = value.ToString();
        // The path as it came on the wire (not decoded), so that a tester sees what the proxy sent.
        var raw = ctx.Features.Get<IHttpRequestFeature>()?.RawTarget ?? req.Path.Value ?? "";
        ctx.Response.Headers["X-Standin-Machine"] = machine;
        await Send(ctx, Ok(new JObject
        {
            ["machine"] = machine,
            ["method"] = req.Method,
            ["path"] = raw.Split('?')[0],
            ["query"] = req.QueryString.Value ?? "",
            ["headers"] = headers,
            ["remoteUser"] = RemoteUser(ctx),
            ["body"] = body,
        }));
    }

    private JToken RemoteUser(HttpContext ctx)
    {
        var value = ctx.Request.Headers["REMOTE-USER"].ToString();
        if (value.Length == 0) return JValue.CreateNull();
        if (Registered(ctx) is not { } reg) return "error: the webAdaptorID header names no registered web adaptor";
        try
        {
            return Crypto.DecryptRemoteUser(value, reg.SharedKey);
        }
        catch (Exception e) when (e is CryptographicException or FormatException)
        {
            return "error: cannot decrypt REMOTE-USER: " + e.Message;
        }
    }

    private static async Task EchoWebSocket(HttpContext ctx)
    {
        var h = ctx.Request.Headers;
        Console.WriteLine($"WebSocket {LocalAddress(ctx)} {ctx.Request.Path}{ctx.Request.QueryString} " +
                          $"Cookie=\"{h.Cookie}\" Authorization=\"{h.Authorization}\" webAdaptorID=\"{h[IdHeader]}\"");
        var ct = ctx.RequestAborted;
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync(ctx.WebSockets.WebSocketRequestedProtocols.FirstOrDefault());
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, ct);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseAsync(r.CloseStatus ?? WebSocketCloseStatus.Empty, r.CloseStatusDescription, ct);
                    return;
                }
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                await ws.SendAsync(message.ToArray(), r.MessageType, endOfMessage: true, ct);
                message.SetLength(0);
            }
        }
        catch (Exception e) when (e is WebSocketException or OperationCanceledException)
        {
            // the client went away without a close handshake
        }
    }

    // ---- helpers ----

    private async Task<Reply> WithToken(HttpContext ctx, Func<Reply> then) =>
        TokenValid(Get(await Params(ctx), "token")) ? then() : Ok(Error(498, "Invalid token."));

    private Reply WithId(HttpContext ctx, Func<Reply> then) => Registered(ctx) is not null
        ? then()
        : new Reply(403, Error(403, "The webAdaptorID header names no registered web adaptor."));

    private bool TokenValid(string? token) => !string.IsNullOrEmpty(token) && store.Use(s =>
        s.Tokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    private Registration? Registered(HttpContext ctx)
    {
        var id = ctx.Request.Headers[IdHeader].ToString();
        return store.Use(s => s.Find(id));
    }

    private RSA Rsa()
    {
        var rsa = RSA.Create();
        rsa.ImportFromPem(store.Use(s => s.PrivateKeyPem));
        return rsa;
    }

    /// <summary>Query string and form (or urlencoded body) fields together; the form wins.</summary>
    private static async Task<Dictionary<string, string>> Params(HttpContext ctx)
    {
        var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in ctx.Request.Query) fields[k] = v.ToString();
        if (ctx.Request.HasFormContentType)
        {
            foreach (var (k, v) in await ctx.Request.ReadFormAsync(ctx.RequestAborted)) fields[k] = v.ToString();
        }
        else
        {
            var body = await new StreamReader(ctx.Request.Body).ReadToEndAsync(ctx.RequestAborted);
            foreach (var (k, v) in QueryHelpers.ParseQuery(body)) fields[k] = v.ToString();
        }
        return fields;
    }

    private static string? Get(Dictionary<string, string> p, string name) => p.TryGetValue(name, out var v) ? v : null;

    private static string LocalAddress(HttpContext ctx)
    {
        var ip = ctx.Connection.LocalIpAddress;
        if (ip is { IsIPv4MappedToIPv6: true }) ip = ip.MapToIPv4();
        return ip?.ToString() ?? "";
    }

    private static Reply Ok(JToken body) => new(200, body);

    private static Reply Fail(string message) => Ok(new JObject { ["status"] = "error", ["messages"] = new JArray(message) });

    private static JObject Success(bool ok) => new() { ["success"] = ok };

    private static JObject Error(int code, string message, params string[] details)
    {
        var error = new JObject { ["code"] = code, ["message"] = message };
        if (details.Length > 0) error["details"] = new JArray(details.Cast<object>().ToArray());
        return new JObject { ["error"] = error };
    }

    private static async Task Send(HttpContext ctx, Reply reply)
    {
        ctx.Response.StatusCode = reply.Status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        await ctx.Response.WriteAsync(reply.Body.ToString(Formatting.None), ctx.RequestAborted);
    }
}
