/*
 * Asks for the user's email address, checks it with data-annotation attributes, and on Continue
 * runs the sign-in checks before raising ContinueActivated for the next step. ViewWillAppear fills
 * the field from the application context; edits turn the button on or off, and leaving the field
 * shows the validation message. The Continue handler checks sign-in, then whether MFA is set up,
 * then whether it is turned on, stopping with an alert at the first problem. The ring and button
 * are restored in every case.
 */
using AppKit;
using Foundation;
using Material.Mac.Animation;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using FenleLio.WindowsConnector.Application.Context;
using FenleLio.WindowsConnector.Application.Login;
using FenleLio.WindowsConnector.Application.User;
using Unity;

namespace PresentationMac
{
    [Register("UserCheckController")]
    public class UserCheckController : NSViewController
    {
        private Logger _logger;
        private IUserService _userService;
        private ILoginApiService _loginApiService;

        /// <summary>
        /// Read straight from the field and checked against these attributes in ValidateLogin; it
        /// is null until the outlet is connected.
        /// </summary>
        [Required(ErrorMessage = "This field is required")]
        [EmailAddress(ErrorMessage = "Please enter a valid email address")]
        public string Login => loginFld?.StringValue;
        /// <summary>
        /// Set to true only when the MFA check says setup is still needed; nothing in this class
        /// resets it.
        /// </summary>
        public bool IsMfaNonActive { get; private set; }
        public string MfaUri { get; private set; }

        #region Outlets
        [Outlet]
        private NSImageView activityRing { get; set; }

        [Outlet]
        private NSButton continueBtn { get; set; }

        [Outlet]
        private NSTextField loginFld { get; set; }

        [Outlet]
        private NSTextField loginValErr { get; set; }
        #endregion Outlets

        public UserCheckController(IntPtr handle) : base(handle)
        {

        }

        #region View lifecycle

        /// <summary>
        /// Raised on the main thread once every sign-in check has passed.
        /// </summary>
        public event EventHandler ContinueActivated;

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            _logger = NLog.LogManager.GetLogger(GetType().Name);
            _userService = AppDelegate.Container.Resolve<IUserService>();
            _loginApiService = AppDelegate.Container.Resolve<ILoginApiService>();
            continueBtn.Activated += ContinueBtn_Activated;
            loginFld.EditingEnded += LoginFld_EditingEnded;
            loginFld.Changed += LoginFld_Changed;
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            loginFld.StringValue = ApplicationContext.Instance.UserName;
            // Continue is enabled only when the field has text; LoginFld_Changed keeps this up to
            // date.
            continueBtn.Enabled = !string.IsNullOrEmpty(loginFld.StringValue);
        }
        #endregion View lifecycle
            
        #region Actions

        private void LoginFld_Changed(object sender, EventArgs e)
        {
            continueBtn.Enabled = !string.IsNullOrEmpty(loginFld.StringValue);
        }

        /// <summary>
        /// async void UI handler, so it catches all errors itself. Disabling the button during the
        /// awaits stops a second submit. The order matters: sign-in check, then MFA setup check,
        /// then MFA turned-on check, then ContinueActivated.
        /// </summary>
        private async void ContinueBtn_Activated(object sender, EventArgs e)
        {
            if (ValidateLogin())
            {
                activityRing.Hidden = false;
                continueBtn.Enabled = false;
                try
                {
                    await _userService.PerformSigninValidationWithCheckAsync(loginFld.StringValue);
                    // The field value was already passed to the sign-in check above; Login reads
                    // the same field.
                    var mfaSetupRequired = !await _loginApiService.CheckIfMfaValidAsync(Login);
                    if (mfaSetupRequired)
                    {
                        IsMfaNonActive = true;
                        Services.Navigation.ShowAlert("SignIn Error",
                            "Please first configure MFA for your account. Contact your administrator if any questions.");
                        // Returning here still runs the finally block, so the ring is hidden and
                        // the button enabled again.
                        return;
                    }
                    await _userService.PerformMfaTurnedOnValidationAsync(Login);
                    OnContinue();
                }
                catch (Common.Exceptions.LoginException lex)
                {
                    Services.Navigation.ShowAlert("SignIn Error", lex.Message);
                    _logger.Error(lex);
                }
                catch (Exception ex)
                {
                    Services.Navigation.ShowAlert("Unexpected Error", ex.Message);
                    _logger.Error(ex);
                }
                finally
                {
                    activityRing.Hidden = true;
                    continueBtn.Enabled = true;
                }
            }
        }

        private void OnContinue()
        {
            // Raises the event on the main thread, so handlers can switch windows directly.
            BeginInvokeOnMainThread(() => ContinueActivated?.Invoke(this, EventArgs.Empty));
        }

        private void LoginFld_EditingEnded(object sender, EventArgs e)
        {
            ValidateLogin();
        }
        #endregion Actions

        #region Private helpers

        /// <summary>
        /// TryValidateProperty checks Login's attributes against its current value, shows the first
        /// message, and clears the label when valid. Empty text fails Required; "abc" fails
        /// EmailAddress.
        /// </summary>
        private bool ValidateLogin()
        {
            var validationResults = new List<ValidationResult>();
            var valid = Validator.TryValidateProperty(Login, new ValidationContext(this) { MemberName = nameof(Login) }, validationResults);
            loginValErr.StringValue = validationResults.Any() ? validationResults.FirstOrDefault().ErrorMessage : string.Empty;
            return valid;
        }

        private void ReleaseDesignerOutlets()
        {
            if (activityRing != null)
            {
                activityRing.Dispose();
                activityRing = null;
            }

            if (continueBtn != null)
            {
                continueBtn.Dispose();
                continueBtn = null;
            }

            if (loginFld != null)
            {
                loginFld.Dispose();
                loginFld = null;
            }

            if (loginValErr != null)
            {
                loginValErr.Dispose();
                loginValErr = null;
            }
        }
        #endregion Private helpers
        /// <summary>
        /// Detaches the button and field handlers before the base dispose.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                continueBtn.Activated -= ContinueBtn_Activated;
                loginFld.EditingEnded -= LoginFld_EditingEnded;
            }
            base.Dispose(disposing);
        }
    }
}
