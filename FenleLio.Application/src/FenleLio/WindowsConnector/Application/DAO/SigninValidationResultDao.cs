/*
 * Sign-in validation response for an email: user id, push notification and MFA pin status,
 * free-domain flag and roles.
 */
using Common.Enums;
using Newtonsoft.Json;
using System;

namespace FenleLio.WindowsConnector.Application.DAO
{
    public class SigninValidationResultDao
    {
        public Guid UserId { get; set; }
        public bool ArePushNotificationsEnabled { get; set; }
        public bool IsMfaPinSetup { get; set; }
        public bool IsFreeDomain { get; set; }

        /// <summary>
        /// Deserialized with ArrayToFlagsConverter&lt;Roles&gt; rather than Newtonsoft's default
        /// enum handling.
        /// </summary>
        [JsonConverter(typeof(ArrayToFlagsConverter<Roles>))]
        public Roles Roles { get; set; }
    }
}
