/*
 * Reads the web service base address from the assembly's own config file, falling back to a
 * built-in default if the setting is absent or reading fails, and builds each endpoint address by
 * appending a fixed path segment to it.
 */
using System;

namespace FenlaVio.Registration
{
    internal class AppSettings
    {
        static AppSettings()
        {
            // The assembly path keeps its name and swaps its extension, so Reg.dll maps to
            // Reg.dll.config beside it.
            FilePath = System.IO.Path.ChangeExtension(typeof(AppSettings).Assembly.Location, ".dll.config");
        }

        private const string DefaultBaseApiAddress = "https://regkey.example/api/";

        internal static string FilePath { get; }

        internal static string BaseApiAddress {
            get {
                var baseAddress = DefaultBaseApiAddress;
                // The file is reopened on every access, so each endpoint getter sees current
                // settings.
                try
                {
                    System.Configuration.ExeConfigurationFileMap map = new System.Configuration.ExeConfigurationFileMap();
                    map.ExeConfigFilename = FilePath;
                    System.Configuration.Configuration config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(map, System.Configuration.ConfigurationUserLevel.None);
                    var setting = config.AppSettings.Settings["BaseApiAddress"];
                    baseAddress = (setting == null ? null : setting.Value) ?? DefaultBaseApiAddress;
                }
                catch
                {
                    baseAddress = DefaultBaseApiAddress;
                }
                // A trailing slash keeps appended segments inside the path, so a value ending in
                // /api yields /api/Comment.
                if (!baseAddress.EndsWith("/"))
                    baseAddress = baseAddress + "/";
                return baseAddress;
            }
        }

        internal static string CommentApiAddress {
            get { return BaseApiAddress + "Comment"; }
        }

        internal static string RegistrationApiAddress {
            get { return BaseApiAddress + "RegistrationKey"; }
        }

        internal static string SubscriptionApiAddress {
            get { return BaseApiAddress + "Subscription"; }
        }
    }
}
