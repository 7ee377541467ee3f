/*
 * Contract for producing .rdp file text from a tunnel port, user credentials and machine id.
 */
namespace EVDEFEN.Connector.Application.Rdp.RdpFile
{
    public interface IRdpFileTemplateExtractionService
    {
        string PrepareRdpFile(int localTunnelPort, string userName, string passwordHash, string targetMachineId);
    }
}
