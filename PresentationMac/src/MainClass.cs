using System;

using AppKit;
using EVDEFEN.Connector.Application;
using EVDEFEN.Connector.ApplicationMac;

namespace PresentationMac {
    static class MainClass {
        static void Main(string[] args) {
            try {
                NSApplication.Init();
                NSApplication.Main(args);
            }
            catch (Exception e) {
                Exception logEx;
                // TryInitLogger runs only when logging is not set up yet; if logging cannot start,
                // the original exception is rethrown.
                if (!LogHelper.IsSetUp && !TGConnectorApp.TryInitLogger(out logEx)) {
                    Console.WriteLine(logEx);
                    throw e;
                }

                LogHelper.GetLogger().Error(e);
            }
        }
    }
}
