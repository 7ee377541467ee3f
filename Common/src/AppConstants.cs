using System;

namespace Common
{
    public class AppConstants
    {
        /// <summary>
        /// Service root address. It ends with a slash, and MfaResetUrl is built from it. The
        /// FENLELIO_SERVICE_ROOT environment variable overrides it.
        /// </summary>
        public static readonly string BaseUrl = Environment.GetEnvironmentVariable("FENLELIO_SERVICE_ROOT") ?? "https://app.fenlelio.example/";
        public static readonly string MfaResetUrl = $"{BaseUrl}appLogin?email=";
        public const double MfaRequestTimeout = 0.5;
    }
}
