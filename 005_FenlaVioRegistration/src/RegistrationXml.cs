/*
 * Reads a registration response. After the base class parses the text, the constructor checks the
 * <Alrovan> root, reads customer, license, platform, product and result values through typed
 * getters, classifies the result code, and then verifies the signature over the RegistrationKey
 * element. Every value is read as required, so a missing element or a badly typed value adds to
 * Errors and makes IsValid false. A verified signature sets SignatureIsValid and keeps the Base64
 * SHA-256 digest as RegistrationKeyHash; otherwise both keep their defaults.
 */
namespace FenlaVio.Registration
{
    using System;
    using System.IO;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Xml;
    using System.Xml;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using Utility;

    public class RegistrationXml : XmlBase
    {
        /// <summary>
        /// Key under which a signature-check exception is stored in Exceptions, next to XmlBase's
        /// parse key.
        /// </summary>
        public const string ValidateSignatureExceptionName = "ValidateSignatureException";

        /// <summary>
        /// With the default null argument the object is empty: IsEmpty is true, every property is
        /// null or false, and no errors are recorded.
        /// </summary>
        public RegistrationXml(string registrationXml = null) : base(registrationXml)
        {
            if (!this.IsEmpty && this.IsValid)
            {
                try
                {
                    if (this.RootElementName != "Alrovan") throw new Exception($"Invalid XML Root Element: <{this.RootElementName}>, expected <Alrovan>");

                    this.CustomerId = this.GetStringValue("Alrovan/RegistrationKey/Customer/ID", false);

                    this.CustomerName = this.GetStringValue("Alrovan/RegistrationKey/Customer/Name", false);

                    this.CustomerSiteName = this.GetStringValue("Alrovan/RegistrationKey/Customer/SiteName", false);

                    // Dates must be exactly yyyy-MM-dd; any other form yields null plus a parse
                    // error.
                    this.LicenseExpirationDate = this.GetDateValue("Alrovan/RegistrationKey/License/ExpirationDate", false);

                    this.LicenseIsTemporary = this.GetBoolValue("Alrovan/RegistrationKey/License/IsTemporary", false);

                    this.LicenseRenewalDate = this.GetDateValue("Alrovan/RegistrationKey/License/RenewalDate", false);

                    this.PlatformSize = this.GetStringValue("Alrovan/RegistrationKey/Platform/Size", false);

                    this.PlatformType = this.GetStringValue("Alrovan/RegistrationKey/Platform/Type", false);

                    this.PlatformUserCount = this.GetIntValue("Alrovan/RegistrationKey/Platform/UserCount", false);

                    this.PlatformVersion = this.GetStringValue("Alrovan/RegistrationKey/Platform/Version", false);

                    this.ProductId = this.GetStringValue("Alrovan/RegistrationKey/Product/ID", false);

                    // Collects the text of each direct <Module> child. An empty <Modules> gives an
                    // empty array, and a missing one gives null plus an error.
                    this.ProductModules = this.GetStringArrayValue("Alrovan/RegistrationKey/Product/AppSpecific/Modules", "Module", false);

                    this.ProductName = this.GetStringValue("Alrovan/RegistrationKey/Product/Name", false);

                    this.ResultCode = this.GetStringValue("Alrovan/Result/Code", false);

                    this.ResultHtmlMessage = this.GetStringValue("Alrovan/Result/HtmlMessage", false);

                    this.ResultMessage = this.GetStringValue("Alrovan/Result/Message", false);

                    this.Signature = this.GetStringValue("Alrovan/Signature", false);
                }
                catch (Exception e)
                {
                    this.AddXmlParseError(e);
                }

                // Example: "200" through "299" set IsSuccessResultCode, and a missing or
                // non-numeric code leaves all four flags false.
                if (int.TryParse(this.ResultCode, out int result))
                {
                    if (result >= 200 && result <= 299) this.IsSuccessResultCode = true;
                    if (result >= 300 && result <= 399) this.IsRedirectResultCode = true;
                    if (result >= 400 && result <= 499) this.IsClientErrorResultCode = true;
                    if (result >= 500 && result <= 599) this.IsServerErrorResultCode = true;
                }

                // IsValid is re-evaluated here, so a missing element or type error from the reads
                // above skips verification and SignatureIsValid stays false.
                if (this.IsValid && !string.IsNullOrWhiteSpace(this.Signature))
                {
                    string hash = this.ValidateSignature();

                    if (hash != null)
                    {
                        this.SignatureIsValid = true;

                        this.RegistrationKeyHash = hash;
                    }
                }
            }
        }

