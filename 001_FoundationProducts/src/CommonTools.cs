namespace FoundationProducts
{
    using Microsoft.Win32;

    /// <summary>
    /// FenlaVio's Toolbox (GetNodeValue and the rest), with what the wizard adds to it.
    /// </summary>
    internal class CommonTools : FenlaVio.Toolbox
    {
        private static readonly string[] UninstallKeys =
        {
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
            @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
        };

        /// <summary>
        /// True when Windows lists an installed program (64-bit or 32-bit) under that DisplayName.
        /// </summary>
        public bool AlreadyInstalled(string displayName)
        {
            foreach (string keyName in UninstallKeys)
            {
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(keyName))
                {
                    if (uninstall == null)
                    {
                        continue;
                    }
                    foreach (string programName in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey program = uninstall.OpenSubKey(programName))
                        {
                            if (program?.GetValue("DisplayName") as string == displayName)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
