/*
 * Reads a subscription check response. Once the base class has parsed the text, the constructor
 * reads site, platform and product values, the IsSubscriptionProduct flag and the result fields
 * from the <Alrovan> document. It then sorts the result code into HTTP-style ranges. All values
 * are read as required, so each missing element adds a "not found" error and leaves its property
 * null.
 */
namespace FenlaVio.Registration
{
    using System;
    using Utility;

    public class SubscriptionXml : XmlBase
    {
        public SubscriptionXml(string subscriptionXml) : base(subscriptionXml)
        {
            // Skipped when the input was blank or failed to parse, since ParsedXml is then null
            // and the getters would throw.
            if (!this.IsEmpty && this.IsValid)
            {
                try
                {
                    // A root other than Alrovan is thrown into the catch and recorded under
                    // XmlParseException. This is safe because the base constructor adds that key
                    // only when it fails to parse.
                    if (this.RootElementName != "Alrovan") throw new Exception($"Invalid XML Root Element: <{this.RootElementName}>, expected <Alrovan>");

                    this.CustomerSiteName = this.GetStringValue("Alrovan/RegistrationKey/Customer/SiteName", false);

                    // Read from the Result section, not RegistrationKey. bool.TryParse accepts
                    // "true" or "false" in any case; anything else, such as "1" or "yes", yields
                    // null plus a parse error.
                    this.IsSubscriptionProduct = this.GetBoolValue("Alrovan/Result/IsSubscriptionProduct", false);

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

                // A code such as "503" sets IsServerErrorResultCode, and a null or non-numeric
                // code sets no flag.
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

        public bool IsClientErrorResultCode { get; }

        public bool IsRedirectResultCode { get; }

        public bool IsServerErrorResultCode { get; }

        public bool? IsSubscriptionProduct { get; }

        public bool IsSuccessResultCode { get; }

        public string PlatformType { get; }

        public string PlatformVersion { get; }

        public string ProductId { get; }

        public string ResultCode { get; }

        public string ResultHtmlMessage { get; }

        public string ResultMessage { get; }
    }
}
