using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FenlaVio.RPMConnectorForGP
{
    /// <summary>
    /// Property names are lower camel case so JavaScriptSerializer maps them to the service's JSON
    /// fields by name.
    /// </summary>
    public class PricingDiagnosticsResult
    {
        public string id { get; set; }
        public string runDateTime { get; set; }
        public string resultData { get; set; }
        public string resultSummary { get; set; }
        public string createdOn { get; set; }
        public string createdBy { get; set; }
        public string modifiedOn { get; set; }
        public string modifiedBy { get; set; }
        public string statusCode { get; set; }
    }

    public class RPMService
    {        
        /// <summary>
        /// Fetches diagnostics by ID and returns the first record. It throws on a non-success
        /// status, and throws if the list is empty.
        /// </summary>
        public static PricingDiagnosticsResult GetPricingDiagnosticsService(string companyID, string webServceURL, int diagnosticID)
        {

            // The process-wide protocol setting is saved so that it can be restored afterwards,
            // also when the call throws.
            System.Net.SecurityProtocolType initial = ServicePointManager.SecurityProtocol;

            if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            try
            {
                string url = webServceURL + $"/api/RPMPricingDiagnostics?Filter_ID={diagnosticID}";

                using var httpClient = new HttpClient();

                httpClient.DefaultRequestHeaders.Remove("CompanyID");
                httpClient.DefaultRequestHeaders.Add("CompanyID", companyID);

                using var response = httpClient.GetAsync(url).GetAwaiter().GetResult();
                var responseBodyAsText = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                // The body is read before the status check, but an error body is not used in the
                // exception.
                response.EnsureSuccessStatusCode();

                // Literal \n escapes in the JSON text are replaced with "||||", so multi-line fields
                // come back with that marker in place of newlines.
                var responseBodyWithMarkers = responseBodyAsText.Replace("\\n", "||||");
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                List<PricingDiagnosticsResult> diagnosticsResults = serializer.Deserialize<List<PricingDiagnosticsResult>>(responseBodyWithMarkers);

                return diagnosticsResults[0];
            }
            finally
            {
                ServicePointManager.SecurityProtocol = initial;
            }
        }

        /// <summary>
        /// Posts an XML file as a quoted JSON string scalar and streams the response to
        /// xmlResultsFilePath. Returns null on success, or an error message and never throws.
        /// </summary>
        public static string GetPriceService(string companyID, string webServceURL, string xmlInputFilePath, string xmlResultsFilePath)
        {
            System.Net.SecurityProtocolType initial = ServicePointManager.SecurityProtocol;

            if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            try
            {
                // Load the entire file contents as UTF-8 text
                string xmlPayload = File.ReadAllText(xmlInputFilePath, Encoding.UTF8);
                // Backslashes, then quotes, are backslash-escaped because the payload is wrapped in
                // single quotes just below.
                xmlPayload = xmlPayload.Replace("\\", "\\\\").Replace("'", "\\'").Replace("\"", "\\\"");

                // Wrap the string in single quotes so it's sent as a standalone JSON scalar
                xmlPayload = "'" + xmlPayload + "'";

                string url = webServceURL.TrimEnd('/') + "/api/RPMPrice";

                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(5);

                    httpClient.DefaultRequestHeaders.Remove("CompanyID");
                    httpClient.DefaultRequestHeaders.Add("CompanyID", companyID);

                    var content = new StringContent(xmlPayload, Encoding.UTF8, "application/json");

                    // Send as POST; do not buffer the response, it is streamed directly to the file
                    HttpResponseMessage response;
                    try
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };

                        response = httpClient
                            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                            .GetAwaiter().GetResult();
                    }
                    catch (TaskCanceledException ex)
                    {
                        // Explicit timeout/cancel message
                        return "Request timed out or was cancelled: " + ex.Message;
                    }

                    // Stream directly to file without loading everything into memory
                    using (var responseStream = response.Content.ReadAsStreamAsync().Result)
                    using (var fileStream = File.Create(xmlResultsFilePath))
                    {
                        // The response is written to the file before the status check, so a failed
                        // call still leaves the error body in the results file.
                        responseStream.CopyTo(fileStream);
                    }

                    // Check response status code
                    response.EnsureSuccessStatusCode();

                    // Success
                    return null;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                ServicePointManager.SecurityProtocol = initial;
            }
        }

        /// <summary>
        /// Builds JSON from the pipe payload, posts it, saves the JSON response and writes the
        /// delimited results file. Returns null on success or an error message. The results JSON
        /// sits next to the results TXT, with the extension changed.
        /// </summary>
        public static string GetPriceServiceJSON(string companyID, string webServceURL, string payloadTxtFilePath, string resultsTxtFilePath, bool cleanupFiles)
        {
            System.Net.SecurityProtocolType initial = ServicePointManager.SecurityProtocol;

            if (ServicePointManager.SecurityProtocol != SecurityProtocolType.SystemDefault)
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            }

            bool successfulPrice = false;

            // Make sure results extension is .json internally (still writing back to .txt)
            string resultsJsonFilePath = Path.ChangeExtension(resultsTxtFilePath, ".json");
            string payloadJsonFilePath = null; // declare so finally can see it

            try
            {
                // Build JSON body from the pipe payload file
                string jsonBody = PayloadSerializer.BuildJsonFromPayloadFile(payloadTxtFilePath, indented: false);

                // Save the JSON payload next to the payload file for diagnostics
                payloadJsonFilePath = Path.ChangeExtension(payloadTxtFilePath, ".json");
                // Overwrites any existing .json file with the same base name as the payload.
                File.WriteAllText(payloadJsonFilePath, jsonBody, Encoding.UTF8);

                // Call the JSON Web API endpoint (JSON → JSON)
                string url = webServceURL.TrimEnd('/') + "/RPMPriceJSON";

                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(5);

                    httpClient.DefaultRequestHeaders.Remove("CompanyGUID");
                    // This endpoint takes a CompanyGUID header rather than the CompanyID header
                    // used by the other calls.
                    httpClient.DefaultRequestHeaders.Add("CompanyGUID", companyID);

                    var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    HttpResponseMessage response;
                    try
                    {
                        var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                        response = httpClient
                            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead)
                            .GetAwaiter().GetResult();
                    }
                    catch (TaskCanceledException ex)
                    {
                        return "Request timed out or was cancelled: " + ex.Message;
                    }

                    // HTTP failures are returned as the error message
                    if (!response.IsSuccessStatusCode)
                    {
                        var body = response.Content.ReadAsStringAsync().Result;
                        // On HTTP failure nothing is written, and the payload JSON is kept because
                        // successfulPrice stays false.
                        return $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}: {body}";
                    }

                    // Ensure locations exist before writing outputs
                    string resultsDir = Path.GetDirectoryName(resultsJsonFilePath);
                    if (!string.IsNullOrEmpty(resultsDir))
                        Directory.CreateDirectory(resultsDir);

                    // Stream the response directly to the results JSON file
                    using (var responseStream = response.Content.ReadAsStreamAsync().Result)
                    using (var fileStream = File.Create(resultsJsonFilePath))
                    {
                        responseStream.CopyTo(fileStream);
                    }

                    // Write sidecar TXT
                    PayloadSerializer.WriteSidecarTxtFromJsonResponse(resultsJsonFilePath, resultsTxtFilePath);

                    // Set only after the results TXT is fully written, so cleanup never removes
                    // the inputs of a failed run.
                    successfulPrice = true;
                    return null;
                }
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            finally
            {
                // The protocol is restored even when the method returns early or throws.
                ServicePointManager.SecurityProtocol = initial;

                // If price succeeded and caller requested cleanup, delete the payload files
                // and the intermediate results JSON (the results TXT is kept)
                if (cleanupFiles & successfulPrice)
                {
                    // Delete input payload files
                    SafeDeleteFile(payloadTxtFilePath);
                    SafeDeleteFile(payloadJsonFilePath);

                    // Delete intermediate results JSON
                    SafeDeleteFile(resultsJsonFilePath);
                }
            }
        }

        /// <summary>
        /// Deletes the file if it exists; a blank path is a no-op and errors are ignored.
        /// </summary>
        private static void SafeDeleteFile(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // intentionally swallow: cleanup must never break pricing
            }
        }
    }
}
