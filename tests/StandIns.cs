using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Application.Services;
using Common;
using EVDEFEN.Connector.ApplicationMac;
using FenleLio.WindowsConnector.Application.Services.Credentials;
using FenleLio.WindowsConnector.Application.User;
using FenleLio.WindowsConnector.Infrastructure;
using PresentationMac.Services;
using Newtonsoft.Json.Linq;
using Unity;
using Xunit;

namespace Connector.Tests
{
    /// <summary>
    /// Starts the web service stand-in on free loopback ports, trusts its certificate, puts the
    /// `open` stand-in first on PATH and joins the container as the app does.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        /// <summary>
        /// Web service process, started in the constructor and killed in Dispose.
        /// </summary>
        private readonly Process _webService;
        public readonly int ServicePort, WebSitePort, RelayPort, HybridConnectionPort;
        /// <summary>
        /// A new temporary folder per run, where the `open` program writes a .rdp and a .reply file
        /// for each client launch.
        /// </summary>
        public readonly string RdpClientRecords = Path.Combine(Path.GetTempPath(), "rdp-client-" + Guid.NewGuid().ToString("N"));
        public readonly HttpClient Service;
        public readonly IUnityContainer Container;

        public StandIns()
        {
            var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/'));
            // Four levels above the output folder, with the stub programs under "stubs".
            var root = bin.Parent.Parent.Parent.Parent.FullName;
            var stubs = Path.Combine(root, "stubs");

            // Adds the web service's localhost certificate to the user's certificate store so TLS
            // calls to it succeed.
            Run("cert-sync", $"--quiet --user \"{Path.Combine(stubs, "WebService", "localhost.crt")}\"");
            Directory.CreateDirectory(RdpClientRecords);
            Environment.SetEnvironmentVariable("RDP_CLIENT_RECORDS", RdpClientRecords);
            // Stub folder goes first so its programs are found ahead of the system's.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

            // All five listeners are open at once, so the system gives five different ports. They
            // are stopped only after the numbers are read, and then handed to the web service.
            var ports = Enumerable.Range(0, 5).Select(_ => new TcpListener(IPAddress.Loopback, 0)).ToList();
            ports.ForEach(p => p.Start());
            var numbers = ports.Select(p => ((IPEndPoint)p.LocalEndpoint).Port).ToArray();
            ports.ForEach(p => p.Stop());
            (ServicePort, WebSitePort, RelayPort, HybridConnectionPort) = (numbers[0], numbers[1], numbers[2], numbers[4]);

            // Reuses the name of the folder above the output folder, so the web service is taken
            // from a build folder of the same name.
            var webService = Path.Combine(stubs, "WebService", "bin", bin.Parent.Name, "net10.0", "WebService.dll");
            _webService = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{webService}\" --ServicePort={ServicePort} --WebSitePort={WebSitePort} --RelayPort={RelayPort} --RdpPort={numbers[3]} --HybridConnectionPort={HybridConnectionPort}")
            { UseShellExecute = false });
            Service = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{ServicePort}/") };
            // Waits until the web service answers before anything depends on it.
            WaitFor(() => Service.GetAsync("test/records").Result.IsSuccessStatusCode);

            Environment.SetEnvironmentVariable("FENLELIO_SERVICE_ROOT", Service.BaseAddress.ToString());
            Container = DependencyRegistrar.ConfigureContainer();
            TGConnectorApp.Init(Container);
            // Without a platform, HttpClientProvider.Client throws, so it is set before any test
            // makes a request.
            Container.Resolve<HttpClientProvider>().RuntimePlatform = "MacOSConnector";
            // These registrations come after Init, so later resolves get the Mac encryption and
            // credentials manager.
            Container.RegisterType<IEncryption, EncryptionMac>().RegisterType<ICredentialsManager, CredentialsManagerMac>();
        }

        /// <summary>
        /// The user check, then sign-in, as the login views run them.
        /// </summary>
        public async Task<UserDto> SignIn(string email, string password, string code, bool rememberMe = false)
        {
            var users = Container.Resolve<IUserService>();
            // The email check has to run before the login, in the same order the views use.
            await users.PerformSigninValidationWithCheckAsync(email);
            return await users.LoginUserAsync(new LoginModel { UserName = email, Password = password, UserMfa = code, RememberMe = rememberMe });
        }

        private static void Run(string program, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });
            process.WaitForExit();
        }

        /// <summary>
        /// Calls the condition every 100 ms until it returns true. Exceptions before the deadline
        /// count as "not yet"; once past it, the exception is thrown. A false result after the
        /// deadline throws TimeoutException. With seconds = 0 the deadline is already reached, so
        /// one false result or one exception ends the wait at once.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    if (condition())
                        return;
                }
                catch (Exception) when (DateTime.UtcNow < deadline)
                {
                }

                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException();
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// What comes back through a local tunnel port for the bytes sent into it.
        /// </summary>
        public static byte[] SendAndReceive(int port, byte[] bytes)
        {
            using var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            var stream = client.GetStream();
            stream.Write(bytes, 0, bytes.Length);
            stream.ReadTimeout = 10000;
            // The reply is read into a buffer the size of what was sent.
            var reply = new byte[bytes.Length];
            // Reads until the buffer is full or Read returns 0. Three bytes may come as one and
            // then two. If the far side closes early, the bytes not received stay zero; a stall
            // over ten seconds throws.
            for (int read = 0, count = 1; read < reply.Length && count > 0; read += count)
                count = stream.Read(reply, read, reply.Length - read);
            return reply;
        }

        public async Task<Uri> MakeConnection(object request) => new Uri((string)(await MakeConnectionWithIds(request))["connectorUri"]);

        /// <summary>
        /// The connector URI and the hybrid connection id of a new connection.
        /// </summary>
        public async Task<JObject> MakeConnectionWithIds(object request)
        {
            var response = await Service.PostAsync("test/connections",
                new StringContent(JObject.FromObject(request).ToString(), Encoding.UTF8, "application/json"));
            // Throws when the service refuses the request, so callers never parse an error body.
            response.EnsureSuccessStatusCode();
            return JObject.Parse(await response.Content.ReadAsStringAsync());
        }

        /// <summary>
        /// Blocks on the request and returns every record the web service has logged so far, across
        /// all tests.
        /// </summary>
        public JArray Records() => JArray.Parse(Service.GetStringAsync("test/records").Result);

        /// <summary>
        /// The .rdp file that the `open` stand-in was given and what came back through its
        /// address, once it has finished.
        /// </summary>
        public (string RdpFile, string Reply) WaitForRdpClient(int seconds = 30)
        {
            string reply = null;
            // The first .reply file found marks a finished client run.
            WaitFor(() => (reply = Directory.GetFiles(RdpClientRecords, "*.reply").FirstOrDefault()) != null, seconds);
            var rdpFile = Path.ChangeExtension(reply, ".rdp");
            var result = (File.ReadAllText(rdpFile), File.ReadAllText(reply));
            // Both files are deleted after reading, so the next call waits for the next run rather
            // than finding this one again.
            File.Delete(reply);
            File.Delete(rdpFile);
            return result;
        }

        public void Dispose()
        {
            // Kills the web service and deletes the records folder with everything in it.
            _webService.Kill();
            Directory.Delete(RdpClientRecords, true);
        }
    }

    [CollectionDefinition("stand-ins")]
    public class StandInsCollection : ICollectionFixture<StandIns>
    {
    }
}
