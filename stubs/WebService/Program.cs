// Stand-in for the remote-desktop web service that the connector talks to, for tests on this
// machine: the website host over HTTPS (connection credentials, RDP configuration, pulses and
// connector activity), the service's TLS relay and an RDP host that answers what it receives.
// Users come from data.json beside it; connections are made by the test run through /test routes.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
int Port(string name) => int.Parse(builder.Configuration[name] ?? throw new ArgumentException($"--{name}=PORT is missing"));
var servicePort = Port("ServicePort");
var webSitePort = Port("WebSitePort");
var relayPort = Port("RelayPort");
var rdpPort = Port("RdpPort");

var certificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(AppContext.BaseDirectory, "localhost.pfx"), null);
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
var connections = new ConcurrentDictionary<string, Connection>();
var records = new ConcurrentQueue<JsonObject>();

builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, servicePort);
    kestrel.Listen(IPAddress.Loopback, webSitePort, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
var service = $"*:{servicePort}";
var webSite = $"*:{webSitePort}";

void Record(string kind, JsonNode body) => records.Enqueue(new JsonObject { ["kind"] = kind, ["body"] = body });

Connection MakeConnection(JsonObject request)
{
    var connection = new Connection(
        Guid.NewGuid().ToString("N"),
        Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)),
        (Guid)request["machineId"],
        (Guid)request["userId"],
        Guid.NewGuid(),
        (string)request["login"],
        (string)request["password"],
        (string)request["appName"]);
    connections[connection.Id] = connection;
    return connection;
}

string ConnectorUri(Connection connection) =>
    $"fenlelio://connect?connectionId={connection.Id}&decryptionKey={Uri.EscapeDataString(connection.DecryptionKey)}" +
    $"&webSiteHost=localhost:{webSitePort}" + (connection.AppName == null ? "" : $"&appName={Uri.EscapeDataString(connection.AppName)}");

// For the test run: make a connection and read what the website recorded.
app.MapPost("/test/connections", (JsonObject request) =>
    Results.Json(new { connectorUri = ConnectorUri(MakeConnection(request)) })).RequireHost(service);
app.MapGet("/test/records", () => Results.Json(records.ToArray())).RequireHost(service);

// The website host.
app.MapGet("/api/Connectors/GetConnectionCredentials", (string connectionId) =>
{
    if (!connections.TryGetValue(connectionId, out var connection))
        return Results.NotFound();

    var credentials = new JsonObject
    {
        ["MachineId"] = connection.MachineId,
        ["UserId"] = connection.UserId,
        ["HybridConnectionId"] = connection.HybridConnectionId,
        ["Login"] = connection.Login,
        ["Password"] = connection.Password,
        ["FenleLioRelayPublicAddress"] = $"localhost:{relayPort}"
    };
    return Results.Json(new { credentials = Encrypt(credentials.ToJsonString(), connection.DecryptionKey) });
}).RequireHost(webSite);

app.MapGet("/api/Connectors/GetUserRdpConfiguration", (Guid userId) =>
{
    var user = data["users"].AsArray().FirstOrDefault(u => (Guid)u["id"] == userId);
    return Results.Json(user?["rdpConfiguration"] ?? new JsonArray());
}).RequireHost(webSite);

app.MapPost("/api/Connectors/Pulse", (JsonObject body) => Record("pulse", body)).RequireHost(webSite);
app.MapPost("/api/Connectors/LogConnectorActivity", (JsonObject body) => Record("activity", body)).RequireHost(webSite);

// The TLS relay: checks the initialization line, then pipes to the RDP host.
_ = ServeTcp(relayPort, async client =>
{
    using var tls = new SslStream(client.GetStream());
    await tls.AuthenticateAsServerAsync(certificate);
    var line = await ReadLine(tls);
    var parts = line.Split('|');
    var accepted = parts.Length == 4 && parts[0] == "initialization" && parts[1] == "connector" &&
        connections.Values.Any(c => c.HybridConnectionId.ToString() == parts[2] && c.UserId.ToString() == parts[3]);
    Record("relay", new JsonObject { ["line"] = line, ["accepted"] = accepted });
    if (!accepted)
        return;

    using var rdpHost = new TcpClient();
    await rdpHost.ConnectAsync(IPAddress.Loopback, rdpPort);
    var rdpStream = rdpHost.GetStream();
    await Task.WhenAny(tls.CopyToAsync(rdpStream), rdpStream.CopyToAsync(tls));
});

// The RDP host behind the relays: answers what it receives.
_ = ServeTcp(rdpPort, async client =>
{
    var stream = client.GetStream();
    await stream.CopyToAsync(stream);
});

app.Run();

async Task ServeTcp(int port, Func<TcpClient, Task> serve)
{
    var listener = new TcpListener(IPAddress.Loopback, port);
    listener.Start();
    while (true)
    {
        var client = await listener.AcceptTcpClientAsync();
        _ = Task.Run(async () =>
        {
            using (client)
            {
                try { await serve(client); }
                catch (Exception e) when (e is IOException or SocketException or AuthenticationException) { }
            }
        });
    }
}

static async Task<string> ReadLine(Stream stream)
{
    var line = new List<byte>();
    var one = new byte[1];
    while (line.Count < 1024 && await stream.ReadAsync(one) == 1 && one[0] != '\n')
        line.Add(one[0]);
    return Encoding.UTF8.GetString(line.ToArray());
}

// Encrypted as the connector's TgCredentialsDecryptionService decrypts: AES with key and IV
// derived by PBKDF2 (SHA-1, 1000 rounds) from the connection's key and the connector's salt,
// over the UTF-16 text.
static string Encrypt(string text, string key)
{
    var derived = Rfc2898DeriveBytes.Pbkdf2(key, Encoding.UTF8.GetBytes("<DECRYPTION_SALT_PLACEHOLDER>"), 1000, HashAlgorithmName.SHA1, 48);
    using var aes = Aes.Create();
    aes.Key = derived[..32];
    aes.IV = derived[32..];
    return Convert.ToBase64String(aes.EncryptCbc(Encoding.Unicode.GetBytes(text), aes.IV));
}

record Connection(string Id, string DecryptionKey, Guid MachineId, Guid UserId, Guid HybridConnectionId, string Login, string Password, string AppName);
