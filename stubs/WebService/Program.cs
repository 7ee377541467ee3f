// Stand-in for the remote-desktop web service that the connector talks to, for tests on this
// machine: the service root over HTTP (sign-in, account, machines, apps, encryption, connectors,
// pane rules; a session cookie from auth/authenticateuser; the ASP.NET SignalR 2 hub over long
// polling, which pushes sign-in codes), the website host over HTTPS (connection credentials, RDP configuration, pulses and
// connector activity), the service's TLS relay, the Azure Relay hybrid-connection endpoint over
// WSS and an RDP host behind both relays that answers what it receives.
// Users come from data.json beside it; connections are made by the test run through /test routes.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.WebUtilities;

var builder = WebApplication.CreateBuilder(args);
int Port(string name) => int.Parse(builder.Configuration[name] ?? throw new ArgumentException($"--{name}=PORT is missing"));
var servicePort = Port("ServicePort");
var webSitePort = Port("WebSitePort");
var relayPort = Port("RelayPort");
var rdpPort = Port("RdpPort");
var hybridConnectionPort = Port("HybridConnectionPort");

var certificate = X509CertificateLoader.LoadPkcs12FromFile(Path.Combine(AppContext.BaseDirectory, "localhost.pfx"), null);
var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")));
var connections = new ConcurrentDictionary<string, Connection>();
var sessions = new ConcurrentDictionary<string, JsonNode>();
var failedSignIns = new ConcurrentDictionary<string, int>();
var eulaAccepted = new ConcurrentDictionary<string, bool>();
var lastConnectorUri = new ConcurrentDictionary<string, DateTime>();
var encryptionKey = RandomNumberGenerator.GetBytes(32);
var hubConnections = new ConcurrentDictionary<string, HubClient>();
var pushedCodes = new ConcurrentDictionary<Guid, string>();
var records = new ConcurrentQueue<JsonObject>();

builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, servicePort);
    kestrel.Listen(IPAddress.Loopback, webSitePort, listen => listen.UseHttps(certificate));
    kestrel.Listen(IPAddress.Loopback, hybridConnectionPort, listen => listen.UseHttps(certificate));
});
var app = builder.Build();
app.UseWebSockets();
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
        (string)request["appName"],
        (string)request["relay"] == "azure",
        (string)request["relayKeyName"] ?? "RootManageSharedAccessKey",
        (string)request["relayKey"] ?? (string)data["relayKeys"]["RootManageSharedAccessKey"]);
    connections[connection.Id] = connection;
    return connection;
}

string ConnectorUri(Connection connection) =>
    $"fenlelio://connect?connectionId={connection.Id}&decryptionKey={Uri.EscapeDataString(connection.DecryptionKey)}" +
    $"&webSiteHost=localhost:{webSitePort}" + (connection.AppName == null ? "" : $"&appName={Uri.EscapeDataString(connection.AppName)}");

// For the test run: make a connection and read what the website recorded.
app.MapPost("/test/connections", (JsonObject request) =>
{
    var connection = MakeConnection(request);
    return Results.Json(new { connectorUri = ConnectorUri(connection), hybridConnectionId = connection.HybridConnectionId });
}).RequireHost(service);
app.MapGet("/test/records", () => Results.Json(records.ToArray())).RequireHost(service);

app.MapPost("/test/expire-sessions", () => sessions.Clear()).RequireHost(service);

// The service root.
JsonNode FindUser(string email) => data["users"].AsArray().FirstOrDefault(u => string.Equals((string)u["email"], email, StringComparison.OrdinalIgnoreCase));
string[] RolesOf(JsonNode user) => user["roles"].AsArray().Select(r => (string)r).ToArray();
bool HasAnyRole(JsonNode user, params string[] roles) => RolesOf(user).Intersect(roles).Any();
JsonNode SessionUser(HttpContext context) =>
    context.Request.Cookies.TryGetValue("session", out var id) && sessions.TryGetValue(id, out var user) ? user : null;
IResult ForUser(HttpContext context, Func<JsonNode, IResult> answer) =>
    SessionUser(context) is { } user ? answer(user) : Results.Unauthorized();
JsonArray List(JsonNode user, string name) => user[name]?.AsArray() ?? new JsonArray();
string[] techRoles = { "MSPTechnician", "MspTechLimited", "MspTechRestricted" };

