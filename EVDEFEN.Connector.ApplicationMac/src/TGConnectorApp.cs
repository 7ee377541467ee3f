/*
 * Sets up the application's dependency container. It stores the container, tries to start file
 * logging, and then registers the Mac-specific RDP services along with one tunnel connector
 * instance. A logging failure is only printed to the console and does not stop registration. The
 * container must be stored first because registration reads it through the static property.
 */
using System;

using EVDEFEN.Connector.Application;
using EVDEFEN.Connector.Application.Rdp;
using EVDEFEN.Connector.Application.Rdp.RdpFile;
using EVDEFEN.Connector.ApplicationMac.Config;
using EVDEFEN.Connector.ApplicationMac.Implementations;
using Unity;
using FenleLio.Connector.Tunnel.Core;
using FenleLio.Connector.Tunnel.Core.Dto;
using FenleLio.Connector.Common.Interfaces;
using System.IO;
using NLog;
using Foundation;

namespace EVDEFEN.Connector.ApplicationMac
{
    public static class TGConnectorApp
    {
        public static IUnityContainer Container { get; private set; }

        public static void Init(IUnityContainer container)
        {
            Container = container;
            if (!TryInitLogger(out Exception loggerException))
                System.Console.WriteLine($"Logger initialization failed: {loggerException}");

            RegisterTypes();
        }

        private static void RegisterTypes()
        {
            // The tunnel connector is built eagerly here, during registration. Building it reads
            // AppConfig, so the plist is loaded at this point.
            Container.RegisterType<IRdpFileTemplateExtractionService, RdpFileTemplateExtractionServiceMac>()
                .RegisterInstance(InitTunnelConnector())
                .RegisterType<IRdpConnectorAdapter, RdpConnectorAdapterMac>()
                .RegisterType<IRdpFileBuilder, RdpFileBuilder>()
                .RegisterType<IRdpConnectionLauncher, RdpConnectionLauncher>();
        }

        /// <summary>
        /// Reports failure through its return value and the out parameter instead of throwing.
        /// </summary>
        public static bool TryInitLogger(out Exception error)
        {
            try
            {
                // The log folder is the user's application-data folder combined with the bundle's
                // CFBundleName value.
                LogHelper.SetupLogs(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), NSBundle.MainBundle.ObjectForInfoDictionary(new NSString("CFBundleName")).ToString()));
                error = null;
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                return false;
            }
        }

        private static ITunnelConnector InitTunnelConnector()
        {
            // The settings pass 43000 as the range start, while port probing is done by
            // MonoCompatibleLocalPortSelector.
            return TunnelConnector.CreateInstance(new TunnelConnectorSettings { PortsSelectionRangeStart = 43000, CertAuthority = AppConfig.SslCertAuthority, SslCertSha1Fingerprint = AppConfig.SslCertSha1Fingerprint }, NLog.LogManager.LogFactory, new MonoCompatibleLocalPortSelector());
        }
    }
}
