/*
 * After login, shows the user name held in the shared application context and loads a fixed
 * embedded video address into the web view; the logout button replaces this window with the login
 * window through Navigation.
 */
using System;
using AppKit;
using Foundation;
using FenleLio.WindowsConnector.Application.Context;
using WebKit;

namespace PresentationMac.Controllers
{
    [Register("FreeUserPostLoginController")]
    public partial class FreeUserPostLoginController : NSViewController
    {
        public FreeUserPostLoginController(IntPtr handle) : base(handle)
        {
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            userName.StringValue = ApplicationContext.Instance.UserName;

            NSUrlRequest req = new NSUrlRequest(new NSUrl("https://www.youtube.com/embed/id1gPOHDhF0"));
            playerView.LoadRequest(req);
        }

        [Action("Logout:")]
        private void Logout(NSButton sender)
        {
            // Navigation opens the login window and closes the current main window.
            Services.Navigation.SwitchToLoginWindow(this);
        }
    }
}
