using Foundation;

namespace PresentationMac
{
    partial class AboutViewController
    {
        [Outlet]
        AppKit.NSTextField copyrightLbl { get; set; }

        [Outlet]
        AppKit.NSTextField versionLbl { get; set; }

        void ReleaseDesignerOutlets()
        {
            if (copyrightLbl != null)
            {
                copyrightLbl.Dispose();
                copyrightLbl = null;
            }

            if (versionLbl != null)
            {
                versionLbl.Dispose();
                versionLbl = null;
            }
        }
    }
}
