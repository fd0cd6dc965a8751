// Stand-in for the back-end site that the web adaptor talks to (not the real product).
// Everything it keeps lives in one JSON state file, shared by every process of one site (one
// process per machine address). Each call opens the file exclusively (FileShare.None, which
// .NET on Linux backs with a file lock), reads it, changes it and writes it back, so nothing is
// cached between requests and a registration made through one process is seen by the others.

using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BackendStandIn;

public sealed class Registration
{
    public string Id { get; set; } = "";
    public string WebAdaptorURL { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string MachineIP { get; set; } = "";
    public string SharedKey { get; set; } = "";
}

public sealed class State
{
    public string PrivateKeyPem { get; set; } = "";
    public List<Registration> WebAdaptors { get; set; } = [];
    /// <summary>Issued tokens and their expiry, in milliseconds since 1970.</summary>
    public Dictionary<string, long> Tokens { get; set; } = [];

    public Registration? Find(string? id) =>
        string.IsNullOrEmpty(id) ? null
        : WebAdaptors.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase));
}

public sealed class Store(string path)
{
    private static readonly object Gate = new();
    private static readonly JsonSerializerSettings Json = new()
    {
        Formatting = Formatting.Indented,
        ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
    };

    public string Path => path;

    /// <summary>Reads the state under the file lock; writes it back when <paramref name="write"/> is set.</summary>
    public T Use<T>(Func<State, T> action, bool write = false)
    {
        lock (Gate)
        {
            using var file = OpenLocked();
            var text = new StreamReader(file, Encoding.UTF8, leaveOpen: true).ReadToEnd();
            var state = string.IsNullOrWhiteSpace(text) ? new State() : JsonConvert.DeserializeObject<State>(text, Json) ?? new State();
            if (string.IsNullOrEmpty(state.PrivateKeyPem))
            {
                using var rsa = RSA.Create(2048);
                state.PrivateKeyPem = rsa.ExportRSAPrivateKeyPem();
                write = true;
            }
            var result = action(state);
            if (write)
            {
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(state, Json));
                file.SetLength(0);
                file.Position = 0;
                file.Write(bytes);
                file.Flush(true);
            }
            return result;
        }
    }

    public void Update(Action<State> action) => Use(s => { action(s); return 0; }, write: true);

    private FileStream OpenLocked()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException) when (attempt < 400)
            {
                Thread.Sleep(25); // another process holds the file; try again for up to ~10 s
            }
        }
    }
}
