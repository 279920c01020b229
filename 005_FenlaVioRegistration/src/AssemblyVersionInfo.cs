using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FenlaVio.Registration;

[assembly: AssemblyCompany(AssemblyVersionInfo.Company)]
[assembly: AssemblyConfiguration(null)]
[assembly: AssemblyCopyright(AssemblyVersionInfo.Copyright)]
[assembly: AssemblyDescription(null)]
[assembly: AssemblyInformationalVersion(AssemblyVersionInfo.ProductVersion)]
[assembly: AssemblyProduct(AssemblyVersionInfo.Product)]
[assembly: AssemblyTitle(AssemblyVersionInfo.Title)]

[assembly: ComVisible(false)]

namespace FenlaVio.Registration
{
    /// <summary>
    /// Members are const because attribute arguments must be compile-time constants. Editing a
    /// value here changes the assembly metadata written on the next build, so keep the version
    /// strings in step with each other.
    /// </summary>
    public static class AssemblyVersionInfo
    {
        public const string Company = "FenlaVio, Inc.";
        public const string Copyright = "Copyright © 1999-2023 FenlaVio, Inc.";
        public const string FileVersion = "1.0.0";
        public const string Product = "Alrovan Registration";
        public const string ProductVersion = "1.0.0";
        public const string ReleaseDate = "2023-10-25";
        public const string Title = "Alrovan Registration";
        public const string Version = "1.0.0.0"; // "{major}.{minor}.{build}.{revision} where "*" might be autoincremented
    }
}
