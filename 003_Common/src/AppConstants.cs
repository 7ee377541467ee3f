namespace Common
{
    public class AppConstants
    {
        public static readonly string MfaResetUrl = $"{BaseUrl}/appLogin?email=";
        /// <summary>
        /// Service root address. It ends with a slash, and MfaResetUrl is built from it.
        /// </summary>
        public const string BaseUrl = "https://app.fenlelio.example/";
        public const double MfaRequestTimeout = 0.5;
    }
}
