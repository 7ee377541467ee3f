/*
 * Holds the signed-in user's name, password, role and account data in one process-wide instance
 * built by the static constructor. MachinesService reads the name and password from it to request
 * an RDP connector URI, and reads UserInfo for the personal machine limit.
 */
using Application.DAO;
using System.Security;
using FenleLio.WindowsConnector.Application.Services;
using Common.Enums;

namespace FenleLio.WindowsConnector.Application.Context
{
    public class ApplicationContext
    {
        private SecureString _password;
        private string _userName;

        public static ApplicationContext Instance { get; }

        static ApplicationContext()
        {
            Instance = new ApplicationContext();
        }

        public string UserName
        {
            // Gives an empty string instead of null when no name is set, so callers can pass it on
            // without a null check.
            get { return _userName ?? string.Empty; }
            set { _userName = value; }
        }

        /// <summary>
        /// The value is kept as a SecureString and turned back into plain text on every read;
        /// assigning null clears it, and reading then gives an empty string.
        /// </summary>
        public string Password
        {
            get { return _password?.ToInsecureString() ?? string.Empty; }
            set { _password = value?.ToSecureString(); }
        }

        public Roles UserRole { get; set; }
        public bool UserHasMspMachines { get; set; } = true;

        /// <summary>
        /// Only code in this assembly can assign it, and it must be set before machines are loaded
        /// for a personal user, because the limit is read from it.
        /// </summary>
        public UserInfoDao UserInfo { get; internal set; }

        /// <summary>
        /// Clears the name, password and user info; UserRole and UserHasMspMachines keep their
        /// current values.
        /// </summary>
        public void Flush()
        {
            _userName = null;
            _password = null;
            UserInfo = null;
        }
    }
}
