// Plays the caller's part (GP) for the RPM connector: the three pricing calls against a service URL.
// Usage: RPMConnectorExample.exe url companyID diagnosticID xmlIn xmlOut payloadTxt resultsTxt
using System;
using System.IO;
using FenlaVio.RPMConnectorForGP;

static class Program
{
    static void Main(string[] args)
    {
        string url = args[0], company = args[1];

        var diagnostics = RPMService.GetPricingDiagnosticsService(company, url, int.Parse(args[2]));
        Console.WriteLine($"Diagnostics {diagnostics.id}: {diagnostics.statusCode}, {diagnostics.resultSummary}, {diagnostics.resultData}");

        Console.WriteLine("GetPriceService: " + (RPMService.GetPriceService(company, url, args[3], args[4]) ?? "OK"));
        Console.WriteLine(File.ReadAllText(args[4]));

        Console.WriteLine("GetPriceServiceJSON: " + (RPMService.GetPriceServiceJSON(company, url, args[5], args[6], false) ?? "OK"));
        Console.WriteLine(File.ReadAllText(args[6]));
    }
}
