/*
 * Completion data for an asynchronous comment save. It holds the parsed CommentXml and the request
 * XML. When the error is a WebApiRequestNotSuccessfulException, it copies HttpError,
 * ResponseContent and StatusCode out of it.
 */
namespace FenlaVio.Registration
{
    using Web.Http;
    using System;
    using System.ComponentModel;

    public class SaveCommentCompletedEventArgs : AsyncCompletedEventArgs
    {
        public SaveCommentCompletedEventArgs(CommentXml commentXml, string requestXml, Exception error, bool cancelled, object userState) : base(error, cancelled, userState)
        {
            this.CommentXml = commentXml;

            this.RequestXml = requestXml;

            if (error is WebApiRequestNotSuccessfulException webError)
            {
                this.HttpError = webError.HttpError;
                this.ResponseContent = webError.ResponseContent;
                this.StatusCode = webError.StatusCode;
            }
        }

        public CommentXml CommentXml { get; }

        public HttpError HttpError { get; }

        public string RequestXml { get; }

        public string ResponseContent { get; }

        public int StatusCode { get; }

        /// <summary>
        /// Other errors leave StatusCode at 0 and ResponseContent null, which prints as empty text.
        /// </summary>
        public string GetErrorDetail()
        {
            return $"{this.Error}\r\n\r\nStatus Code: {this.StatusCode}\r\n\r\nResponse Content:\r\n{this.ResponseContent}";
        }

        public string GetErrorMessage()
        {
            // Falls back from the server's HttpError message to Error's message, and to null when
            // neither exists.
            return this.HttpError?.Message ?? this.Error?.Message;
        }
    }
}
