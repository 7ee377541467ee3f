using Foundation;

namespace PresentationMac
{
    [Register("LoginWindowController")]
    partial class LoginWindowController
    {
        void ReleaseDesignerOutlets()
        {
        }
    }
}
