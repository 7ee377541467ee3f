/*
 * Calls the server's authentication endpoints through the HttpClient from HttpClientProvider,
 * turning each response into a DAO, a bool or an exception. Every method sends one request and, on
 * a success status, deserializes the body as JSON with Newtonsoft. Any other status becomes an
 * ApiResponseException carrying the status code and reason phrase. The exception is the three
 * email checks, which turn 400 Bad Request into a LoginException wrapping a
 * SigninValidationException.
 */
using Application.DAO;
using Common;
using Common.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using FenleLio.WindowsConnector.Application.DAO;
using FenleLio.WindowsConnector.Application.Login;

namespace FenleLio.WindowsConnector.Application.Services.LoginApi
{
    public class LoginApiService : ILoginApiService
    {
        /// <summary>
        /// Only the provider's Client is used, and its BaseAddress resolves the relative request
        /// paths below.
        /// </summary>
        private HttpClientProvider _httpClientProvider;

        public LoginApiService(HttpClientProvider clientProvider)
        {
            _httpClientProvider = clientProvider;
        }

        public async Task<SigninValidationResultDao> PerformSignInValidationAsync(string userEmail)
        {
            // The email is sent as a form field named domainusername in a URL-encoded POST body.
            var form = new FormUrlEncodedContent(new Dictionary<string, string>() {{ "domainusername", userEmail }});
            // A path without a leading slash resolves relative to the path of the client's
            // BaseAddress. The /api/... paths used by the MFA and phone checks resolve from the
            // host root instead.
            var request = new HttpRequestMessage(HttpMethod.Post, "auth/performsigninvalidation") { Content = form };

            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                // Roles in the body are read through the converter declared on
                // SigninValidationResultDao.
                return JsonConvert.DeserializeObject<SigninValidationResultDao>(
                    await response.Content.ReadAsStringAsync());
            }
            else if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                // A 400 is treated as an invalid email and raised as a login error, with the email
                // in the inner exception's message.
                throw new LoginException("Invalid user email",
                    new SigninValidationException($"Could not validate email address: {userEmail}"));
            }
            else
            {
                throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
            }
        }

        public async Task<bool> CheckIfMfaValidAsync(string userEmail)
        {
            var request = new HttpRequestMessage(HttpMethod.Get,
                "/api/auth/mfa/IsMfaSetuped?email=" + Uri.EscapeDataString(userEmail));

            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                // The body is expected to be a bare JSON true or false.
                return JsonConvert.DeserializeObject<bool>(await response.Content.ReadAsStringAsync());
            }
            else if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                throw new LoginException("Invalid user email",
                    new SigninValidationException($"Could not validate MFA for user: {userEmail}"));
            }
            else
            {
                throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
            }
        }

        public async Task<bool> CheckIfPhoneValidAsync(string userEmail)
        {
            // Same pattern as the MFA check, sent to the phone setup endpoint.
            var request = new HttpRequestMessage(HttpMethod.Get,
                "/api/auth/mfa/IsPhoneSetuped?email=" + Uri.EscapeDataString(userEmail));

            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<bool>(await response.Content.ReadAsStringAsync());
            }
            else if (response.StatusCode == HttpStatusCode.BadRequest)
            {
                throw new LoginException("Invalid user email",
                    new SigninValidationException($"Could not validate phone number for user: {userEmail}"));
            }
            else
            {
                throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
            }
        }

        public async Task<LoginResultDao> AuthenticateUserAsync(string userName, string password, string mfaPin)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>()
            {
                {"username", userName},
                {"password", password},
                {"mfapin", mfaPin}
            });
            var request = new HttpRequestMessage(HttpMethod.Post, "auth/authenticateuser") { Content = form };

            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);

            // No special case for 400 here. A success status only means the call went through;
            // whether login is allowed is read from CanLogin in the returned DAO.
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<LoginResultDao>(
                    await response.Content.ReadAsStringAsync());
            }
            else
            {
                throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
            }
        }

        public async Task<bool> LogoutAsync()
        {
            var request = new HttpRequestMessage(HttpMethod.Post, "auth/logout");

            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);

            if (response.IsSuccessStatusCode)
            {
                // Returns the server's JSON bool; a non-success status throws instead of returning
                // false.
                return JsonConvert.DeserializeObject<bool>(await response.Content.ReadAsStringAsync());
            }
            else
            {
                throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
            }
        }

        public async Task SendSigningRequestAsync(Guid userId)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                {"userId", userId.ToString()}
            });
            var request = new HttpRequestMessage(HttpMethod.Post, "auth/sendsigninnotification") { Content = form };

            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);

            // Any response body is ignored; only the status matters.
            if (!response.IsSuccessStatusCode)
            {
                throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);
            }
        }

        public async Task<UserInfoDao> GetUserInfoAsync()
        {
            // Returns a UserInfoDao, the same type that ApplicationContext.UserInfo holds.
            var request = new HttpRequestMessage(HttpMethod.Get, "api/Account/GetInitialUserData");
            var response = await _httpClientProvider.Client.SendAsync(request).ConfigureAwait(false);

            if(!response.IsSuccessStatusCode)
                throw new ApiResponseException(response.StatusCode, response.ReasonPhrase);

            return JsonConvert.DeserializeObject<UserInfoDao>(await response.Content.ReadAsStringAsync());
        }
    }
}
