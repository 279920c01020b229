using System;
using System.Configuration;
using System.DirectoryServices;

namespace FenlaVio.Email
{
    /// <summary>
    /// Resolves Exchange (EX:/ X.500) addresses to SMTP addresses through the directory.
    /// </summary>
    public class ActiveDirectory
    {
        /// <summary>
        /// Returns the mail attribute of the directory user whose legacyExchangeDN is x500Address
        /// (Outlook writes it with an "EX:" prefix, which is not part of the directory value).
        /// The search starts at the default directory entry, or at the LDAP path that the
        /// ActiveDirectoryPath application setting names.
        /// </summary>
        public string GetEmailAddress(string x500Address)
        {
            if (x500Address.StartsWith("EX:", StringComparison.OrdinalIgnoreCase))
            {
                x500Address = x500Address.Substring(3);
            }
            // Read from the host's configuration file itself: under Mono the cached AppSettings can lose
            // it once the web-service proxies have loaded their settings.
            ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile };
            string path = ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).AppSettings.Settings["ActiveDirectoryPath"]?.Value;
            using (DirectoryEntry root = string.IsNullOrEmpty(path) ? new DirectoryEntry() : new DirectoryEntry(path))
            using (DirectorySearcher searcher = new DirectorySearcher(root))
            {
                searcher.Filter = "(legacyExchangeDN=" + EscapeFilterValue(x500Address) + ")";
                searcher.PropertiesToLoad.Add("mail");
                SearchResult result = searcher.FindOne();
                if (result == null || result.Properties["mail"] == null || result.Properties["mail"].Count == 0)
                {
                    throw new ArgumentException("No directory user with an e-mail address has the Exchange address " + x500Address + ".");
                }
                return (string)result.Properties["mail"][0];
            }
        }

        private static string EscapeFilterValue(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
