using Foundation;

namespace PresentationMac.Controllers
{
    partial class FreeUserPostLoginController
    {
        [Outlet]
        WebKit.WKWebView playerView { get; set; }

        [Outlet]
        AppKit.NSTextField userName { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (userName != null)
            {
                userName.Dispose();
                userName = null;
            }

            if (playerView != null)
            {
                playerView.Dispose();
                playerView = null;
            }
        }
    }
}
