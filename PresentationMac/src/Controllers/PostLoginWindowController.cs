/*
 * Hosts the post-login window and chooses the view controller that fills it when the window loads:
 * the free-user screen for personal-role users without MSP machines, and the machines list for
 * everyone else.
 */
using System;
using AppKit;
using Foundation;
using FenleLio.WindowsConnector.Application.Context;
using FenleLio.WindowsConnector.Application.Helpers;

namespace PresentationMac.Controllers
{
    [Register("PostLoginWindowController")]
    public partial class PostLoginWindowController : NSWindowController
    {
        private FreeUserPostLoginController _freeUserPostLogin;
        private MachinesController _machines;

        public PostLoginWindowController(IntPtr handle) : base(handle)
        {
        }
        public override void WindowDidLoad()
        {
            // Both controllers are created from the storyboard on every load, even though only one
            // becomes the content, so both identifiers must exist in the storyboard.
            _freeUserPostLogin = (FreeUserPostLoginController)Storyboard.InstantiateControllerWithIdentifier("FreeUserPostLogin");
            _machines = (MachinesController)Storyboard.InstantiateControllerWithIdentifier("Machines");

            var isFreeUser = RolesHelper.IsPersonalUser(ApplicationContext.Instance.UserRole);
            var isMspUser = ApplicationContext.Instance.UserHasMspMachines;

            this.ContentViewController = isFreeUser && !isMspUser ? (NSViewController)_freeUserPostLogin : _machines;

            base.WindowDidLoad();
        }
    }
}