app.MapPost("/auth/performsigninvalidation", ([FromForm] string domainusername) =>
    FindUser(domainusername) is { } user
        ? Results.Json(new { UserId = (Guid)user["id"], ArePushNotificationsEnabled = (bool?)user["pushNotifications"] ?? true, IsMfaPinSetup = user["mfaCode"] != null, IsFreeDomain = false, Roles = RolesOf(user) })
        : Results.BadRequest()).DisableAntiforgery().RequireHost(service);
app.MapGet("/api/auth/mfa/IsMfaSetuped", (string email) =>
    FindUser(email) is { } user ? Results.Json(user["mfaCode"] != null) : Results.BadRequest()).RequireHost(service);
app.MapGet("/api/auth/mfa/IsPhoneSetuped", (string email) =>
    FindUser(email) is { } user ? Results.Json(user["phone"] != null) : Results.BadRequest()).RequireHost(service);

// Errors for a wrong email, password or code; after three of them WrongInputsCountExceeded; a
// user who may not sign in gets CanLogin false.
app.MapPost("/auth/authenticateuser", (HttpContext context, [FromForm] string username, [FromForm] string password, [FromForm] string mfapin) =>
{
    var user = FindUser(username);
    if (user == null)
        return Results.Json(new { CanLogin = true, WrongInputsCountExceeded = false, Errors = "Invalid email, password or code" });
    var key = (string)user["email"];
    if (failedSignIns.GetValueOrDefault(key) >= 3)
        return Results.Json(new { CanLogin = true, WrongInputsCountExceeded = true, Errors = "" });
    if ((bool?)user["canLogin"] == false)
        return Results.Json(new { CanLogin = false, WrongInputsCountExceeded = false, Errors = "" });
    if ((string)user["password"] != password || (string)user["mfaCode"] != mfapin && pushedCodes.GetValueOrDefault((Guid)user["id"]) != mfapin)
    {
        failedSignIns.AddOrUpdate(key, 1, (_, count) => count + 1);
        return Results.Json(new { CanLogin = true, WrongInputsCountExceeded = false, Errors = "Invalid email, password or code" });
    }

    failedSignIns.TryRemove(key, out _);
    var session = Guid.NewGuid().ToString("N");
    sessions[session] = user;
    context.Response.Cookies.Append("session", session);
    return Results.Json(new { CanLogin = true, WrongInputsCountExceeded = false, Errors = "" });
}).DisableAntiforgery().RequireHost(service);

app.MapPost("/auth/logout", (HttpContext context) =>
    ForUser(context, _ => Results.Json(sessions.TryRemove(context.Request.Cookies["session"], out _)))).RequireHost(service);
// Pushes onApproveSignIn with a fresh code to the hub connections that registered the user,
// unless the user has push notifications off.
app.MapPost("/auth/sendsigninnotification", ([FromForm] Guid userId) =>
{
    var user = data["users"].AsArray().FirstOrDefault(u => (Guid)u["id"] == userId);
    if (user == null)
        return Results.BadRequest();
    if ((bool?)user["pushNotifications"] == false)
        return Results.Ok();

    var code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    pushedCodes[userId] = code;
    foreach (var client in hubConnections.Values.Where(c => c.UserId == userId.ToString()))
        client.Push(new JsonObject { ["H"] = "synchronizationHub", ["M"] = "onApproveSignIn", ["A"] = new JsonArray(code) });
    return Results.Ok();
}).DisableAntiforgery().RequireHost(service);

// The SignalR 2 hub, long polling only: negotiate, connect, start, poll, send and abort. Its
// field names keep their case.
var asNamed = new JsonSerializerOptions();
app.MapGet("/signalr/negotiate", (string clientProtocol) =>
{
    var id = Guid.NewGuid().ToString();
    hubConnections[id] = new HubClient();
    return Results.Json(new
    {
        Url = "/signalr", ConnectionToken = id, ConnectionId = id, KeepAliveTimeout = (double?)null, DisconnectTimeout = 30.0,
        ConnectionTimeout = 110.0, TryWebSockets = false, ProtocolVersion = clientProtocol, TransportConnectTimeout = 5.0, LongPollDelay = 0.0
    });
}).RequireHost(service);
app.MapGet("/signalr/start", (string connectionToken) =>
    hubConnections.ContainsKey(connectionToken) ? Results.Json(new { Response = "started" }, asNamed) : Results.NotFound()).RequireHost(service);
