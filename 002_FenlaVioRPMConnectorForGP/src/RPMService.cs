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

                using var request = new HttpClient();

                request.DefaultRequestHeaders.Remove("CompanyID");
                request.DefaultRequestHeaders.Add("CompanyID", companyID);

                using var methodResponse = request.GetAsync(url).GetAwaiter().GetResult();
                var responseBodyAsText = methodResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult().ToString();

                // The body is read before the status check, but an error body is not used in the
                // exception.
                methodResponse.EnsureSuccessStatusCode();

                // Literal \n escapes in the JSON text are replaced with "||||", so multi-line fields
                // come back with that marker in place of newlines.
                var responseBodyAsText2 = responseBodyAsText.Replace("\\n", "||||");
                PricingDiagnosticsResult diagnosticsResult = new PricingDiagnosticsResult();
                JavaScriptSerializer _js = new JavaScriptSerializer();
                List<PricingDiagnosticsResult> diagnosticsResults = _js.Deserialize<List<PricingDiagnosticsResult>>(responseBodyAsText2);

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

                    // 1) Send as POST
                    // 2) Do not buffer response; stream directly to file
                    HttpResponseMessage method;
                    try
                    {
                        var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };

                        method = httpClient
                            .SendAsync(req, HttpCompletionOption.ResponseHeadersRead)
                            .GetAwaiter().GetResult();
                    }
                    catch (TaskCanceledException ex)
                    {
                        // 3) Explicit timeout/cancel message
                        return "Request timed out or was cancelled: " + ex.Message;
                    }

                    // 2) Stream directly to file without loading everything into memory
                    using (var responseStream = method.Content.ReadAsStreamAsync().Result)
                    using (var fileStream = File.Create(xmlResultsFilePath))
                    {
                        // The response is written to the file before the status check, so a failed
                        // call still leaves the error body in the results file.
                        responseStream.CopyTo(fileStream);
                    }

                    // 4) Check response status code
                    method.EnsureSuccessStatusCode();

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
                // 1) Build JSON body from the pipe payload file
                string jsonBody = PayloadSerializer.BuildJsonFromPayloadFile(payloadTxtFilePath, indented: false);

                // Save the JSON payload next to the payload file for diagnostics
                payloadJsonFilePath = Path.ChangeExtension(payloadTxtFilePath, ".json");
                // Overwrites any existing .json file with the same base name as the payload.
                File.WriteAllText(payloadJsonFilePath, jsonBody, Encoding.UTF8);

                // 2) Call the NEW Web API endpoint (JSON → JSON)
                string url = webServceURL.TrimEnd('/') + "/RPMPriceJSON";

                using (var httpClient = new HttpClient())
                {
                    httpClient.Timeout = TimeSpan.FromMinutes(5);

                    httpClient.DefaultRequestHeaders.Remove("CompanyGUID");
                    // This endpoint takes a CompanyGUID header rather than the CompanyID header
                    // used by the other calls.
                    httpClient.DefaultRequestHeaders.Add("CompanyGUID", companyID);

                    var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                    HttpResponseMessage method;
                    try
                    {
                        var req = new HttpRequestMessage(HttpMethod.Post, url) { Content = content };
                        method = httpClient
                            .SendAsync(req, HttpCompletionOption.ResponseHeadersRead)
                            .GetAwaiter().GetResult();
                    }
                    catch (TaskCanceledException ex)
                    {
                        return "Request timed out or was cancelled: " + ex.Message;
                    }

                    // 3) Log HTTP failures as returnMessages
                    if (!method.IsSuccessStatusCode)
                    {
                        var body = method.Content.ReadAsStringAsync().Result;
                        // On HTTP failure nothing is written, and the payload JSON is kept because
                        // successfulPrice stays false.
                        return $"HTTP {(int)method.StatusCode} {method.ReasonPhrase}: {body}";
                    }

                    // 4) Ensure locations exist BEFORE writing outputs
                    string resultsDir = Path.GetDirectoryName(resultsJsonFilePath);
                    if (!string.IsNullOrEmpty(resultsDir))
                        Directory.CreateDirectory(resultsDir);

                    // 5) Stream the response directly to the results JSON file
                    using (var responseStream = method.Content.ReadAsStreamAsync().Result)
                    using (var fileStream = File.Create(resultsJsonFilePath))
                    {
                        responseStream.CopyTo(fileStream);
                    }

                    // 6) Write sidecar TXT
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
