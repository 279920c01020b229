/*
 * Shared base for the XML response wrappers. The constructor parses the text into an XDocument and
 * records the root's local name; derived constructors then read values by XPath through the
 * protected getters. The getters never throw for missing or badly typed values; they append a
 * message to Errors, and a parse exception is also stored in Exceptions. IsValid simply means
 * Errors is empty. Derived classes must check IsEmpty and IsValid before reading, because
 * ParsedXml is null for blank or unparseable input and the getters dereference it.
 */
namespace FenlaVio.Registration
{
    using Extensions;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Xml.Linq;
    using System.Xml.XPath;
    using Utility;

    public abstract class XmlBase
    {
        public const string XmlParseExceptionName = "XmlParseException";

        public XmlBase(string xml)
        {
            this.Errors = new List<string>();
            this.Exceptions = new Dictionary<string, Exception>();

            // Null, empty and whitespace-only input set only IsEmpty. With no errors recorded,
            // such an object still reports IsValid as true.
            if (!string.IsNullOrWhiteSpace(xml))
            {
                this.OriginalXml = xml.TrimNullTerminatedString();

                try
                {
                    this.ParsedXml = XDocument.Parse(this.OriginalXml);

                    // LocalName drops any namespace, so a namespaced root named Alrovan still
                    // compares equal to "Alrovan".
                    this.RootElementName = this.ParsedXml.Root.Name.LocalName;
                }
                catch (Exception e)
                {
                    this.AddXmlParseError(e);
                }
            }
            else
            {
                this.IsEmpty = true;
            }
        }

        public bool IsEmpty { get; }

        /// <summary>
        /// Virtual, so a derived class can add conditions. Here it is true exactly when no error
        /// message has been recorded.
        /// </summary>
        public virtual bool IsValid => !this.HasErrors();

        public string RootElementName { get; }

        public List<string> Errors { get; }

        public Dictionary<string, Exception> Exceptions { get; }

        protected string OriginalXml { get; }

        protected XDocument ParsedXml { get; }

        public IEnumerable<string> GetErrors()
        {
            foreach (string error in this.Errors)
            {
                yield return error;
            }
        }

        public string GetErrorsString()
        {
            return string.Join("\r\n", this.GetErrors());
        }

        /// <summary>
        /// A read-only view over the live dictionary, so entries added later show through it.
        /// </summary>
        public ReadOnlyDictionary<string, Exception> GetExceptions()
        {
            return new ReadOnlyDictionary<string, Exception>(this.Exceptions);
        }

        public string GetXml(bool formatted)
        {
            // Null when nothing was parsed. Formatted output is indented; unformatted output keeps
            // the document on one line.
            return this.ParsedXml?.ToString(formatted ? SaveOptions.None : SaveOptions.DisableFormatting);
        }

        public bool HasErrors()
        {
            if (this.Errors.Count > 0) return true;

            return false;
        }

        public override string ToString()
        {
            // Falls back to the raw text when parsing failed, and to an empty string for blank
            // input.
            return this.ParsedXml?.ToString() ?? this.OriginalXml ?? string.Empty;
        }

        protected void AddParseDataError(string elementName, string actualValue, string expectedDatatype)
        {
            this.Errors.Add($"Element {elementName} value \"{actualValue}\" is not {expectedDatatype}");
        }

        protected void AddXmlElementMissingError(string elementName)
        {
            this.Errors.Add($"Element {elementName} not found");
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate key, so this can succeed at most once per object.
        /// </summary>
        protected void AddXmlParseError(Exception e)
        {
            this.Errors.Add($"XDocument.Parse() exception: {e.Message}");

            this.Exceptions.Add(XmlParseExceptionName, e);
        }

        /// <summary>
        /// A missing element is already reported by GetStringValue and returns null without a
        /// second error. An empty element also returns null without error. Example: "True" gives
        /// true, while "yes" gives null and the message that its value "is not a boolean".
        /// </summary>
        protected bool? GetBoolValue(string elementName, bool elementIsOptional)
        {
            string value = this.GetStringValue(elementName, elementIsOptional);

            if (value != null && !string.IsNullOrWhiteSpace(value))
            {
                if (bool.TryParse(value, out bool result))
                {
                    return result;
                }
                else
                {
                    this.AddParseDataError(elementName, value, DatatypeStrings.Boolean);
                }
            }

            return null;
        }

        protected DateTime? GetDateValue(string elementName, bool elementIsOptional)
        {
            string value = this.GetStringValue(elementName, elementIsOptional);

            if (value != null && !string.IsNullOrWhiteSpace(value))
            {
                // Only the exact yyyy-MM-dd pattern is accepted, so a value with a time part or
                // slashes is reported as not a date. The parsed result has DateTimeKind
                // Unspecified.
                if (DateTime.TryParseExact(value, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out DateTime result))
                {
                    return result;
                }
                else
                {
                    this.AddParseDataError(elementName, value, DatatypeStrings.Date);
                }
            }

            return null;
        }

        protected int? GetIntValue(string elementName, bool elementIsOptional)
        {
            string value = this.GetStringValue(elementName, elementIsOptional);

            if (value != null && !string.IsNullOrWhiteSpace(value))
            {
                // Example: "12" gives 12, while "12.5" or a value outside the int range is
                // reported as not an integer.
                if (int.TryParse(value, out int result))
                {
                    return result;
                }
                else
                {
                    this.AddParseDataError(elementName, value, DatatypeStrings.Integer);
                }
            }

            return null;
        }

        protected string[] GetStringArrayValue(string elementName, string arrayElementName, bool elementIsOptional)
        {
            XElement element = this.ParsedXml.XPathSelectElement(elementName);

            if (element != null)
            {
                // Collects only direct children with the given name, in document order. An element
                // with none gives an empty array rather than null.
                return element.Elements(arrayElementName).Select(ae => ae.Value).ToArray();
            }
            else
            {
                if (!elementIsOptional)
                {
                    this.AddXmlElementMissingError(elementName);
                }
            }

            return null;
        }

        protected string GetStringValue(string elementName, bool elementIsOptional)
        {
            XElement element = this.ParsedXml.XPathSelectElement(elementName);

            if (element != null)
            {
                // The path is relative to the document node, so "Alrovan/..." starts at the root
                // element, and only the first match is used. Value joins all descendant text, so
                // nested elements come back run together.
                return element.Value;
            }
            else
            {
                if (!elementIsOptional)
                {
                    this.AddXmlElementMissingError(elementName);
                }
            }

            return null;
        }

        /// <summary>
        /// Phrases that AddParseDataError places after "is not".
        /// </summary>
        private static class DatatypeStrings
        {
            public const string Boolean = "a boolean";
            public const string Date = "a date";
            public const string Integer = "an integer";
        }
    }
}
