/*
 * Keeps a per-user first-run marker in the current user's registry hive: IsFirstRun reports true
 * until SetFirstRun has written the value.
 */
using Microsoft.Win32;

namespace EventLogConsolidator
{
    /// <summary>
    /// The first-run flag under the current user's key.
    /// </summary>
    public static class RegistryHelper
    {
        private const string KeyPath = @"Software\Valtemex\ELC";
        private const string FirstRunValue = "FirstRunDone";

        public static bool IsFirstRun()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(KeyPath))
            {
                // A missing key and a key without the value both count as a first run.
                return key == null || key.GetValue(FirstRunValue) == null;
            }
        }

        public static void SetFirstRun()
        {
            using (var key = Registry.CurrentUser.CreateSubKey(KeyPath))
            {
                key.SetValue(FirstRunValue, 1);
            }
        }
    }
}
