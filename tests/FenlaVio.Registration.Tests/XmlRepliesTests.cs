/*
 * Tests how RegistrationXml, SubscriptionXml and CommentXml read service replies. Reply builds a
 * complete <Alrovan> reply from one template, and each test breaks just the parts it exercises.
 * Every parser records problems instead of throwing: missing or badly typed elements go to Errors
 * with their full path, and exceptions go to Exceptions under a fixed name. IsValid and
 * GetErrorsString summarise both.
 */
using System;
using FenlaVio.Registration;
using Xunit;

namespace FenlaVio.Registration.Tests
{
    /// <summary>The replies of the registration, subscription and comment services as the library parses them.</summary>
    public class XmlRepliesTests
    {
        /// <summary>
        /// Placeholders {0} to {3} take the expiration date, the temporary flag, the user count and
        /// the module elements, in the order Reply passes them to string.Format.
        /// </summary>
        private const string Key =
            "<RegistrationKey><Customer><ID>C-100</ID><Name>Contoso Ltd</Name><SiteName>Contoso</SiteName></Customer>" +
            "<License><ExpirationDate>{0}</ExpirationDate><IsTemporary>{1}</IsTemporary><RenewalDate>2027-01-31</RenewalDate></License>" +
            "<Platform><Size>Small</Size><Type>GP</Type><UserCount>{2}</UserCount><Version>18.5</Version></Platform>" +
            "<Product><ID>FV-EMAIL</ID><Name>FenlaVio Email</Name><AppSpecific><Modules>{3}</Modules></AppSpecific></Product></RegistrationKey>";

        /// <summary>
        /// With the defaults the reply parses without element errors. Each parameter lets a test
        /// swap in one bad or different value.
        /// </summary>
        private static string Reply(string code = "200", string expires = "2027-12-31", string temporary = "false", string users = "25",
            string modules = "<Module>Crm</Module><Module>Outlook</Module>", string signature = "c2lnbmF0dXJl")
        {
            // HtmlMessage is XML-escaped here, so the parsed value is the unescaped "<b>OK</b>"
            // checked below.
            return "<Alrovan>" + string.Format(Key, expires, temporary, users, modules) +
                   $"<Result><Code>{code}</Code><HtmlMessage>&lt;b&gt;OK&lt;/b&gt;</HtmlMessage><Message>Registered</Message></Result>" +
                   $"<Signature>{signature}</Signature></Alrovan>";
        }

        [Fact]
        public void Registration_reply_is_read_and_its_signature_is_checked()
        {
            // A NUL followed by trailing text does not stop parsing: every field below is still
            // read.
            var xml = new RegistrationXml(Reply() + "\0garbage");

            Assert.Equal("Contoso", xml.CustomerSiteName);
            Assert.Equal(new DateTime(2027, 12, 31), xml.LicenseExpirationDate);
            Assert.False(xml.LicenseIsTemporary);
            Assert.Equal(25, xml.PlatformUserCount);
            Assert.Equal(new[] { "Crm", "Outlook" }, xml.ProductModules);
            Assert.Equal("<b>OK</b>", xml.ResultHtmlMessage);
            Assert.True(xml.IsSuccessResultCode);
            // No public key ships with the library (and Mono lacks RSACng): the signature never verifies.
            Assert.False(xml.SignatureIsValid);
            // Because the signature does not verify, no registration key hash is produced.
            Assert.Null(xml.RegistrationKeyHash);
            Assert.Contains(RegistrationXml.ValidateSignatureExceptionName, xml.Exceptions.Keys);
            Assert.StartsWith("ValidateSignature exception: ", xml.GetErrorsString());
            Assert.False(xml.IsValid);
        }

