/*
 * Holds profile and account-state data for the signed-in user: identity and roles, domain details,
 * contact details and photo, MFA setup state, service-provider application status, EULA acceptance
 * and a personal machine limit. It is a plain property bag with no logic.
 */
using System;

namespace Application.DAO
{
	public class UserInfoDao
    {
		public Guid Id { get; set; }

		public string[] Roles { get; set; }

		public object Ip { get; set; }

		public string DnsDomainName { get; set; }

		/// <summary>
		/// Nullable, so an absent value is held as null rather than as Guid.Empty.
		/// </summary>
		public Nullable<Guid> DomainId { get; set; }

		public long DomainStatus { get; set; }

		public bool IsOnpremise { get; set; }

		public string DisplayName { get; set; }

		public string Email { get; set; }

		public string Photo { get; set; }

		public long PhoneMfa { get; set; }

		public long PhoneCountryCode { get; set; }

		public bool IsPhoneMfaActive { get; set; }

		public bool IsMfaActive { get; set; }

		public bool MustSetupMfa { get; set; }

		public string MfaToken { get; set; }

		public object MfaTokenManual { get; set; }

		public object MfaQrUrl { get; set; }

		public bool EmailHasToBeValidated { get; set; }

		public object Link { get; set; }

		public bool SpApplicationWasSubmitted { get; set; }

		public bool SpApplicationWasApproved { get; set; }

		public bool SpApplicationIsPending { get; set; }

		public bool IsEulaAccepted { get; set; }

		public string UserIdHash { get; set; }

		public long PersonalMachineLimit { get; set; }
	}
}
