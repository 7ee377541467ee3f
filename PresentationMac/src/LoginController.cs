/*
 * Drives the login form: user name, password, a six-digit MFA code and a remember-me checkbox. The
 * login button is enabled only while all three fields are non-empty. The button, the Return key or
 * a completed MFA receipt runs PerformLogin, which validates the fields with data-annotation
 * attributes, logs in through IUserService, saves the remember-me choice, records whether the user
 * has machines and switches to the machines window. Focusing the MFA field starts an MfaReceiver
 * that fills in the code, and leaving the field cancels it. Each validation message goes into a
 * label whose AccessibilityIdentifier matches the property name.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Threading.Tasks;
using AppKit;
using Common;
using Common.Exceptions;
using Foundation;
using Infrustucture.Mfa;
using NLog;
using PresentationMac.CustomControls;
using FenleLio.WindowsConnector.Application.Context;
using FenleLio.WindowsConnector.Application.Services.MachinesApi;
using FenleLio.WindowsConnector.Application.User;
using Unity;

namespace PresentationMac
{
    public partial class LoginController : NSViewController
    {
        public event EventHandler NavBackActivated;
        /// <summary>
        /// Used as the login button's key equivalent, so pressing Return activates it.
        /// </summary>
        const string EnterButtonRepresentation = "\r";
        Logger _logger;
        IUserService _userService;
        MfaReceiver _mfaReceiver;

        public LoginController(IntPtr handle) : base(handle)
        {
        }

        public override void ViewDidLoad()
        {
            base.ViewDidLoad();
            _logger = LogManager.GetLogger(GetType().Name);
            _userService = AppDelegate.Container.Resolve<IUserService>();
            // One receiver per controller; MFA_GotFocus starts it and MFA_LostFocus and
            // PerformLogin cancel it.
            _mfaReceiver = new MfaReceiver(_userService);
            (mfaFld as FocusableTextField).GotFocus += MFA_GotFocus;
            (mfaFld as FocusableTextField).LostFocus += MFA_LostFocus;
            loginBtn.Activated += OnLogin;
            userNameFld.EditingEnded += EditingEnded;
            passwordFld.EditingEnded += EditingEnded;
            mfaFld.EditingEnded += EditingEnded;
            userNameFld.Changed += Field_Changed;
            passwordFld.Changed += Field_Changed;
            mfaFld.Changed += Field_Changed;
            loginBtn.KeyEquivalent = EnterButtonRepresentation;
        }

        public override void ViewDidAppear()
        {
            base.ViewDidAppear();
            // The password field takes focus first; the user name is usually filled in already
            // from the user-check step. The view has a window only once it appears.
            View.Window.MakeFirstResponder(passwordFld);
        }

        public override void ViewWillAppear()
        {
            base.ViewWillAppear();
            // Runs before each display, so the values LoginWindowController places in
            // ApplicationContext just before showing this view appear in the fields.
            PopulateUserData();
        }

        private void PopulateUserData()
        {
            userNameFld.StringValue = ApplicationContext.Instance.UserName;
            passwordFld.StringValue = ApplicationContext.Instance.Password;
            // The checkbox starts ticked only when a stored password was supplied.
            RememberLogin = !string.IsNullOrEmpty(ApplicationContext.Instance.Password);
        }

        internal void Clear()
        {
            // LoginWindowController calls this right after instantiating the controller, before
            // its view loads; the outlets are not connected yet at that point.
            if (!ViewLoaded)
                return;
            userNameFld.StringValue = string.Empty;
            passwordFld.StringValue = string.Empty;
            mfaFld.StringValue = string.Empty;
            RememberLogin = false;
        }

        private void CheckLoginBtnEnabled()
        {
            loginBtn.Enabled = !string.IsNullOrEmpty(userNameFld.StringValue)
                                   && !string.IsNullOrEmpty(passwordFld.StringValue)
                                   && !string.IsNullOrEmpty(mfaFld.StringValue);
        }

        void OnLogin(object sender, EventArgs e)
        {
            PerformLogin();
        }

        private async void PerformLogin()
        {
            // Stops a still-running MFA listener, so a code arriving later cannot start a second
            // login.
            _mfaReceiver.Cancel();
            activityRing.Hidden = false;
            loginBtn.Enabled = false;
            var loginModel = new LoginModel()
            {
                UserName = Login,
                Password = Password,
                UserMfa = Mfa,
                RememberMe = RememberLogin
            };

            // On invalid input no request is made and the method falls through to reset the button
            // and hide the activity ring.
            if (IsUserDataValid())
            {
                try
                {
                    await _userService.LoginUserAsync(loginModel);

                    // The remember-me choice is stored only after the login call succeeds.
                    Services.Settings.RememberLogin = RememberLogin;

                    ApplicationContext.Instance.UserHasMspMachines =
                        await AppDelegate.Container.Resolve<IMachinesApiService>().HasMachines();

                    Services.Navigation.SwitchToMachinesWindow(this);
                }
                catch (LoginException ce)
                {
                    // A LoginException gets its own alert title; any other exception is reported
                    // as unexpected. Both are logged.
                    Services.Navigation.ShowAlert("Log In Error", ce.Message);
                    _logger.Error(ce);
                }
                catch (Exception exc)
                {
                    Services.Navigation.ShowAlert("Unexpected error", exc.Message);
                    _logger.Error(exc);
                }
            }

            // Re-evaluates the fields rather than simply enabling the button, so it stays disabled
            // while any field is empty.
            CheckLoginBtnEnabled();
            activityRing.Hidden = true;
        }

        private void Field_Changed(object sender, EventArgs e)
        {
            CheckLoginBtnEnabled();
        }

        partial void ChangeUser(Foundation.NSObject sender)
        {
            NavBackActivated?.Invoke(this, EventArgs.Empty);
        }

        public bool RememberLogin
        {
            get => rememberMeCheck.State == NSCellStateValue.On;
            set => rememberMeCheck.State = value ? NSCellStateValue.On : NSCellStateValue.Off;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                (mfaFld as FocusableTextField).GotFocus -= MFA_GotFocus;
                (mfaFld as FocusableTextField).LostFocus -= MFA_LostFocus;
                loginBtn.Activated -= OnLogin;
                userNameFld.EditingEnded -= EditingEnded;
                passwordFld.EditingEnded -= EditingEnded;
                mfaFld.EditingEnded -= EditingEnded;
                userNameFld.Changed -= Field_Changed;
                passwordFld.Changed -= Field_Changed;
                mfaFld.Changed -= Field_Changed;
            }
            base.Dispose(disposing);
        }

        private void MFA_LostFocus(object sender, EventArgs e)
        {
            _mfaReceiver.Cancel();
        }

        private void MFA_GotFocus(object sender, EventArgs e)
        {
            // Listens for a code for the user in the Login field for
            // AppConstants.MfaRequestTimeout minutes. The callback can run off the main thread, so
            // it writes the code to the field through BeginInvokeOnMainThread.
            _mfaReceiver.StartAsync(
                    Login,
                    code => BeginInvokeOnMainThread(() => mfaFld.StringValue = code),
                    TimeSpan.FromMinutes(AppConstants.MfaRequestTimeout))
                    .ContinueWith(
                        tsk =>
                        {
                            // The continuation runs on the synchronization context captured here,
                            // so alerts and PerformLogin run where UI calls are allowed.
                            if (tsk.IsFaulted)
                            {
                                Services.Navigation.ShowAlert("Error", tsk.Exception.InnerException.Message);
                                return;
                            }

                            MfaReceiver.Status status = tsk.Result;
                            switch (status)
                            {
                                case MfaReceiver.Status.Completed:
                                    // The received code is already in the MFA field, so the login
                                    // proceeds without a button press.
                                    PerformLogin();
                                    break;
                                case MfaReceiver.Status.Canceled:
                                    //Nothing to do
                                    break;
                                case MfaReceiver.Status.Timeout:
                                    Services.Navigation.ShowAlert("Error", "Cannot receive authentication code.");
                                    break;
                            }
                        }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        #region IDataErrorInfo Support

        /// <summary>
        /// Login must be non-empty and pass the email-address check; an empty value reports "This
        /// field is required".
        /// </summary>
        [Required(ErrorMessage = "This field is required")]
        [EmailAddress(ErrorMessage = "Not valid email")]
        public string Login => userNameFld?.StringValue;

        [Required(ErrorMessage = "This field is required")]
        [MinLength(6, ErrorMessage = "Invalid password: Too short ")] 
        public string Password => passwordFld?.StringValue;

        /// <summary>
        /// The regular-expression attribute must match the whole string, and the length attributes
        /// fix it at six characters. Example: "123456" passes, "12345" fails the minimum length and
        /// "12a456" fails "Numbers only".
        /// </summary>
        [Required(ErrorMessage = "This field is required")]
        [RegularExpression("([0-9][0-9]*)", ErrorMessage = "Numbers only")]
        [MinLength(6, ErrorMessage = "Please enter 6 digits")]
        [MaxLength(6, ErrorMessage = "Please enter 6 digits")]
        public string Mfa => mfaFld?.StringValue;

        private bool IsUserDataValid()
        {
            // An array is used instead of && so all three properties are validated and every error
            // label is refreshed, even after the first failure.
            bool[] results = { ValidateProperty(Login, nameof(Login)), ValidateProperty(Password, nameof(Password)), ValidateProperty(Mfa, nameof(Mfa)) };
            return results.All(arg => arg);
        }

        private bool ValidateProperty(object value, string name)
        {
            var results = new System.Collections.Generic.List<ValidationResult>();
            var valid = Validator.TryValidateProperty(value, new ValidationContext(this) { MemberName = name }, results);
            // First requires a label with the identifier "Login", "Password" or "Mfa". It shows
            // the first error message, or clears the label when the value is valid.
            View.Subviews.OfType<NSTextField>().First(view => String.Equals(view.AccessibilityIdentifier, name)).StringValue = results.Any() ? results.FirstOrDefault().ErrorMessage : string.Empty;
            return valid;
        }

        private void EditingEnded(object sender, EventArgs e)
        {
            // The sender here is the NSNotification, and the edited field is its Object.
            if ((sender as NSNotification).Object is NSTextField field)
            {
                if (field == userNameFld)
                    ValidateProperty(Login, nameof(Login));
                else if (field == passwordFld)
                    ValidateProperty(Password, nameof(Password));
                else if (field == mfaFld)
                    ValidateProperty(Mfa, nameof(Mfa));
            }  
        }
        #endregion
    }
}
