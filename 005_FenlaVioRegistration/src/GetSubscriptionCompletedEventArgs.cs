/*
 * Completion data for an asynchronous subscription lookup. It carries the parsed SubscriptionXml
 * and the XML that was sent. When the error is a WebApiRequestNotSuccessfulException, it lifts the
 * HTTP error, response body and status code out of it.
 */
namespace FenlaVio.Registration
{
    using Web.Http;
    using System;
    using System.ComponentModel;

    public class GetSubscriptionCompletedEventArgs : AsyncCompletedEventArgs
    {
        public GetSubscriptionCompletedEventArgs(SubscriptionXml subscriptionXml, string requestXml, Exception error, bool cancelled, object userState)
            : base(error, cancelled, userState)
        {
            this.SubscriptionXml = subscriptionXml;

            this.RequestXml = requestXml;

            if (error is WebApiRequestNotSuccessfulException webError)
            {
                this.HttpError = webError.HttpError;
                this.ResponseContent = webError.ResponseContent;
                this.StatusCode = webError.StatusCode;
            }
        }

        public HttpError HttpError { get; }

        public string RequestXml { get; }

        public string ResponseContent { get; }

        public int StatusCode { get; }

        public SubscriptionXml SubscriptionXml { get; }

        /// <summary>
        /// For any other error, StatusCode stays 0 and ResponseContent is null, which prints as
        /// empty text. Error is formatted with Exception.ToString, so its stack trace is included.
        /// </summary>
        public string GetErrorDetail()
        {
            return $"{this.Error}\r\n\r\nStatus Code: {this.StatusCode}\r\n\r\nResponse Content:\r\n{this.ResponseContent}";
        }

        public string GetErrorMessage()
        {
            // Prefers the server-supplied HttpError message, falls back to Error's message, and
            // returns null when neither exists.
            return this.HttpError?.Message ?? this.Error?.Message;
        }
    }
}
