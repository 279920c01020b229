/*
 * Holds one process-wide HttpClient, created lazily on first use and configured through a private
 * handler. Both SendAsync methods send through Current, so the instance overload also uses the
 * shared client rather than the object it is called on. That overload serializes the payload to
 * XML and POSTs it with XML content and Accept headers. DisposeCurrent releases the shared client,
 * and the next send builds a new one.
 */
namespace FenlaVio.Registration
{
    using System;
    using System.Net.Cache;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Net.Security;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Utility;

    internal class WebApiClient : IDisposable
    {
        private static readonly object Lock = new object();

        private static WebApiClient _current;

        private Handler _handler;

        private HttpClient _httpClient;

        private bool _isDisposed;

        private WebApiClient()
        {
            this._handler = new Handler();

            // A request may run up to 600 seconds before it is cancelled.
            this._httpClient = new HttpClient(this._handler) { Timeout = TimeSpan.FromSeconds(600) };
        }

        private static WebApiClient Current
        {
            get
            {
                // The outer test avoids taking the lock once the client exists; the inner test
                // stops two racing threads from each creating one.
                if (_current == null)
                {
                    lock (Lock)
                    {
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
            // Clearing the field makes the next Current access build a fresh client instead of
            // returning a disposed one.
            _current?.Dispose();

            _current = null;
        }

        public static Task<HttpResponseMessage> SendAsync(HttpRequestMessage requestMessage, CancellationToken cancellationToken)
        {
            return Current._httpClient.SendAsync(requestMessage, cancellationToken);
        }

        public Task<HttpResponseMessage> SendAsync(string requestUri, object requestContent, CancellationToken cancellationToken)
        {
            var requestMessage = new HttpRequestMessage
            {
                Method = HttpMethod.Post,
                RequestUri = new Uri(requestUri),
                Content = new StringContent(XmlUtility.SerializeObject(requestContent), Encoding.UTF8, "application/xml")
            };

            requestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));

            return Current._httpClient.SendAsync(requestMessage, cancellationToken);
        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated calls do nothing. Owned objects are disposed only when
            // disposing is true, but the fields are cleared either way.
            if (!this._isDisposed)
            {
                if (disposing)
                {
                    _handler?.Dispose();

                    this._httpClient?.Dispose();
                }

                this._handler = null;

                this._httpClient = null;

                this._isDisposed = true;
            }
        }

        private class Handler : WebRequestHandler
        {
            public Handler()
            {
                this.ClientCertificateOptions = ClientCertificateOption.Manual;

                // Accepts a server certificate only when SslPolicyErrors is None, so a name
                // mismatch, chain error or missing certificate fails the request.
                this.ServerCertificateValidationCallback = ServerCertificateValidation;

                // Responses are neither served from nor written to the local cache.
                this.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            }

            private static bool ServerCertificateValidation(object sender, X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, SslPolicyErrors errors)
            {
                return errors == SslPolicyErrors.None;
            }
        }
    }
}
