using FenlaVio.Registration.Web.Http;
using System.ComponentModel;

namespace FenlaVio.Registration
{
    /// <summary>
    /// Provides data for the event raised when an online registration request completes.
    /// </summary>
    public class GetRegistrationOnlineCompletedEventArgs : AsyncCompletedEventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="GetRegistrationOnlineCompletedEventArgs"/> class.
        /// </summary>
        /// <param name="registrationXml">
        /// The result returned by the web service or <c>null</c> if an error occurred.
        /// </param>
        /// <param name="requestXml">
        /// XML listing the Registration IDs of the registrations that were requested.
        /// </param>
        /// <param name="error">
        /// The error that occurred during the asynchronous operation. If null, the operation completed successfully.
        /// </param>
        /// <param name="cancelled">
        /// Indicates whether the asynchronous operation was canceled.
        /// </param>
        /// <param name="userState">
        /// The optional user-supplied state object passed to the method that started the asynchronous operation.
        /// </param>
        public GetRegistrationOnlineCompletedEventArgs(RegistrationXml registrationXml, string requestXml, System.Exception error, bool cancelled, object userState) : base(error, cancelled, userState)
        {
            this.RegistrationXml = registrationXml;
            this.RequestXml = requestXml;
            // The status code, response content and HTTP error are filled in only when the error
            // came from an unsuccessful web API request; for any other error, or on success, they
            // keep their defaults (null and 0).
            if (error is WebApiRequestNotSuccessfulException webError)
            {
                HttpError = webError.HttpError;
                ResponseContent = webError.ResponseContent;
                StatusCode = webError.StatusCode;
            }
        }

        /// <summary>
        /// Gets the <see cref="Web.Http.HttpError"/> object that describes the error that occurred when <see cref="AsyncCompletedEventArgs.Error"/> is not <c>null</c>.
        /// </summary>
        public HttpError HttpError { get; }

        /// <summary>
        /// Gets an object representing the registration that was received from the web service.  Is <c>null</c> if <see cref="AsyncCompletedEventArgs.Error"/> is not <c>null</c>.
        /// </summary>
        public RegistrationXml RegistrationXml { get; }

        /// <summary>
        /// Gets an XML document in string form that was sent to the web server when requesting the registration XML.
        /// </summary>
        public string RequestXml { get; }

        /// <summary>
        /// Gets the content of the response message sent to the computer that requested <see cref="RegistrationXml"/> by registration ID.
        /// </summary>
        public string ResponseContent { get; }

        /// <summary>
        /// Gets the HTTP status code received from the Registration web service.
        /// </summary>
        public int StatusCode { get; }

        /// <summary>
        /// Combines the error, the status code and the raw response content into one multi-line
        /// text; with a non-web error the status code reads 0 and the content is empty.
        /// </summary>
        public string GetErrorDetail()
        {
            return string.Format("{0}\r\n\r\nStatus Code: {1}\r\n\r\nResponse Content:\r\n{2}", Error, StatusCode, ResponseContent);
        }

        /// <summary>
        /// Prefers the message from the service's HTTP error and falls back to the exception
        /// message; returns null when there is neither.
        /// </summary>
        public string GetErrorMessage()
        {
            return HttpError?.Message ?? Error?.Message;
        }
    }
}
