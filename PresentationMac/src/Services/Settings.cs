/*
 * Gives typed access to persisted app settings through the cross-platform Settings plugin: user
 * name, password, expiration date and the remember-login flag, each with a default when unset.
 * Every access first compares the stored version number with the bundle's build number. After an
 * upgrade it wipes all settings, so values written by an older build do not survive.
 */
using System;
using Foundation;
using NLog;
using Plugin.Settings;
using Plugin.Settings.Abstractions;
using FenleLio.WindowsConnector.Application.Services;
using FenleLio.WindowsConnector.Application.Services.Credentials;

namespace PresentationMac.Services
{
    public static class Settings
    {
        #region Setting Constants

        private const string UserNameKey = "username_key";
        private static readonly string SettingsDefault = string.Empty;

        private const string PasswordKey = "password_key";

        private const string ExpirationDateKey = "expirationdate_key";
        private static readonly DateTime DateTimeDefault = DateTime.MinValue;

        private const string RememberLoginKey = "rememberlogin_key";

        private const string VersionNumberKey = "version_key";

        #endregion


        private static ISettings AppSettings
        {
            get
            {
                if (CrossSettings.IsSupported)
                {
                    ClearLegacySettingsIfExist(CrossSettings.Current);

                    return CrossSettings.Current;
                }
                return null;
            }
        }

        public static string UserName
        {
            get { return AppSettings.GetValueOrDefault(UserNameKey, SettingsDefault); }
            set { AppSettings.AddOrUpdateValue(UserNameKey, value); }
        }

        public static string Password
        {
            get { return AppSettings.GetValueOrDefault(PasswordKey, SettingsDefault); }
            set { AppSettings.AddOrUpdateValue(PasswordKey, value); }
        }

        public static DateTime ExpirationDate
        {
            get { return AppSettings.GetValueOrDefault(ExpirationDateKey, DateTimeDefault); }
            set { AppSettings.AddOrUpdateValue(ExpirationDateKey, value); }
        }

        public static bool RememberLogin
        {
            get { return AppSettings.GetValueOrDefault(RememberLoginKey, false); }
            set { AppSettings.AddOrUpdateValue(RememberLoginKey, value); }
        }

        /// <summary>
        /// Clears the store directly and skips the version check, so the version key is erased too.
        /// The next access then clears the empty store again and records the version anew.
        /// </summary>
        public static void Clear()
        {
            CrossSettings.Current.Clear();
        }

        private static void ClearLegacySettingsIfExist(ISettings settings)
        {
            var storedVersion = settings.GetValueOrDefault(VersionNumberKey, 0);
            // CFBundleVersion must be a plain integer for int.Parse to succeed.
            var currentVersion = int.Parse(NSBundle.MainBundle.ObjectForInfoDictionary("CFBundleVersion").ToString());

            // Example: on first run the stored value is 0 and the bundle is 12, so settings are
            // cleared and 12 is stored; on the next access 12 > 12 is false, so everything is
            // kept.
            if (currentVersion > storedVersion)
            {
                // Clear cache
                settings.Clear();
                // This is written after Clear because Clear also removes the version key.
                settings.AddOrUpdateValue(VersionNumberKey, currentVersion);
            }
        }
    }
}
