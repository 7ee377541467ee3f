namespace EVDEFEN.Connector.Application.Rdp.RdpFile
{
    public static class RdpFileTemplate
    {
        /// <summary>
        /// The lines of an .rdp file; {0} is the address the client connects to.
        /// </summary>
        public const string Template =
            "full address:s:{0}\r\n" +
            "prompt for credentials:i:0\r\n" +
            "authentication level:i:0\r\n" +
            "negotiate security layer:i:1\r\n" +
            "redirectclipboard:i:1\r\n" +
            "autoreconnection enabled:i:1\r\n";
    }
}
