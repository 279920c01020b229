/*
 * Converts between a line-oriented text payload and JSON. BuildJsonFromPayloadFile reads records
 * split by a three-character separator: H records become document properties, L records become
 * lines keyed by LineNumber, and A records become attribute lists joined to those lines. It then
 * serializes the result as {"Document": {..., "Lines": [...]}} with JavaScriptSerializer.
 * WriteSidecarTxtFromJsonResponse goes the other way, reading a JSON result with the same
 * Document/Lines shape and writing V, H, L, C and M records. Values are escaped on write and
 * unescaped on read, so line breaks, backslashes and the separator survive inside a single record
 * line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;


namespace FenlaVio.RPMConnectorForGP
{
    public static class PayloadSerializer
    {
        /// <summary>
        /// Separates the record type, keys and values; "L|~|LineNumber|~|1|~|Quantity|~|2" splits
        /// into five tokens. Values containing it are escaped by EscapePayloadValue.
        /// </summary>
        private const string Sep = "|~|";

        /// <summary>
        /// Holds one L record's converted properties plus the attribute dictionaries later joined
        /// from A records with the same LineNumber.
        /// </summary>
        private sealed class LineNode
        {
            public Dictionary<string, object> Properties { get; }
            public List<Dictionary<string, object>> Attributes { get; } = new List<Dictionary<string, object>>();

            public LineNode(Dictionary<string, object> props)
            {
                Properties = props;
            }
        }

        /// <summary>
        /// Every non-blank line must be a record type followed by an even number of tokens, or
        /// ParseKeyValuePairs throws FormatException. Records whose type is not H, L or A (matched
        /// case-insensitively) are parsed and then ignored. Attributes are buffered per LineNumber
        /// and joined only after the whole file is read, so an A record may come before its L
        /// record.
        /// </summary>
        public static string BuildJsonFromPayloadFile(string payloadTxtFilePath, bool indented = false)
        {
            if (string.IsNullOrWhiteSpace(payloadTxtFilePath))
                throw new ArgumentException("payloadTxtFilePath is required.", nameof(payloadTxtFilePath));
            if (!File.Exists(payloadTxtFilePath))
                throw new FileNotFoundException("Payload file not found.", payloadTxtFilePath);

            // Document properties (H records).
            var document = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

            // Lines keyed by LineNumber (a later L record replaces an earlier one)
            var linesByLineNumber = new Dictionary<string, LineNode>(StringComparer.OrdinalIgnoreCase);

            // Temporarily store attributes by LineNumber (A, repeatable)
            var attributesByLineNumber = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);

            // Each line is one complete record, because EscapePayloadValue turns line breaks
            // inside values into a backslash sequence.
            foreach (var rawLine in File.ReadLines(payloadTxtFilePath))
            {
                // Trimming means lines holding only whitespace are skipped, and the record type
                // has no leading padding.
                var trimmed = rawLine?.Trim();
                if (string.IsNullOrEmpty(trimmed))
                    continue;

                // Format: RecType|~|Key|~|Value|~|Key|~|Value...
                var parts = trimmed.Split(new[] { Sep }, StringSplitOptions.None);
                if (parts.Length < 1)
                    continue;

                var recType = parts[0].Trim();
                var pairStart = 1;
                // For A records this dictionary is used only to find LineNumber. The full token
                // sequence is reread by ParseAttributesFromATokens, because repeated Name keys
                // would collapse into one entry here.
                var pairs = ParseKeyValuePairs(parts, pairStart);

                if (recType.Equals("H", StringComparison.OrdinalIgnoreCase))
                {
                    // A key repeated across H records keeps its last value, with keys compared
                    // case-insensitively.
                    foreach (var kvp in pairs)
                        document[kvp.Key] = ConvertBestType(kvp.Key, kvp.Value);
                    continue;
                }

                if (recType.Equals("L", StringComparison.OrdinalIgnoreCase))
                {
                    // The raw string, not a converted value, is the key, so "1" and "01" are
                    // different lines while "a" and "A" are the same line.
                    if (!pairs.TryGetValue("LineNumber", out var ln) || string.IsNullOrWhiteSpace(ln))
                        throw new FormatException("L record missing LineNumber.");

                    // Build the line dictionary
                    var lineNode = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (var kvp in pairs)
                        lineNode[kvp.Key] = ConvertBestType(kvp.Key, kvp.Value);

                    // A later L record with the same LineNumber replaces all properties of the
                    // earlier one; A records are unaffected because they are stored separately.
                    linesByLineNumber[ln] = new LineNode(lineNode); // overwrites previous L with same LineNumber
                    }
                    else if (recType.Equals("A", StringComparison.OrdinalIgnoreCase))
                    {
                        // Expect LineNumber=... to identify which line this attribute belongs to.
                        if (!pairs.TryGetValue("LineNumber", out var ln) || string.IsNullOrWhiteSpace(ln))
                            throw new FormatException("A record missing LineNumber.");

                        // Parse attributes from remaining tokens (may include multiple attributes)
                        var attrNodes = ParseAttributesFromATokens(parts, pairStart);

                        // Attributes from several A records for the same line accumulate in file
                        // order.
                        if (!attributesByLineNumber.TryGetValue(ln, out var list))
                            attributesByLineNumber[ln] = list = new List<Dictionary<string, object>>();

                        list.AddRange(attrNodes);
                    }
                }

                // Attach accumulated attributes to their L nodes
                foreach (var kvp in attributesByLineNumber)
                {
                    var ln = kvp.Key;
                    // Lines with no A record keep an empty attribute list, which serializes as
                    // "Attributes": [].
                    if (linesByLineNumber.TryGetValue(ln, out var node))
                    {
                        node.Attributes.AddRange(kvp.Value);
                    }
                }

                // Hard fail if attributes have no matching line
                var orphanLineNumbers = attributesByLineNumber.Keys.Where(ln => !linesByLineNumber.ContainsKey(ln)).ToList();
                // An A LineNumber with no L record fails the whole conversion rather than being
                // dropped, and every such number is listed in the message.
                if (orphanLineNumbers.Count > 0)
                    throw new FormatException("Attributes found for LineNumber(s) with no matching L record: " + string.Join(", ", orphanLineNumbers));


            // Build Document output in the required order:
            // 1) all H properties first
            // 2) then Lines at the end
            var docOut = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in document)
            {
                docOut[kvp.Key] = kvp.Value;
            }

            var linesOut = new List<object>();
            // Added after the H properties, so an H key named "Lines" (in any casing) is replaced
            // by this list.
            docOut["Lines"] = linesOut;

            foreach (var node in linesByLineNumber.Values)
            {
                var lineOut = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var kvp in node.Properties)
                    lineOut[kvp.Key] = kvp.Value;

                // Assigned after the L properties are copied, so it replaces any L property that
                // is also named Attributes.
                lineOut["Attributes"] = node.Attributes.Cast<object>().ToList();
                linesOut.Add(lineOut);
            }

            var root = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
            {
                ["Document"] = docOut
            };

            // Serialize
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // MaxJsonLength is raised to int.MaxValue so large documents do not exceed the
            // serializer's default limit and throw.
            return ser.Serialize(root);
        }

        /// <summary>
        /// Returns the pairs from startIndex as a case-insensitive dictionary. An odd number of
        /// remaining tokens throws; "L|~|LineNumber|~|1|~|Qty" leaves three. Empty keys are
        /// skipped, a repeated key keeps its last value, and keys and values are trimmed before
        /// values are unescaped. Unescaping happens after the split, so an escaped separator comes
        /// back as "|~|" inside a value without creating a new token.
        /// </summary>
        private static Dictionary<string, string> ParseKeyValuePairs(string[] parts, int startIndex)
        {
            // parts[0] is rec type; pairs begin at startIndex
            // startIndex points to the first key (i.e., parts[1] in typical case)
            var tokenCount = parts.Length - startIndex;
            if (tokenCount < 0 || tokenCount % 2 != 0)
                throw new FormatException($"Expected key/value pairs after record type. Token count was {tokenCount}.");

            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = startIndex; i < parts.Length; i += 2)
            {
                var k = (parts[i] ?? "").Trim();
                var v = UnescapePayloadValue((parts[i + 1] ?? "").Trim());
                if (k.Length > 0)
                    dict[k] = v;
            }
            return dict;
        }
        /// <summary>
        /// Splits one A record into attributes, each starting at a Name key.
        /// "A|~|LineNumber|~|7|~|Name|~|Color|~|Value|~|Red|~|Name|~|Size|~|Value|~|L" gives {Name:
        /// Color, Value: Red} and {Name: Size, Value: L}. Keys seen before the first Name form an
        /// attribute without a Name. LineNumber is never stored on an attribute, and an A record
        /// with only a LineNumber returns an empty list.
        /// </summary>
        private static List<Dictionary<string, object>> ParseAttributesFromATokens(string[] parts, int startIndex)
        {
            // Remaining tokens are key/value pairs that may include multiple attributes.
            // Rule: start a new attribute whenever we see "Name" key.
            // LineNumber key is required but is not stored on the attribute.
            var attrs = new List<Dictionary<string, object>>();

            string currentLineNumber = "";
            Dictionary<string, object> current = null;

            for (int i = startIndex; i + 1 < parts.Length; i += 2)
            {
                var k = (parts[i] ?? "").Trim();
                var v = UnescapePayloadValue((parts[i + 1] ?? "").Trim());
                if (k.Length == 0)
                    continue;

                if (k.Equals("LineNumber", StringComparison.OrdinalIgnoreCase))
                {
                    currentLineNumber = v;
                    continue;
                }

                // Any Name closes the current attribute, even one holding only a Name, so two
                // consecutive Name pairs give two attributes.
                if (k.Equals("Name", StringComparison.OrdinalIgnoreCase))
                {
                    // Start new attribute node
                    if (current != null)
                        attrs.Add(current);

                    current = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    current["Name"] = ConvertBestType("Name", v);
                    continue;
                }

                if (current == null)
                {
                    // Support A records that put other values first (or partial)
                    current = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                }

                // A key repeated within one attribute keeps its last value.
                current[k] = ConvertBestType(k, v);
            }

            // The last attribute is added only here, since no later Name closes it.
            if (current != null)
                attrs.Add(current);

            if (string.IsNullOrWhiteSpace(currentLineNumber))
                throw new FormatException("A record missing LineNumber.");

            return attrs;
        }

        /// <summary>
        /// Only LineCount (int) and Quantity (decimal) become numbers, both parsed with invariant
        /// culture, and a failed parse gives 0 rather than an error. Quantity "1,250.5" gives
        /// 1250.5 and "abc" gives 0. LineCount "1,000" gives 0 because integer style allows no
        /// thousands separator. Every other key, matched case-insensitively, stays a string.
        /// </summary>
        private static object ConvertBestType(string key, string value)
        {
            value = value ?? "";

            // Numeric rules
            if (key.Equals("LineCount", StringComparison.OrdinalIgnoreCase))
            {
                return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : 0;
            }

            if (key.Equals("Quantity", StringComparison.OrdinalIgnoreCase))
            {
                return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : 0m;
            }

            // Default: string
            return value;
        }

        /// <summary>
        /// Writes a V record with ContractVersion 1, then one H record of the Document's scalar
        /// properties (omitted if there are none), then for each line an L record followed by its C
        /// records and then its M records. Only scalar values are written; nested objects and
        /// arrays other than Computations and Messages are dropped. The file is overwritten as
        /// UTF-8, and its directory is created if missing.
        /// </summary>
        public static void WriteSidecarTxtFromJsonResponse(string jsonResultsFilePath, string sidecarTxtFilePath)
        {
            if (string.IsNullOrWhiteSpace(jsonResultsFilePath))
                throw new ArgumentException("jsonResultsFilePath is required.", nameof(jsonResultsFilePath));
            if (!File.Exists(jsonResultsFilePath))
                throw new FileNotFoundException("JSON results file not found.", jsonResultsFilePath);

            if (string.IsNullOrWhiteSpace(sidecarTxtFilePath))
                throw new ArgumentException("sidecarTxtFilePath is required.", nameof(sidecarTxtFilePath));

            var dir = Path.GetDirectoryName(sidecarTxtFilePath);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            var json = File.ReadAllText(jsonResultsFilePath);

            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // DeserializeObject returns Dictionary<string, object> for JSON objects and object[]
            // for arrays, and the type tests below rely on those shapes.
            var root = ser.DeserializeObject(json) as Dictionary<string, object>;
            if (root == null)
                throw new FormatException("Results JSON root was not an object.");

            if (!root.TryGetValue("Document", out var docObj) || !(docObj is Dictionary<string, object> doc))
                throw new FormatException("Results JSON missing 'Document' object.");

            using (var w = new StreamWriter(sidecarTxtFilePath, false, Encoding.UTF8))
            {
                // Contract marker
                WriteRecord(w, "V", "ContractVersion", "1");

                // Document-level scalars (excluding Lines)
                var hPairs = new List<KeyValuePair<string, string>>();
                foreach (var kv in doc)
                {
                    if (kv.Key.Equals("Lines", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (!IsScalar(kv.Value))
                        continue;

                    hPairs.Add(new KeyValuePair<string, string>(kv.Key, ToScalarString(kv.Value)));
                }

                if (hPairs.Count > 0)
                    WriteRecord(w, "H", hPairs);

                // Lines
                if (!doc.TryGetValue("Lines", out var linesObj) || !(linesObj is object[] linesArr))
                    return;

                foreach (var lineObj in linesArr)
                {
                    // Non-object entries in Lines produce no output.
                    if (!(lineObj is Dictionary<string, object> line))
                        continue;

                    // LineNumber for linking child records
                    var lineNumber = "";
                    // A null LineNumber converts to "", so that line gets no LineNumber key and
                    // its C and M records carry an empty one.
                    if (line.TryGetValue("LineNumber", out var lnObj) && IsScalar(lnObj))
                        lineNumber = ToScalarString(lnObj);

                    // L record (scalar properties only)
                    var lPairs = new List<KeyValuePair<string, string>>();
                    if (!string.IsNullOrEmpty(lineNumber))
                        lPairs.Add(new KeyValuePair<string, string>("LineNumber", lineNumber));

                    foreach (var kv in line)
                    {
                        if (kv.Key.Equals("LineNumber", StringComparison.OrdinalIgnoreCase))
                            continue; // already added
                        if (kv.Key.Equals("Computations", StringComparison.OrdinalIgnoreCase))
                            continue;
                        if (kv.Key.Equals("Messages", StringComparison.OrdinalIgnoreCase))
                            continue;

                        // A JSON null passes IsScalar and is written as an empty value.
                        if (!IsScalar(kv.Value))
                            continue; // skip arrays/objects generically

                        lPairs.Add(new KeyValuePair<string, string>(kv.Key, ToScalarString(kv.Value)));
                    }

                    WriteRecord(w, "L", lPairs);

                    // C records from line["Computations"] (if present)
                    if (line.TryGetValue("Computations", out var compObj) && compObj is object[] computations)
                    {
                        // Sequence numbers the computation objects from 1 in array order.
                        // Non-object entries do not consume a number, so [object, 5, object] gives
                        // 1 and 2.
                        int seq = 0;
                        foreach (var cObj in computations)
                        {
                            if (!(cObj is Dictionary<string, object> c))
                                continue;

                            seq++;

                            var cPairs = new List<KeyValuePair<string, string>>();
                            // LineNumber and Sequence come first so the record can be linked back
                            // to its line; the computation's own scalar properties follow.
                            cPairs.Add(new KeyValuePair<string, string>("LineNumber", lineNumber));
                            cPairs.Add(new KeyValuePair<string, string>("Sequence", seq.ToString(CultureInfo.InvariantCulture)));

                            foreach (var kv in c)
                            {
                                // Map C object scalar properties into C record keys.
                                if (!IsScalar(kv.Value))
                                    continue;

                                cPairs.Add(new KeyValuePair<string, string>(kv.Key, ToScalarString(kv.Value)));
                            }

                            WriteRecord(w, "C", cPairs);
                        }
                    }

                    // M records from line["Messages"] (if present)
                    if (line.TryGetValue("Messages", out var msgObj) && msgObj is object[] messages)
                    {
                        // M records carry the line's LineNumber but, unlike C records, no sequence
                        // number.
                        foreach (var mObj in messages)
                        {
                            if (!(mObj is Dictionary<string, object> m))
                                continue;

                            var mPairs = new List<KeyValuePair<string, string>>();
                            mPairs.Add(new KeyValuePair<string, string>("LineNumber", lineNumber));

                            foreach (var kv in m)
                            {
                                if (!IsScalar(kv.Value))
                                    continue;

                                mPairs.Add(new KeyValuePair<string, string>(kv.Key, ToScalarString(kv.Value)));
                            }

                            WriteRecord(w, "M", mPairs);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes recType, then Sep before each key and before each escaped value, then a line
        /// break; ("V", "ContractVersion", "1") gives "V|~|ContractVersion|~|1". Keys are written
        /// unescaped. A null array or an odd count throws before anything is written.
        /// </summary>
        private static void WriteRecord(StreamWriter writer, string recType, params string[] keyValues)
        {
            // keyValues must be key/value pairs
            if (keyValues == null || (keyValues.Length % 2) != 0)
                throw new ArgumentException("keyValues must be key/value pairs.");

            writer.Write(recType);
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                var k = keyValues[i] ?? "";
                var v = keyValues[i + 1] ?? "";
                writer.Write(Sep);
                writer.Write(k);
                writer.Write(Sep);
                writer.Write(EscapePayloadValue(v));
            }
            writer.WriteLine();
        }

        /// <summary>
        /// Produces the same layout as the params overload from a list of pairs; a null list writes
        /// only the record type and the line break.
        /// </summary>
        private static void WriteRecord(StreamWriter writer, string recType, List<KeyValuePair<string, string>> pairs)
        {
            writer.Write(recType);
            if (pairs != null)
            {
                foreach (var kv in pairs)
                {
                    var k = kv.Key ?? "";
                    var v = kv.Value ?? "";
                    writer.Write(Sep);
                    writer.Write(k);
                    writer.Write(Sep);
                    writer.Write(EscapePayloadValue(v));
                }
            }
            writer.WriteLine();
        }

        /// <summary>
        /// Null counts as scalar, so it is kept as an empty value. Arrays, dictionaries and any
        /// type not listed return false and are skipped by the writer.
        /// </summary>
        private static bool IsScalar(object value)
        {
            if (value == null) return true;
            return value is string
                || value is bool
                || value is int || value is long
                || value is double || value is decimal || value is float
                || value is short || value is byte;
        }

        /// <summary>
        /// Bool becomes lower-case "true" or "false" instead of .NET's "True" or "False". Numbers
        /// use invariant culture, so decimal 1.5 gives "1.5" in any locale; strings are returned as
        /// they are.
        /// </summary>
        private static string ToScalarString(object value)
        {
            if (value == null) return "";

            // Normalize bool to JSON-style lower case
            if (value is bool b) return b ? "true" : "false";

            // Numbers: keep invariant formatting
            if (value is IFormattable f) return f.ToString(null, CultureInfo.InvariantCulture);

            // Strings and everything else
            return value.ToString();
        }

        private static string EscapePayloadValue(string value)
        {
            if (value == null) return "";
            return value
                .Replace("\\", "\\\\")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace(Sep, "\\u001F"); // prevent token splits if a value includes the separator
        }

        /// <summary>
        /// Reverses EscapePayloadValue in one left-to-right pass, so the backslash of an escaped
        /// backslash never starts another escape.
        /// </summary>
        private static string UnescapePayloadValue(string value)
        {
            if (value == null) return "";
            // A backslash followed by anything else, such as "\t", is left unchanged.
            return Regex.Replace(value, @"\\(\\|r|n|u001F)", m =>
                m.Groups[1].Value == "r" ? "\r" : m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "u001F" ? Sep : "\\");
        }
    }
}
