/*
 * Tests how a failed web API call is reported. WebApiRequestNotSuccessfulException parses an
 * <Error> response body into HttpError and appends the parsed message to its own message. It keeps
 * the status code, the raw content and the parsed error through a BinaryFormatter round trip. The
 * three completed-event argument types then turn any error into a short message and a longer
 * detail text.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using FenlaVio.Registration;
using Xunit;

namespace FenlaVio.Registration.Tests
{
    /// <summary>A failed web API call: the error body parsed into HttpError and what the completed events report of it.</summary>
    public class WebApiErrorTests
    {
        private const string ErrorBody = "<Error><Message>Site name does not match</Message></Error>";

        [Fact]
        public void Error_body_is_parsed_into_the_message()
        {
            var ex = new WebApiRequestNotSuccessfulException("Error retrieving registration - Status Code: 409", ErrorBody, 409);

            Assert.Equal("Site name does not match", ex.HttpError.Message);
            // The parsed text is appended after ", Status Code: 409 - ", so the caller's message,
            // the code and the service's own reason all end up in one string.
            Assert.Equal("Error retrieving registration - Status Code: 409, Status Code: 409 - Site name does not match", ex.Message);
        }

        [Fact]
        public void Content_that_is_no_error_body_leaves_the_plain_message()
        {
            // An HTML gateway page is not an <Error> document, so HttpError stays null and no
            // status suffix is added to the message.
            var ex = new WebApiRequestNotSuccessfulException("Call failed", "<html><body>Bad gateway</body></html>", 502);

            Assert.Null(ex.HttpError);
            Assert.Equal("Call failed", ex.Message);
        }

        [Fact]
        public void Exception_survives_serialization_with_its_error()
        {
            var formatter = new BinaryFormatter();
            var stream = new MemoryStream();
            formatter.Serialize(stream, new WebApiRequestNotSuccessfulException("Call failed", ErrorBody, 409));
            // The stream must be rewound after writing, or Deserialize would start reading at the
            // end of the data.
            stream.Position = 0;

            var copy = (WebApiRequestNotSuccessfulException)formatter.Deserialize(stream);

            Assert.Equal(409, copy.StatusCode);
            Assert.Equal(ErrorBody, copy.ResponseContent);
            Assert.Equal("Site name does not match", copy.HttpError.Message);
        }

        /// <summary>
        /// Each factory wraps the given error in a different completed-event type, so the theory
        /// runs the same checks against all three.
        /// </summary>
        public static TheoryData<Func<Exception, AsyncCompletedEventArgs>> CompletedEvents => new TheoryData<Func<Exception, AsyncCompletedEventArgs>>
        {
            error => new GetRegistrationOnlineCompletedEventArgs(null, "<Alrovan/>", error, false, null),
            error => new GetSubscriptionCompletedEventArgs(null, "<Alrovan/>", error, false, null),
            error => new SaveCommentCompletedEventArgs(null, "<Alrovan/>", error, false, null),
        };

        /// <summary>
        /// GetErrorMessage is not a member of AsyncCompletedEventArgs, so it is called through
        /// dynamic and bound at run time on each concrete type.
        /// </summary>
        private static string Message(AsyncCompletedEventArgs e) => ((dynamic)e).GetErrorMessage();

        private static string Detail(AsyncCompletedEventArgs e) => ((dynamic)e).GetErrorDetail();

        [Theory]
        [MemberData(nameof(CompletedEvents))]
        public void Completed_events_prefer_the_service_message_then_the_error(Func<Exception, AsyncCompletedEventArgs> completed)
        {
            var web = completed(new WebApiRequestNotSuccessfulException("Call failed", ErrorBody, 409));
            Assert.Equal("Site name does not match", Message(web));
            // For a web API error, the detail ends with the status code and the raw response body,
            // each under a heading and separated by blank lines.
            Assert.EndsWith("\r\n\r\nStatus Code: 409\r\n\r\nResponse Content:\r\n" + ErrorBody, Detail(web));

            var other = completed(new TimeoutException("Timed out"));
            Assert.Equal("Timed out", Message(other));
            // Any other exception gives a detail that starts with its type and message, a status
            // code of 0 and empty response content.
            Assert.Equal("System.TimeoutException: Timed out\r\n\r\nStatus Code: 0\r\n\r\nResponse Content:\r\n", Detail(other));

            // A completed call without an error has no error message at all, not an empty one.
            Assert.Null(Message(completed(null)));
        }
    }
}
