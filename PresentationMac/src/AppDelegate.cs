/*
 * Sets up the app's dependency container at startup and handles app-level menu actions. The
 * constructor builds the Unity container, passes it to TGConnectorApp, sets the platform name on
 * the HTTP client provider and adds the Mac encryption and credential services. The login
 * controllers later resolve their services from the static Container. After launch a background
 * update check runs. The copy, cut and paste actions work directly on the focused text view of the
 * main window, and copy and cut skip secure text views.
 */
using Application.Services;
using AppKit;
using Foundation;
using Common;
using Sparkle;
using EVDEFEN.Connector.Application;
using EVDEFEN.Connector.ApplicationMac;
using FenleLio.WindowsConnector.Application.Services.Credentials;
using FenleLio.WindowsConnector.Infrastructure;
using Unity;

namespace PresentationMac
{
    [Register("AppDelegate")]
    public partial class AppDelegate : NSApplicationDelegate
    {
        public const string PlatformName = "MacOSConnector";
        /// <summary>
        /// Null until the AppDelegate constructor runs; LoginController and LoginWindowController
        /// resolve their services from it.
        /// </summary>
        public static IUnityContainer Container;

        public AppDelegate()
        {
            Container = FenleLio.WindowsConnector.Infrastructure.DependencyRegistrar.ConfigureContainer();
            TGConnectorApp.Init(Container);
            Container.Resolve<HttpClientProvider>().RuntimePlatform = PlatformName;
            // The Mac types are registered after TGConnectorApp.Init, so only resolutions made
            // after this call see them.
            RegisterTypes(Container);
        }

        public override void DidFinishLaunching(NSNotification notification)
        {
            SUUpdater.SharedUpdater.CheckForUpdatesInBackground();
        }

        public override void WillTerminate(NSNotification notification)
        {
        }

        private void RegisterTypes(IUnityContainer container)
        {
            container
                .RegisterType<IEncryption, Services.EncryptionMac>()
                .RegisterType<ICredentialsManager, Services.CredentialsManagerMac>()
                ;
        }

        public override bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender)
        {
            // Returning true quits the app once its last window closes, for example when the user
            // closes the login window.
            return true;
        }

        partial void checkForUpdates(NSObject sender)
        {
            SUUpdater.SharedUpdater.CheckForUpdates(this);
        }

        partial void copy(NSObject sender)
        {
            if (AppKit.NSApplication.SharedApplication.MainWindow.FirstResponder is NSTextView tv)
            {
                // Matching by class name keeps text from a secure text view off the general
                // pasteboard.
                if (tv.Class.Name != "NSSecureTextView")
                {
                    if (tv.SelectedRange.Length > 0)
                    {
                        var sRange = tv.SelectedRange;
                        // Example: with value "abcdef" and a selection at location 2 of length 3,
                        // selStr is "cde".
                        var selStr = tv.Value.Substring((int)sRange.Location, (int)sRange.Length);
                        NSPasteboard.GeneralPasteboard.DeclareTypes(new[] { NSPasteboard.NSStringType.ToString() }, null);
                        NSPasteboard.GeneralPasteboard.SetStringForType(selStr, NSPasteboard.NSStringType);
                    }
                }
            }
        }

        partial void cut(NSObject sender)
        {
            if (AppKit.NSApplication.SharedApplication.MainWindow.FirstResponder is NSTextView tv)
            {
                if (tv.Class.Name != "NSSecureTextView")
                {
                    if (tv.SelectedRange.Length > 0)
                    {
                        var sRange = tv.SelectedRange;
                        var selStr = tv.Value.Substring((int)sRange.Location, (int)sRange.Length);
                        tv.Value = tv.Value.Remove((int)sRange.Location, (int)sRange.Length);
                        // Continuing the example, the value becomes "abf" and the caret collapses
                        // to location 2, where the cut text was.
                        tv.SelectedRange = new NSRange(sRange.Location, 0);
                        NSPasteboard.GeneralPasteboard.DeclareTypes(new[] { NSPasteboard.NSStringType.ToString() }, null);
                        NSPasteboard.GeneralPasteboard.SetStringForType(selStr, NSPasteboard.NSStringType);

                    }
                }
            }
        }

        partial void paste(NSObject sender)
        {
            // If the pasteboard has no string data, the result is empty and nothing is inserted.
            var nsString = new NSString(NSPasteboard.GeneralPasteboard.GetDataForType(NSPasteboard.NSStringType)?.ToString() ?? string.Empty);
            if (!string.IsNullOrEmpty(nsString))
            {
                if (AppKit.NSApplication.SharedApplication.MainWindow.FirstResponder is NSTextView tv)
                {
                    tv.InsertText(nsString);
                }
            }
        }
    }
}
