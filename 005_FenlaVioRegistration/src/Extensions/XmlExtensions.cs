/*
 * Converts XElement text into nullable bool, date, date-time and int values, and renders an
 * XmlDocument as a string. Each converter follows the same steps: a null element throws
 * ArgumentNullException, empty or whitespace text gives null, text the type's TryParse accepts
 * gives the value, and any other text throws ArgumentException with that text in the message.
 */
using System;
using System.Xml;
using System.Xml.Linq;

namespace FenlaVio.Registration.Extensions
{
    internal static class XmlExtensions
    {
        internal static bool? ToBooleanOrDefault(this XElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            var text = element.Value;
            if (string.IsNullOrWhiteSpace(text))
                return null;    //  Default value

            // bool.TryParse accepts "true" or "false" in any letter case, with surrounding
            // whitespace, but rejects "1" and "0".
            if (bool.TryParse(text, out var result))
                return result;  //  Converted value
            throw new ArgumentException("Input string was not in a correct format: " + element?.Value);   //  Match FormatException thrown by int.Parse.
        }

        /// <summary>
        /// Unlike ToDateTimeOrDefault, this drops the time of day; both parse with the current
        /// culture because no format provider is passed.
        /// </summary>
        internal static DateTime? ToDateOrDefault(this XElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            var text = element.Value;
            if (string.IsNullOrWhiteSpace(text))
                return null;    //  Default value

            if (DateTime.TryParse(text, out var result))
                return result.Date; //  Converted value, with time set to zero
            throw new ArgumentException("Input string was not in a correct format: " + element?.Value); //  Match FormatException thrown by int.Parse.
        }

        internal static DateTime? ToDateTimeOrDefault(this XElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            var text = element.Value;
            if (string.IsNullOrWhiteSpace(text))
                return null;    //  Default value

            if (DateTime.TryParse(text, out var result))
                return result;  //  Converted value
            throw new ArgumentException("Input string was not in a correct format: " + element?.Value);   //  Match FormatException thrown by int.Parse.
        }

        internal static int? ToIntOrDefault(this XElement element)
        {
            if (element == null)
                throw new ArgumentNullException(nameof(element));

            var text = element.Value;
            if (string.IsNullOrWhiteSpace(text))
                return null;    //  Default value

            // With default styles "1.5" and anything beyond Int32 range fail here and reach the
            // ArgumentException.
            if (int.TryParse(text, out var result))
                return result;  //  Converted value
            throw new ArgumentException("Input string was not in a correct format: " + element?.Value);   //  Match FormatException thrown by int.Parse.
        }

        /// <summary>
        /// Streams the document through an XmlNodeReader into an XDocument; true keeps indented
        /// output, false writes it unindented via DisableFormatting.
        /// </summary>
        internal static string ToString(this XmlDocument xmlDocument, bool formatted)
        {
            using (var xmlNodeReader = new XmlNodeReader(xmlDocument))
                return XDocument.Load(xmlNodeReader).ToString(formatted ? SaveOptions.None : SaveOptions.DisableFormatting);
        }
    }
}
