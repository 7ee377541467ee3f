/*
 * Turns the RDP template into file text that points at a local tunnel endpoint. It then asks a
 * remote web service to sign that text and appends a username line when credentials are given.
 */
using System;
using EVDEFEN.Connector.Application.Rdp.RdpFile;

namespace EVDEFEN.Connector.ApplicationMac.Implementations
{
    public class RdpFileTemplateExtractionServiceMac : IRdpFileTemplateExtractionService
    {
        private string RdpSigningSecretKey = "YOUR_RDP_SIGNING_KEY";

        public string PrepareRdpFile(int localTunnelPort, string userName, string passwordHash, string targetMachineId)
        {
            var localTunnelOriginAddress = $"127.0.0.1:{localTunnelPort}";
            var rdpFileStr = string.Format(RdpFileTemplate.Template, localTunnelOriginAddress);
            try
            {
                // Any signing failure is swallowed, so the unsigned text is used instead.
                rdpFileStr = SignRdpFileContent(rdpFileStr);
            }
            catch (Exception)
            {
            }
            // If either value is null or empty, no username line is added. The password hash is
            // never written into the file.
            if (string.IsNullOrEmpty(userName) || string.IsNullOrEmpty(passwordHash))
                return rdpFileStr;

            rdpFileStr = $"{rdpFileStr}username:s:{userName}\r\n";

            return rdpFileStr;
        }

        private string SignRdpFileContent(string rdpContent)
        {
            string response;
            using (System.Net.WebClient wc = new System.Net.WebClient())
                response = wc.DownloadString("https://rdp-signing.example/api/SignRdpContent?rdpFileContent=" + Uri.EscapeDataString(rdpContent) + "&key=" + RdpSigningSecretKey);

            // Literal backslash-r and backslash-n sequences in the response become real line
            // breaks, and doubled carriage returns are then collapsed into one.
            response = response.Replace("\\r", "\r").Replace("\\n", "\n").Replace("\r\r", "\r");
            // A single leading and a single trailing double quote are removed, for example from a
            // reply that is a quoted string.
            if (response.StartsWith("\""))
            {
                response = response.Substring(1);
            }
            if (response.EndsWith("\""))
            {
                response = response.Substring(0, response.Length - 1);
            }
            return response;
        }
    }
}
