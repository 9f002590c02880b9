/*
 * Installs or uninstalls the running executable through the framework installer tool, which runs
 * its RunInstaller classes. Each method returns false if any exception is thrown and true
 * otherwise.
 */
using System.Configuration.Install;
using System.Reflection;

namespace SelfInstallerNS
{
    public static class SelfInstaller
    {
        private static readonly string _exePath = Assembly.GetExecutingAssembly().Location;
        public static bool InstallMe()
        {
            try
            {
                ManagedInstallerClass.InstallHelper(new string[] { _exePath });

            }
            catch
            {
                return false;
            }
            return true;
        }
        public static bool UninstallMe()
        {
            try
            {
                // Putting /u before the path selects uninstall.
                ManagedInstallerClass.InstallHelper(new string[] { "/u", _exePath });
            }
            catch
            {
                return false;
            }
            return true;
        }
    }
}
