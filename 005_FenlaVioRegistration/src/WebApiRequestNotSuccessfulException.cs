/*
 * Wraps an unsuccessful web API response, keeping its raw content and status code and trying to
 * read the content as an XML HttpError. Every constructor stores the two values first, then calls
 * GetHttpError, so HttpError is set whenever parsing succeeds. Message adds the status code and
 * error text only when that parse worked. Binary serialization writes and restores the content and
 * code.
 */
using FenlaVio.Registration.Utility;
using FenlaVio.Registration.Web.Http;
using System;
using System.Runtime.Serialization;
using System.Text;

namespace FenlaVio.Registration
{
    [Serializable]
    public class WebApiRequestNotSuccessfulException : Exception
    {
        public WebApiRequestNotSuccessfulException(string responseContent, int statusCode)
            : base()
        {
            this.ResponseContent = responseContent;
            this.StatusCode = statusCode;

            // Must run after ResponseContent is assigned, because the parse reads that property.
            GetHttpError();
        }

        public WebApiRequestNotSuccessfulException(string message, string responseContent, int statusCode)
            : base(message)
        {
            this.ResponseContent = responseContent;
            this.StatusCode = statusCode;

            GetHttpError();
        }

        public WebApiRequestNotSuccessfulException(string message, Exception innerException, string responseContent, int statusCode)
            : base(message, innerException)
        {
            this.ResponseContent = responseContent;
            this.StatusCode = statusCode;

            GetHttpError();
        }

        protected WebApiRequestNotSuccessfulException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // HttpError is rebuilt from the restored content rather than read back from the
            // serialized data.
            this.ResponseContent = info.GetString("ResponseContent");
            this.StatusCode = info.GetInt32("StatusCode");

            GetHttpError();
        }

        public HttpError HttpError { get; private set; }
        public override string Message
        {
            get
            {
                if (this.HttpError != null)
                {
                    // For example, base message "Request failed", status 404 and error message
                    // "Not found" give "Request failed, Status Code: 404 - Not found".
                    return base.Message + string.Format(", Status Code: {0} - {1}", this.StatusCode, this.HttpError.Message);
                }
                return base.Message;
            }
        }
        public string ResponseContent { get; }
        public int StatusCode { get; }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            if (info == null)
            {
                throw new ArgumentNullException("info");
            }
            // ResponseContent and StatusCode are stored under the same keys the serialization
            // constructor reads.
            info.AddValue("HttpError", this.HttpError);
            info.AddValue("ResponseContent", this.ResponseContent);
            info.AddValue("StatusCode", this.StatusCode);
            base.GetObjectData(info, context);
        }

        private void GetHttpError()
        {
            // Any parse failure is swallowed and leaves HttpError null, so Message falls back to
            // the base text.
            try
            {
                this.HttpError = XmlUtility.DeserializeObject<HttpError>(this.ResponseContent);
            }
            catch { }
        }
    }
}
