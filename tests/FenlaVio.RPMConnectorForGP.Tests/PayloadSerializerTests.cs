/*
 * Checks how payload files of |~|-separated fields become JSON, and how JSON results become
 * sidecar text. Each record is a type letter followed by alternating field names and values. H
 * fields land on Document, L records become Lines, and A records attach attributes to the line
 * with the same LineNumber. Every test works in its own temp directory, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using FenlaVio.RPMConnectorForGP;
using Xunit;

namespace FenlaVio.RPMConnectorForGP.Tests
{
    public class PayloadSerializerTests : IDisposable
    {
        /// <summary>
        /// A unique temp folder per test instance; xUnit creates a new instance for each test and
        /// disposes it afterward.
        /// </summary>
        private readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "payload-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(_dir, true);

        /// <summary>
        /// Writes the payload, converts it with BuildJsonFromPayloadFile and returns the
        /// deserialized Document object.
        /// </summary>
        private Dictionary<string, object> Build(string payload)
        {
            var path = Path.Combine(_dir, "payload.txt");
            File.WriteAllText(path, payload);
            var root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(PayloadSerializer.BuildJsonFromPayloadFile(path));
            return (Dictionary<string, object>)root["Document"];
        }

        /// <summary>
        /// Each case makes the whole file fail with a FormatException: a record with only one
        /// token, an L or A record without LineNumber, or A records whose LineNumbers match no L
        /// record, listed together.
        /// </summary>
        [Theory]
        [InlineData("Z|~|Odd\n", "Token count was 1")]
        [InlineData("L|~|ItemNumber|~|X\n", "L record missing LineNumber.")]
        [InlineData("L|~|LineNumber|~|1\nA|~|Name|~|Color|~|Value|~|Red\n", "A record missing LineNumber.")]
        [InlineData("L|~|LineNumber|~|1\nA|~|LineNumber|~|2|~|Name|~|Color\nA|~|LineNumber|~|3|~|Name|~|Size\n", "no matching L record: 2, 3")]
        public void Malformed_payloads_fail_the_whole_file(string payload, string message)
        {
            var ex = Assert.Throws<FormatException>(() => Build(payload));
            Assert.Contains(message, ex.Message);
        }

        [Fact]
        public void Attributes_start_at_each_Name_and_gather_across_records_in_line_order()
        {
            // The loose A record comes before any L record, and the second L record with
            // LineNumber 1 overrides the first one's ItemNumber; every Name starts a new
            // attribute, and a Value seen before any Name forms an attribute of its own.
            var doc = Build(
                "A|~|LineNumber|~|2|~|Value|~|Loose\n" +
                "L|~|LineNumber|~|1|~|ItemNumber|~|A\n" +
                "L|~|LineNumber|~|2|~|ItemNumber|~|B\n" +
                "A|~|LineNumber|~|2|~|Name|~|Color|~|Value|~|Red|~|Name|~|Size|~|Value|~|L\n" +
                "L|~|LineNumber|~|1|~|ItemNumber|~|A2\n");

            var lines = (object[])doc["Lines"];
            Assert.Equal(2, lines.Length);
            var first = (Dictionary<string, object>)lines[0];
            Assert.Equal("A2", first["ItemNumber"]);
            Assert.Empty((object[])first["Attributes"]);
            var attributes = (object[])((Dictionary<string, object>)lines[1])["Attributes"];
            Assert.Equal(3, attributes.Length);
            Assert.Equal("Loose", ((Dictionary<string, object>)attributes[0])["Value"]);
            Assert.False(((Dictionary<string, object>)attributes[0]).ContainsKey("Name"));
            Assert.Equal("Color", ((Dictionary<string, object>)attributes[1])["Name"]);
            Assert.Equal("L", ((Dictionary<string, object>)attributes[2])["Value"]);
        }

        [Fact]
        public void Only_Quantity_and_LineCount_are_typed_and_bad_numbers_become_zero()
        {
            var doc = Build(
                "H|~|LineCount|~|x|~|DocNumber|~|007\n" +
                "L|~|LineNumber|~|1|~|Quantity|~|1,234.5\n" +
                "L|~|LineNumber|~|2|~|Quantity|~|1,5|~|LineCount|~|3\n" +
                "L|~|LineNumber|~|3|~|Quantity|~|many\n");

            // The LineCount value x is no number and becomes 0, while DocNumber stays a string
            // that keeps its leading zeros.
            Assert.Equal(0, doc["LineCount"]);
            Assert.Equal("007", doc["DocNumber"]);
            var lines = (object[])doc["Lines"];
            // In 1,234.5 the comma is read as a thousands separator; the same rule turns 1,5 into
            // 15, and many becomes 0.
            Assert.Equal(1234.5m, ((Dictionary<string, object>)lines[0])["Quantity"]);
            Assert.Equal(15, ((Dictionary<string, object>)lines[1])["Quantity"]);
            Assert.Equal(3, ((Dictionary<string, object>)lines[1])["LineCount"]);
            Assert.Equal(0, ((Dictionary<string, object>)lines[2])["Quantity"]);
            // LineNumber stays a string even though it looks numeric.
            Assert.Equal("1", ((Dictionary<string, object>)lines[0])["LineNumber"]);
        }

        [Fact]
        public void Escaped_values_survive_payload_to_json_to_results()
        {
            var doc = Build(@"L|~|LineNumber|~|1|~|Note|~|a\nb\\nc\u001Fd" + "\n");
            var note = (string)((Dictionary<string, object>)((object[])doc["Lines"])[0])["Note"];
            Assert.Equal("a\nb\\nc|~|d", note);

            var json = Path.Combine(_dir, "results.json");
            var txt = Path.Combine(_dir, "results.txt");
            File.WriteAllText(json, new JavaScriptSerializer().Serialize(new { Document = new { Lines = new[] { new { LineNumber = "1", Note = note } } } }));
            PayloadSerializer.WriteSidecarTxtFromJsonResponse(json, txt);

            // Writing back re-escapes each of them, so the text equals the input; index 1 skips
            // the leading V line.
            Assert.Equal(@"L|~|LineNumber|~|1|~|Note|~|a\nb\\nc\u001Fd", File.ReadAllLines(txt)[1]);
        }

        [Fact]
        public void Results_put_LineNumber_first_and_children_after_their_line()
        {
            var json = Path.Combine(_dir, "results.json");
            var txt = Path.Combine(_dir, "results.txt");
            // The JSON mixes scalars, an object, nested arrays and a null, in an order different
            // from the expected output.
            File.WriteAllText(json,
                "{\"Document\":{\"Lines\":[" +
                "{\"Price\":1.5,\"Ok\":true,\"Extra\":{\"x\":1},\"LineNumber\":7,\"Messages\":[{\"Text\":\"m\"}],\"Computations\":[3,{\"A\":null},{\"B\":2}]}," +
                "{\"Price\":2}],\"Nested\":[1]}}");

            PayloadSerializer.WriteSidecarTxtFromJsonResponse(json, txt);

            // Output opens with the ContractVersion line, and LineNumber moves to the front while
            // other scalars keep their order. Extra and the Document-level Nested are dropped.
            // Computations keeps only its objects, numbered from 1, with null written as empty,
            // and Messages follow as M records. A line without LineNumber gets none.
            Assert.Equal(new[]
            {
                "V|~|ContractVersion|~|1",
                "L|~|LineNumber|~|7|~|Price|~|1.5|~|Ok|~|true",
                "C|~|LineNumber|~|7|~|Sequence|~|1|~|A|~|",
                "C|~|LineNumber|~|7|~|Sequence|~|2|~|B|~|2",
                "M|~|LineNumber|~|7|~|Text|~|m",
                "L|~|Price|~|2",
            }, File.ReadAllLines(txt));
        }
    }
}
