/*
 * HTTP handler with its own cookie jar and automatic redirects that turns any sign of a lost
 * session into one signal. A 401, or a 200 whose Content-Type is present but not JSON, is
 * rewritten to 401. The cookies for the base URL are then expired and SessionExpired is raised.
 * ExpireSession runs the same cleanup on demand.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Application.Services
{
    public class TGHttpHandler : HttpClientHandler, ISessionManager
    {
        public event EventHandler SessionExpired;

        public TGHttpHandler()
        {
            AllowAutoRedirect = true;
            UseCookies = true;
            CookieContainer = new CookieContainer();
        }

        public void ExpireSession()
        {
            ClearCookies();
            SessionExpired?.Invoke(this, EventArgs.Empty);
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
           CancellationToken cancellationToken)
        {
            var response =  await base.SendAsync(request, cancellationToken);
            // && binds before ||, so content is checked only on 200 responses; any other status
            // passes through untouched.
            if (
                response.StatusCode == HttpStatusCode.Unauthorized ||
                response.StatusCode == HttpStatusCode.OK &&
                CheckForInvalidContent(response))
            {
                response.StatusCode = HttpStatusCode.Unauthorized;
                ExpireSession();
            }
            return response;
        }

        private bool CheckForInvalidContent(HttpResponseMessage response)
        {
            // Content-Type sits in the content headers; a response without it passes.
            if(response.Content.Headers.TryGetValues("Content-Type", out var headerValue))
            {
                return !headerValue.Any(str => str.StartsWith("application/json"));
            }
            return false;
        }

        private static Uri _baseUri = new Uri(Common.AppConstants.BaseUrl);

        private void ClearCookies()
        {
            // Cookies are marked expired rather than removed, and only those matching the base URL
            // are affected.
            CookieContainer.GetCookies(_baseUri).Cast<Cookie>().ToList().ForEach(cookie=> cookie.Expired = true);
        }
    }
}
