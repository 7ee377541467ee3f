/*
 * Hosts the login flow in one window and swaps its content between the user-check view and the
 * login view. Both controllers are created from the storyboard when the window loads. The login
 * view comes first if stored credentials exist; otherwise the user-check view does. The user-check
 * controller's continue event leads to the login view, and the login view's change-user action
 * leads back. User name and password pass between the views through ApplicationContext.Instance,
 * which LoginController reads before it appears.
 */
using System;
using AppKit;
using Foundation;
using FenleLio.WindowsConnector.Application.Context;
using FenleLio.WindowsConnector.Application.Services.Credentials;
using FenleLio.WindowsConnector.Application.Services.MachinesApi;
using Unity;

namespace PresentationMac
{
    public partial class LoginWindowController : NSWindowController
    {
        private LoginController _loginController;
        private ICredentialsManager _credentialsManager;
        private UserCheckController _userCheckController;

        public LoginWindowController(IntPtr handle) : base(handle)
        {
        }

        public override void WindowDidLoad()
        {
            _userCheckController = (UserCheckController)Storyboard.InstantiateControllerWithIdentifier("UserCheckID");
            _loginController = (LoginController)Storyboard.InstantiateControllerWithIdentifier("LoginID");
            _credentialsManager = AppDelegate.Container.Resolve<ICredentialsManager>();

            if (_credentialsManager.CredentialsExists())
            {
                ShowLoginController();
            }
            else
            {
                ShowSigninController();
            }
            base.WindowDidLoad();
            _userCheckController.ContinueActivated += UserCheckController_ContinueActivated;
            _loginController.NavBackActivated += LoginController_NavBackActivated;
        }

        private void ShowSigninController()
        {
            // Carries a typed user name back to the user-check step; an empty field leaves the
            // context unchanged.
            if (!string.IsNullOrEmpty(_loginController.Login))
            {
                ApplicationContext.Instance.UserName = _loginController.Login;
            }
            ContentViewController = _userCheckController;
        }

        private void ShowLoginController()
        {
            _loginController.Clear();
            var credential = _credentialsManager.GetCredentials();
            if (!(credential is null) &&
                (string.IsNullOrEmpty(_userCheckController.Login) ||
                 string.Equals(_userCheckController.Login, credential.UserName, StringComparison.InvariantCulture)))
            {
                ApplicationContext.Instance.UserName = credential.UserName;
                ApplicationContext.Instance.Password = credential.Password;
            }
            else
            {
                ApplicationContext.Instance.UserName = _userCheckController.Login;
                // A null password leaves the field empty and the remember-me checkbox unticked.
                ApplicationContext.Instance.Password = null;
            }
            ContentViewController = _loginController;
        }

        private void LoginController_NavBackActivated(object sender, EventArgs e)
        {
            ShowSigninController();
        }

        private void UserCheckController_ContinueActivated(object sender, EventArgs e)
        {
            ShowLoginController();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _userCheckController.ContinueActivated -= UserCheckController_ContinueActivated;
                _loginController.NavBackActivated -= LoginController_NavBackActivated;
            }
            base.Dispose(disposing);
        }
    }
}