app.MapPost("/signalr/{action}", async (string action, string transport, string connectionToken, HttpRequest request) =>
{
    if (transport != "longPolling" || !hubConnections.TryGetValue(connectionToken, out var client))
        return Results.BadRequest();

    switch (action)
    {
        case "connect":
            return Results.Json(new { C = client.Cursor, S = 1, M = Array.Empty<object>() }, asNamed);
        case "poll":
        case "reconnect":
            // A poll returns after at most five seconds even without messages, while a SignalR 2
            // server holds a long poll open up to the negotiated ConnectionTimeout.
            var messages = await client.Poll(TimeSpan.FromSeconds(5));
            return Results.Json(new { C = client.Cursor, M = messages }, asNamed);
        case "send":
            // The client's form body may come without a Content-Type.
            var invocation = JsonNode.Parse(QueryHelpers.ParseQuery(await new StreamReader(request.Body).ReadToEndAsync())["data"]);
            if (string.Equals((string)invocation["M"], "registerClient", StringComparison.OrdinalIgnoreCase))
            {
                client.UserId = (string)invocation["A"][0];
                Record("registerClient", new JsonObject { ["userId"] = client.UserId });
            }
            return Results.Json(new { I = invocation["I"]?.ToString() }, asNamed);
        case "abort":
            hubConnections.TryRemove(connectionToken, out _);
            client.Push(null);
            return Results.Ok();
        default:
            return Results.NotFound();
    }
}).DisableAntiforgery().RequireHost(service);

app.MapGet("/api/Account/GetInitialUserData", (HttpContext context) => ForUser(context, user => Results.Json(new
{
    Id = (Guid)user["id"],
    Roles = RolesOf(user),
    Email = (string)user["email"],
    DisplayName = (string)user["email"],
    IsMfaActive = user["mfaCode"] != null,
    IsEulaAccepted = eulaAccepted.GetValueOrDefault((string)user["email"]),
    PersonalMachineLimit = (long?)user["personalMachineLimit"] ?? 0
}))).RequireHost(service);
app.MapPost("/api/Account/UpdateUserEula", (HttpContext context, bool eula) =>
    ForUser(context, user => { eulaAccepted[(string)user["email"]] = eula; return Results.Ok(); })).RequireHost(service);
app.MapGet("/api/panerules/DisplayCustomerMachines", (HttpContext context) =>
    ForUser(context, user => Results.Json((bool?)user["displayCustomerMachines"] ?? false))).RequireHost(service);

IResult Machines(HttpContext context, Func<JsonNode, bool> allowed, string list = "machines") => ForUser(context, user => allowed(user)
    ? Results.Json(List(user, list).Select(m => new { Id = (Guid)m["id"], Hostname = (string)m["hostname"], Ip = (string)m["ip"], DNSDomainName = (string)m["domain"], IsActive = (bool)m["isActive"] }))
    : Results.StatusCode(StatusCodes.Status403Forbidden));
app.MapGet("/api/Machines/MyMachinesPersonal", (HttpContext context) =>
    Machines(context, user => RolesOf(user).All(r => r is "PersonalUser" or "FreePersonalUser"))).RequireHost(service);
app.MapGet("/api/machines/MyMachinesMSPRole", (HttpContext context) =>
    Machines(context, user => HasAnyRole(user, techRoles.Append("mspadmin").ToArray()), "mspMachines")).RequireHost(service);
app.MapGet("/api/Machines/GetAssignedUserMachinesShortData", (HttpContext context) => Machines(context, _ => true)).RequireHost(service);
app.MapGet("/api/machines/GetCustomersMachinesWithAssigmentsCount", (HttpContext context) => ForUser(context, user => HasAnyRole(user, techRoles)
    ? Results.Json(List(user, "customerMachines").Select(m => new
    {
        Id = (Guid)m["id"], Hostname = (string)m["hostname"], IP = (string)m["ip"], DNSDomainName = (string)m["domain"],
        IsServer = (bool)m["isServer"], AssignedUserCount = (int)m["users"], AssignedGroupCount = (int)m["groups"], IsActive = (bool)m["isActive"]
    }))
    : Results.StatusCode(StatusCodes.Status403Forbidden))).RequireHost(service);

