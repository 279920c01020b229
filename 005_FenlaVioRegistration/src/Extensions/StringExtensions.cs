/*
 * Cuts a string off at its first null character.
 */
using System.Diagnostics;

namespace FenlaVio.Registration.Extensions
{
    [DebuggerStepThrough]
    internal static class StringExtensions
    {
        internal static string TrimNullTerminatedString(this string str)
        {
            // With null input the index is null, the comparison is false, and null is returned as
            // is.
            var index = str?.IndexOf('\0');
            return index >= 0 ? str.Substring(0, (int)index) : str;
        }
    }
}