        public string CustomerId { get; }

        public string CustomerName { get; }

        public string CustomerSiteName { get; }

        public bool IsClientErrorResultCode { get; }

        public bool IsRedirectResultCode { get; }

        public bool IsServerErrorResultCode { get; }

        public bool IsSuccessResultCode { get; }

        public DateTime? LicenseExpirationDate { get; }

        public bool? LicenseIsTemporary { get; }

        public DateTime? LicenseRenewalDate { get; }

        public string PlatformSize { get; }

        public string PlatformType { get; }

        public int? PlatformUserCount { get; }

        public string PlatformVersion { get; }

        public string ProductId { get; }

        public string[] ProductModules { get; }

        public string ProductName { get; }

        public string RegistrationKeyHash { get; }

        public string ResultCode { get; }

        public string ResultHtmlMessage { get; }

        public string ResultMessage { get; }

        public string Signature { get; }

        public bool SignatureIsValid { get; }

        /// <summary>
        /// Dictionary.Add throws on a repeated key, so this supports one call per object. That
        /// holds because ValidateSignature runs once, from the constructor.
        /// </summary>
        private void AddValidateSignatureError(Exception e)
        {
            this.Errors.Add($"ValidateSignature exception: {e.Message}");

            this.Exceptions.Add(ValidateSignatureExceptionName, e);
        }

        /// <summary>
        /// Returns the Base64 digest of the canonicalized RegistrationKey element when the RSA
        /// signature matches, and null otherwise. A well-formed signature that does not match adds
        /// no error. An exception, such as invalid Base64 in Signature, is recorded and makes
        /// IsValid false.
        /// </summary>
        private string ValidateSignature()
        {
            if (!string.IsNullOrWhiteSpace(this.Signature))
            {
                XElement element = this.ParsedXml?.XPathSelectElement("Alrovan/RegistrationKey");

                if (element != null)
                {
                    try
                    {
                        // The element is serialized with indentation and read back with
                        // IgnoreWhitespace, so whitespace between elements is dropped and does not
                        // change the digest.
                        using (var strReader = new StringReader(element.ToString()))
                        {
                            var xrs = new XmlReaderSettings { IgnoreWhitespace = true };

                            using (var reader = XmlReader.Create(strReader, xrs))
                            {
                                using (HashAlgorithm hashAlgorithm = HashAlgorithm.Create(HashAlgorithmName.SHA256.Name))
                                {
                                    using (var rsa = new RSACng())
                                    {
                                        rsa.FromXmlString(Resources.PublicKey);

                                        var doc = new XmlDocument();

                                        doc.Load(reader);

                                        // Canonical XML without comments normalizes attribute
                                        // order, namespace declarations and empty-element form, so
                                        // equivalent markup hashes to the same digest.
                                        var transform = new XmlDsigC14NTransform();
                                        transform.LoadInput(doc);

                                        byte[] digest = transform.GetDigestedOutput(hashAlgorithm);

                                        byte[] signature = Convert.FromBase64String(this.Signature);

                                        // Checks the precomputed digest with SHA-256 and PSS
                                        // padding; both must match what the signer used.
                                        if (rsa.VerifyHash(digest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
                                        {
                                            return Convert.ToBase64String(digest);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        this.AddValidateSignatureError(e);
                    }
                }
            }

            return null;
        }
    }
}
