/*
 * Shows modal alerts and swaps the app's top-level window. A window controller is created from the
 * storyboard, the current main window is closed, and the new window is shown, all on the main
 * thread.
 */
using System.Linq;
using AppKit;
using Foundation;

namespace PresentationMac.Services
{
    public static class Navigation
    {
        public static void ShowAlert(string title, string message)
        {
            NSAlert alert = new NSAlert
            {
                MessageText = title,
                InformativeText = message
            };

            alert.AddButton("OK");
            // Blocks until the user presses OK.
            alert.RunModal();
        }

        public static void SwitchToMachinesWindow(NSViewController controller)
        {
            SwitchToWindow("PostLoginWindow", controller);
        }

        public static void SwitchToLoginWindow(NSViewController controller)
        {
            SwitchToWindow("LoginWindow", controller);
        }

        private static void SwitchToWindow(string windowId, NSViewController controller)
        {
            controller.BeginInvokeOnMainThread(() =>
            {
                // The identifier must name a window controller in the calling controller's
                // storyboard. The new controller is created before the old window is closed.
                NSWindowController newWindowController = controller.Storyboard.InstantiateControllerWithIdentifier(windowId)as NSWindowController;
                FindMainWindow().Close();
                newWindowController.ShowWindow(controller);
            });
        }

        public static NSWindow FindMainWindow()
        {
            if (NSApplication.SharedApplication.MainWindow != null)
            {
                return NSApplication.SharedApplication.MainWindow;
            }

            // When there is no main window, this falls back to the first visible window, and First
            // throws if no window is visible.
            return NSApplication.SharedApplication.DangerousWindows.First(win => win.IsVisible);
        }
    }
}