app.MapGet("/api/MachinesApplications/GetAssignedPublishedApplications", (HttpContext context) => ForUser(context, user =>
    Results.Json(List(user, "apps").Select(a => new { appName = (string)a["appName"], name = (string)a["name"], ResourceId = (Guid)a["resourceId"], Icon = (string)a["icon"] })))).RequireHost(service);
app.MapGet("/api/MachinesApplications/GetCustomerPublishedApplications", (HttpContext context) => ForUser(context, user =>
    Results.Json(List(user, "customerApps").Select(a => new
    {
        name = (string)a["name"], resourceName = (string)a["resourceName"], ResourceId = (Guid)a["resourceId"], Icon = (string)a["icon"],
        IsActive = (bool)a["isActive"], domain = (string)a["domain"], NumberOfGroups = (int)a["groups"], NumberOfUsers = (int)a["users"]
    })))).RequireHost(service);

app.MapGet("/api/encryption/encrypt", (HttpContext context, string text) =>
    ForUser(context, _ => Results.Json(ServiceEncrypt(text)))).RequireHost(service);
app.MapPost("/api/encryption/encrypt", (HttpContext context, [FromBody] string text) =>
    ForUser(context, _ => Results.Json(ServiceEncrypt(text)))).RequireHost(service);

// Checks the encrypted password of the signed-in user, sent in the form body, makes the connection
// that the website host serves, and refuses a second request of the same user within five seconds.
app.MapPost("/api/connectors/getconnectoruri", (HttpContext context, [FromForm] Guid machineId, [FromForm] string userLogin, [FromForm] string passwordHash,
    [FromForm] string appName) => ForUser(context, user =>
{
    var email = (string)user["email"];
    var now = DateTime.UtcNow;
    if (lastConnectorUri.TryGetValue(email, out var last) && now - last < TimeSpan.FromSeconds(5))
        return Results.StatusCode(StatusCodes.Status406NotAcceptable);
    lastConnectorUri[email] = now;

    if (!string.Equals(userLogin, email, StringComparison.OrdinalIgnoreCase) || ServiceDecrypt(passwordHash) != (string)user["password"])
        return Results.StatusCode(StatusCodes.Status403Forbidden);

    var connection = MakeConnection(new JsonObject
    {
        ["machineId"] = machineId, ["userId"] = (Guid)user["id"], ["login"] = email, ["password"] = (string)user["password"], ["appName"] = appName
    });
    return Results.Json(new { connectorUri = ConnectorUri(connection) });
})).DisableAntiforgery().RequireHost(service);

// The sign-in page, which the service answers with once a session has ended.
app.MapGet("/appLogin", () => Results.Content("<html><body>Sign in</body></html>", "text/html")).RequireHost(service);

string ServiceEncrypt(string text)
{
    using var aes = Aes.Create();
    aes.Key = encryptionKey;
    return Convert.ToBase64String(aes.EncryptEcb(Encoding.UTF8.GetBytes(text ?? ""), PaddingMode.PKCS7));
}

string ServiceDecrypt(string cipherText)
{
    try
    {
        using var aes = Aes.Create();
        aes.Key = encryptionKey;
        return Encoding.UTF8.GetString(aes.DecryptEcb(Convert.FromBase64String(cipherText), PaddingMode.PKCS7));
    }
    catch (Exception e) when (e is FormatException or CryptographicException)
    {
        return null;
    }
}

// The website host.
IResult ConnectionCredentials(string connectionId)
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
    };
    if (connection.AzureRelay)
    {
        credentials["RelayNameSpace"] = $"localhost:{hybridConnectionPort}";
        credentials["RelayKeyName"] = connection.RelayKeyName;
        credentials["RelayKey"] = connection.RelayKey;
    }
    else
        credentials["FenleLioRelayPublicAddress"] = $"localhost:{relayPort}";
    return Results.Json(new { credentials = Encrypt(credentials.ToJsonString(), connection.DecryptionKey) });
}
app.MapGet("/api/Connectors/GetConnectionCredentials", ConnectionCredentials).RequireHost(webSite);
app.MapGet("/api/connectors/getconnectioncredentials", (HttpContext context, string connectionId) =>
    ForUser(context, _ => ConnectionCredentials(connectionId))).RequireHost(service);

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

