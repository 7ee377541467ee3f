using Foundation;

namespace PresentationMac
{
    partial class AppDelegate
    {
        [Action("checkForUpdates:")]
        partial void checkForUpdates(NSObject sender);

        [Action("copy:")]
        partial void copy(NSObject sender);

        [Action("cut:")]
        partial void cut(NSObject sender);

        [Action("paste:")]
        partial void paste(NSObject sender);

        void ReleaseDesignerOutlets()
        {
        }
    }
}
