/*
 * Sends synchronous HTTP GET and POST requests through one lazily created, process-wide HttpClient
 * with a 30-second timeout. The static Current property builds the single instance on first use
 * under a lock. GetSync and PostSync add a CompanyID header to each request and block until the
 * response arrives, leaving the response for the caller to dispose. DisposeCurrent releases the
 * client, and the next call creates a new one.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Net;

namespace FenlaVio.RPMConnectorForGP
{
    internal class WebApiClient : IDisposable
    {

        /// <summary>
        /// Guards only the creation of _current.
        /// </summary>
        private static readonly object Lock = new object();
        private static WebApiClient _current;

        private HttpClient _httpClient;
        private bool _isDisposed;

        private WebApiClient()
        {
            _httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(30) };

            // Force TLS 1.2 unless the system default protocol is in use
            if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault)
            {
                // This changes the protocol setting for the whole process, not just this client,
                // and it is not restored.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }
        }

        private static WebApiClient Current
        {
            get
            {
                if (_current == null)
                {
                    lock (Lock)
                    {
                        // Checked again inside the lock so two threads that both saw null build
                        // only one instance.
                        if (_current == null)
                        {
                            _current = new WebApiClient();
                        }
                    }
                }
                return _current;
            }
        }

        public static void DisposeCurrent()
        {
            _current?.Dispose();
            _current = null;
        }

        public static HttpResponseMessage GetSync(string companyID, string requestURL)
        {
            // The header goes on this request alone, not on the shared client's default headers, so
            // concurrent calls with different company IDs each send their own.
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, requestURL);
            httpRequestMessage.Headers.Add("CompanyID", companyID);

            return Current._httpClient.SendAsync(httpRequestMessage).GetAwaiter().GetResult();
        }

        public static HttpResponseMessage PostSync(string companyID, string requestURL, string requestContent)
        {
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage();
            httpRequestMessage.Method = HttpMethod.Post;
            httpRequestMessage.RequestUri = new Uri(requestURL);
            httpRequestMessage.Headers.Add("CompanyID", companyID);
            // The body is sent as UTF-8 application/xml; new Uri throws for a relative or
            // malformed URL.
            httpRequestMessage.Content = new StringContent(requestContent, Encoding.UTF8, "application/xml");

            return Current._httpClient.SendAsync(httpRequestMessage).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            Dispose(disposing: true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls no-ops.
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // dispose managed state (managed objects)
                    _httpClient?.Dispose();
                }

                _httpClient = null;
                _isDisposed = true;
            }
        }

    }

}
