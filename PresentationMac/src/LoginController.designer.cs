using Foundation;

namespace PresentationMac
{
    [Register("LoginController")]
    partial class LoginController
    {
        [Outlet]
        AppKit.NSImageView activityRing { get; set; }

        [Outlet]
        AppKit.NSButton loginBtn { get; set; }

        [Outlet]
        AppKit.NSTextField mfaFld { get; set; }

        [Outlet]
        AppKit.NSTextField mfaValErr { get; set; }

        [Outlet]
        AppKit.NSSecureTextField passwordFld { get; set; }

        [Outlet]
        AppKit.NSTextField pwdValErr { get; set; }

        [Outlet]
        AppKit.NSButton rememberMeCheck { get; set; }

        [Outlet]
        AppKit.NSTextField userNameFld { get; set; }

        [Outlet]
        AppKit.NSTextField usrnValidErr { get; set; }

        [Action("ChangeUser:")]
        partial void ChangeUser(Foundation.NSObject sender);

        void ReleaseDesignerOutlets()
        {
            if (activityRing != null)
            {
                activityRing.Dispose();
                activityRing = null;
            }

            if (loginBtn != null)
            {
                loginBtn.Dispose();
                loginBtn = null;
            }

            if (mfaFld != null)
            {
                mfaFld.Dispose();
                mfaFld = null;
            }

            if (mfaValErr != null)
            {
                mfaValErr.Dispose();
                mfaValErr = null;
            }

            if (passwordFld != null)
            {
                passwordFld.Dispose();
                passwordFld = null;
            }

            if (pwdValErr != null)
            {
                pwdValErr.Dispose();
                pwdValErr = null;
            }

            if (rememberMeCheck != null)
            {
                rememberMeCheck.Dispose();
                rememberMeCheck = null;
            }

            if (userNameFld != null)
            {
                userNameFld.Dispose();
                userNameFld = null;
            }

            if (usrnValidErr != null)
            {
                usrnValidErr.Dispose();
                usrnValidErr = null;
            }
        }
    }
}
