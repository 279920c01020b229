/*
 * Wraps the XML returned when a comment is saved. The base class parses the text; then the
 * constructor checks that the root is <Alrovan>, copies eight text values out by fixed XPath
 * paths, and sorts the numeric result code into HTTP-style ranges. Every path is read as required,
 * so a missing element leaves its property null and adds a "not found" message to Errors, which
 * makes IsValid false.
 */
namespace FenlaVio.Registration
{
    using System;
    using Utility;

    public class CommentXml : XmlBase
    {
        public CommentXml(string commentXml) : base(commentXml)
        {
            // Skipped when the input was blank or failed to parse, because ParsedXml is then null
            // and GetStringValue would throw; every property keeps its default.
            if (!this.IsEmpty && this.IsValid)
            {
                try
                {
                    // A wrong root is thrown into the catch below and recorded as the parse error,
                    // so none of the later properties are set.
                    if (this.RootElementName != "Alrovan") throw new Exception($"Invalid XML Root Element: <{this.RootElementName}>, expected <Alrovan>");

                    this.CustomerSiteName = this.GetStringValue("Alrovan/RegistrationKey/Customer/SiteName", false);

                    this.InputComment = this.GetStringValue("Alrovan/InputComment", false);

                    this.PlatformType = this.GetStringValue("Alrovan/RegistrationKey/Platform/Type", false);

                    this.PlatformVersion = this.GetStringValue("Alrovan/RegistrationKey/Platform/Version", false);

                    this.ProductId = this.GetStringValue("Alrovan/RegistrationKey/Product/ID", false);

                    this.ResultCode = this.GetStringValue("Alrovan/Result/Code", false);

                    this.ResultHtmlMessage = this.GetStringValue("Alrovan/Result/HtmlMessage", false);

                    this.ResultMessage = this.GetStringValue("Alrovan/Result/Message", false);
                }
                catch (Exception e)
                {
                    this.AddXmlParseError(e);
                }

                // Runs even after a caught error. A null, blank or non-numeric code leaves all
                // four flags false. Example: "404" sets only IsClientErrorResultCode, while "600"
                // or "99" sets none.
                if (int.TryParse(this.ResultCode, out int result))
                {
                    if (result >= 200 && result <= 299) this.IsSuccessResultCode = true;
                    if (result >= 300 && result <= 399) this.IsRedirectResultCode = true;
                    if (result >= 400 && result <= 499) this.IsClientErrorResultCode = true;
                    if (result >= 500 && result <= 599) this.IsServerErrorResultCode = true;
                }
            }
        }

        public string CustomerSiteName { get; }

        public string InputComment { get; }

        public bool IsClientErrorResultCode { get; }

        public bool IsRedirectResultCode { get; }

        public bool IsServerErrorResultCode { get; }

        public bool IsSuccessResultCode { get; }

        public string PlatformType { get; }

        public string PlatformVersion { get; }

        public string ProductId { get; }

        public string ResultCode { get; }

        public string ResultHtmlMessage { get; }

        public string ResultMessage { get; }
    }
}
