using System;
using Google.Play.Games.Logging;
using Microsoft.Win32;

namespace Google.Hpe.Utils
{
    /// <summary>
    /// Helpers for the Windows registry.
    /// </summary>
    public static class RegistryUtils
    {
        private static readonly Logger _log = Logger.ForEnclosingType();

        /// <summary>
        /// Creates or opens the key below the hive in the given view and sets the value. Returns
        /// false, after logging why, when any of that fails.
        /// </summary>
        public static bool SetRegistryValue(string keyPath, string valueName, object value,
            RegistryValueKind valueKind, RegistryHive hive, RegistryView view)
        {
            try
            {
                using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
                using (var key = baseKey.CreateSubKey(keyPath))
                {
                    key.SetValue(valueName, value, valueKind);
                }
                return true;
            }
            catch (Exception e)
            {
                _log.Error($"Could not set registry value {hive}\\{keyPath}\\{valueName}: {e:full}");
                return false;
            }
        }
    }
}
