using System;
using AppKit;
using Foundation;

namespace PresentationMac
{
    [Register("AboutViewController")]
    public partial class AboutViewController : NSViewController
    {
        public AboutViewController(IntPtr handle) : base(handle)
        {
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();

            copyrightLbl.StringValue = "Copyright © 2020. All rights reserved.";
            // Reads the short version string from the main bundle's Info.plist.
            versionLbl.StringValue = $"Version {NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleShortVersionString")}";
        }

        [Action("openUrl:")]
        private void openUrl(NSObject sender)
        {
            string url = ((NSButton)sender).Title;
            if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            {
                if (url.Contains("@"))
                {
                    url = $"mailto:{url}";
                }
                else
                {
                    url = $"https://{url}";
                }
            }

            NSUrl nsurl = new NSUrl(url);
            NSWorkspace.SharedWorkspace.OpenUrl(nsurl);
        }
    }
}
