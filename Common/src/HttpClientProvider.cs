/*
 * Lazily builds one HttpClient on the handler passed in, aimed at a shared base address, asking
 * for JSON and sending RuntimePlatform as User-Agent. RuntimePlatform must be set before Client is
 * first read, because later changes never reach the built client.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using Common.Exceptions;

namespace Common
{
    public class HttpClientProvider
    {
        private static readonly Uri _baseUri;
        private HttpClient _httpClient;
        private HttpClientHandler _httpClientHandler;

        static HttpClientProvider()
        {
            // Parsed once per process, so an invalid URL makes the type fail to initialize.
            _baseUri = new Uri(AppConstants.BaseUrl);
        }

        public HttpClientProvider(HttpClientHandler httpHandler)
        {
            _httpClientHandler = httpHandler;
        }

        public HttpClient Client
        {
            get
            {
                if (_httpClient == null)
                {
                    Initialize();
                }

                return _httpClient;
            }
        }

        public string RuntimePlatform { get; set; }

        private void Initialize()
        {
            if (string.IsNullOrEmpty(RuntimePlatform))
            {
                // _httpClient stays null, so a later read of Client retries once the platform is
                // set.
                throw new NotSpecifiedPlatformException("Runtime platform must be specified");
            }

            _httpClient = new HttpClient(_httpClientHandler);
            _httpClient.Timeout = TimeSpan.FromMinutes(1.0);
            _httpClient.BaseAddress = _baseUri;
            _httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            _httpClient.DefaultRequestHeaders.Add("User-Agent", this.RuntimePlatform);
        }
    }
}
