/*
 * The .rdp text comes from the injected builder, and the file is handed to the system's open
 * command. A nonzero exit code is logged and gives false. Only a zero exit reaches the launch
 * report, which is sent without blocking the caller.
 */
using System;
using System.Diagnostics;
using System.IO;
using FenleLio.Connector.Core.Application.ServerSideLogging;
using NLog;

namespace EVDEFEN.Connector.Application.Rdp
{
    /// <summary>
    /// Writes the session's .rdp file to a temporary file and opens it in the default RDP client.
    /// </summary>
    public class RdpConnectionLauncher : IRdpConnectionLauncher
    {
        private static readonly Logger logger = LogHelper.GetLogger();
        private readonly IRdpFileBuilder _rdpFileBuilder;

        public RdpConnectionLauncher(IRdpFileBuilder rdpFileBuilder)
        {
            _rdpFileBuilder = rdpFileBuilder;
        }

        public bool LaunchRdpSession(int localPort, Guid hybridConnectionId, Guid machineId, Guid userId, string webSiteHost,
            string login, string password, string rdpConfiguration)
        {
            // A fresh GUID name for each launch, so two launches do not share a file.
            var rdpFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rdp");
            File.WriteAllText(rdpFilePath, _rdpFileBuilder.Build(localPort, login, password, machineId, rdpConfiguration));

            // The path is quoted so that a temp path with spaces stays one argument. WaitForExit
            // waits only for open itself, which exits once it has handed the file over, not for
            // the RDP session to end.
            using (var client = Process.Start(new ProcessStartInfo("open", $"\"{rdpFilePath}\"") { UseShellExecute = false }))
            {
                client.WaitForExit();
                if (client.ExitCode != 0)
                {
                    logger.Error($"The RDP client did not open {rdpFilePath}: exit code {client.ExitCode}");
                    return false;
                }
            }

            // Fire-and-forget: the continuation runs only for a faulted report and just logs it,
            // so a failing report never turns the true result false.
            ServerSideLogginService.ConnectorLaunchedAsync(machineId, userId, hybridConnectionId, webSiteHost)
                .ContinueWith(task => logger.Error(task.Exception, "Launch report failed"), System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted);
            return true;
        }
    }
}