// The Azure Relay hybrid-connection endpoint: checks the SAS token, then pipes binary messages to
// the RDP host.
app.Map("/$hc/{path}", async (HttpContext context, string path) =>
{
    var connection = connections.Values.FirstOrDefault(c => c.HybridConnectionId.ToString() == path);
    // The key is looked up by the connection's RelayKeyName, and the token's skn field is never
    // read, whereas Azure Relay picks the key by skn.
    var accepted = context.WebSockets.IsWebSocketRequest && context.Request.Query["sb-hc-action"] == "connect" &&
        !string.IsNullOrEmpty(context.Request.Query["sb-hc-id"]) && connection != null &&
        SasTokenIsValid(context.Request.Query["sb-hc-token"], path, (string)data["relayKeys"][connection.RelayKeyName]);
    Record("hybridConnection", new JsonObject { ["path"] = path, ["accepted"] = accepted });
    if (!accepted)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }

    using var webSocket = await context.WebSockets.AcceptWebSocketAsync();
    using var rdpHost = new TcpClient();
    await rdpHost.ConnectAsync(IPAddress.Loopback, rdpPort);
    var rdpStream = rdpHost.GetStream();
    var toRdpHost = Task.Run(async () =>
    {
        var buffer = new byte[65536];
        while (true)
        {
            var received = await webSocket.ReceiveAsync(buffer, CancellationToken.None);
            if (received.MessageType == WebSocketMessageType.Close)
                return;
            await rdpStream.WriteAsync(buffer.AsMemory(0, received.Count));
        }
    });
    var fromRdpHost = Task.Run(async () =>
    {
        var buffer = new byte[65536];
        int count;
        while ((count = await rdpStream.ReadAsync(buffer)) > 0)
            await webSocket.SendAsync(buffer.AsMemory(0, count), WebSocketMessageType.Binary, true, CancellationToken.None);
    });
    await Task.WhenAny(toRdpHost, fromRdpHost);
}).RequireHost($"*:{hybridConnectionPort}");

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

// "SharedAccessSignature sr={URL-encoded resource}&sig={signature}&se={expiry}&skn={key name}":
// the signature is the HMAC-SHA256 of the URL-encoded resource, a newline and the expiry, with the
// key; the resource ends in the hybrid connection's path and the expiry is still ahead.
static bool SasTokenIsValid(string token, string path, string key)
{
    const string prefix = "SharedAccessSignature ";
    if (token == null || !token.StartsWith(prefix) || key == null)
        return false;

    var fields = token[prefix.Length..].Split('&').Select(f => f.Split('=', 2)).Where(f => f.Length == 2).ToDictionary(f => f[0], f => f[1]);
    if (!fields.TryGetValue("sr", out var resource) || !fields.TryGetValue("sig", out var signature) ||
        !fields.TryGetValue("se", out var expiry) || !long.TryParse(expiry, out var expirySeconds) ||
        DateTimeOffset.FromUnixTimeSeconds(expirySeconds) < DateTimeOffset.UtcNow ||
        !WebUtility.UrlDecode(resource).EndsWith("/" + path))
        return false;

    var expected = HMACSHA256.HashData(Encoding.UTF8.GetBytes(key), Encoding.UTF8.GetBytes(resource + "\n" + expiry));
    return Convert.ToBase64String(expected) == WebUtility.UrlDecode(signature);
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

class HubClient
{
    private readonly ConcurrentQueue<JsonObject> _messages = new();
    private readonly SemaphoreSlim _arrived = new(0);
    private int _cursor;
    public string UserId { get; set; }
    public string Cursor => _cursor.ToString();

    // A null message only wakes the poll that waits.
    public void Push(JsonObject message)
    {
        if (message != null)
            _messages.Enqueue(message);
        _arrived.Release();
    }

    public async Task<JsonObject[]> Poll(TimeSpan timeout)
    {
        await _arrived.WaitAsync(timeout);
        var messages = new List<JsonObject>();
        while (_messages.TryDequeue(out var message))
            messages.Add(message);
        Interlocked.Add(ref _cursor, messages.Count);
        return messages.ToArray();
    }
}

record Connection(string Id, string DecryptionKey, Guid MachineId, Guid UserId, Guid HybridConnectionId, string Login, string Password, string AppName,
    bool AzureRelay, string RelayKeyName, string RelayKey);