        [Fact]
        public void Registration_reply_errors_are_recorded_and_skip_the_signature_check()
        {
            // Four fields are made invalid and the customer Name is removed. The empty Modules
            // element is not an error and just gives an empty list.
            var xml = new RegistrationXml(Reply(expires: "31/12/2027", temporary: "yes", users: "many", modules: "").Replace("<Name>Contoso Ltd</Name>", ""));

            // Errors are listed in document order, each with its path from the <Alrovan> root and,
            // for type errors, the quoted raw value.
            Assert.Equal(new[]
            {
                "Element Alrovan/RegistrationKey/Customer/Name not found",
                "Element Alrovan/RegistrationKey/License/ExpirationDate value \"31/12/2027\" is not a date",
                "Element Alrovan/RegistrationKey/License/IsTemporary value \"yes\" is not a boolean",
                "Element Alrovan/RegistrationKey/Platform/UserCount value \"many\" is not an integer",
            }, xml.Errors);
            Assert.Empty(xml.ProductModules);
            // A date that fails to parse leaves the property null rather than a default date.
            Assert.Null(xml.LicenseExpirationDate);
            // With element errors present, the signature check is never attempted, so no signature
            // exception is recorded.
            Assert.DoesNotContain(RegistrationXml.ValidateSignatureExceptionName, xml.Exceptions.Keys);
        }

        [Fact]
        public void Empty_unparseable_and_foreign_replies()
        {
            // A reply of only whitespace counts as empty and still valid, and ToString gives an
            // empty string rather than the spaces.
            var empty = new RegistrationXml("  ");
            Assert.True(empty.IsEmpty);
            Assert.True(empty.IsValid);
            Assert.Equal(string.Empty, empty.ToString());

            // Truncated XML records a parse exception, ToString still returns the raw text, and
            // GetXml(false) has no document to return.
            var broken = new CommentXml("<Alrovan><Result>");
            Assert.False(broken.IsValid);
            Assert.Contains(XmlBase.XmlParseExceptionName, broken.Exceptions.Keys);
            Assert.Equal("<Alrovan><Result>", broken.ToString());
            Assert.Null(broken.GetXml(false));

            // Well-formed XML with the wrong root is reported through the same parse-exception
            // entry, naming both roots, and leaves every field null.
            var foreign = new SubscriptionXml("<Error><Message>x</Message></Error>");
            Assert.Equal("XDocument.Parse() exception: Invalid XML Root Element: <Error>, expected <Alrovan>", foreign.GetErrorsString());
            Assert.Null(foreign.ProductId);
        }

        /// <summary>
        /// Each numeric code sets only the flag of its hundreds range (2xx, 3xx, 4xx, 5xx). A
        /// non-numeric code sets none of them.
        /// </summary>
        [Theory]
        [InlineData("204", true, false, false, false)]
        [InlineData("302", false, true, false, false)]
        [InlineData("404", false, false, true, false)]
        [InlineData("503", false, false, false, true)]
        [InlineData("OK", false, false, false, false)]
        public void Result_code_sets_one_flag_by_its_range(string code, bool success, bool redirect, bool clientError, bool serverError)
        {
            var xml = new RegistrationXml(Reply(code: code));

            Assert.Equal(new[] { success, redirect, clientError, serverError },
                new[] { xml.IsSuccessResultCode, xml.IsRedirectResultCode, xml.IsClientErrorResultCode, xml.IsServerErrorResultCode });
        }

        [Fact]
        public void Subscription_and_comment_replies_are_read()
        {
            // This body has no License, Customer Name or Signature, yet both parsers accept it, so
            // neither requires those parts. Code 201 counts as success.
            var body = "<Alrovan><RegistrationKey><Customer><SiteName>Contoso</SiteName></Customer><Product><ID>FV-EMAIL</ID></Product>" +
                       "<Platform><Type>GP</Type><Version>18.5</Version></Platform></RegistrationKey>" +
                       "<InputComment>Please call</InputComment><Result><Code>201</Code><IsSubscriptionProduct>True</IsSubscriptionProduct><HtmlMessage/><Message>Saved</Message></Result></Alrovan>";

            var subscription = new SubscriptionXml(body);
            Assert.True(subscription.IsValid);
            Assert.True(subscription.IsSubscriptionProduct);
            Assert.Equal("FV-EMAIL", subscription.ProductId);

            var comment = new CommentXml(body);
            Assert.True(comment.IsValid);
            Assert.Equal("Please call", comment.InputComment);
            Assert.True(comment.IsSuccessResultCode);

            // Only IsSubscriptionProduct is reported missing, which shows it is the sole required
            // element absent from the shortened body.
            Assert.Equal("Element Alrovan/Result/IsSubscriptionProduct not found",
                new SubscriptionXml(body.Replace("<IsSubscriptionProduct>True</IsSubscriptionProduct>", "")).GetErrorsString());
        }
    }
}
