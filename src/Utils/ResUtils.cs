/*
 * Stores string settings under the current user's SOFTWARE registry key, in a subkey named by
 * APPKEY that is created on first use. GetTheAppValue and SaveTheAppValue each open and close that
 * subkey on every call. A value that is missing or not a string reads as null.
 */
using Microsoft.Win32;

namespace AppStore.Utils
{
    internal class ResUtils
    {
        private static readonly string APPKEY = "HnAppStore";

        public static string GetVersion()
        {
            return PubDef.VERSION;
        }

        /// <summary>
        /// Returns the subkey open for writing, or null if it cannot be created, and the caller
        /// must close it. The SOFTWARE key is disposed on return, but the returned subkey stays
        /// usable on its own.
        /// </summary>
        private static RegistryKey GetTheAppKey()
        {
            using (RegistryKey software = Registry.CurrentUser.OpenSubKey("SOFTWARE", true))
            {
                var subNames = software.GetSubKeyNames();
                if (subNames != null)
                    foreach (var itm in subNames)
                    {
                        if (itm.Equals(APPKEY))
                        {
                            return software.OpenSubKey(itm, true);
                        }
                    }
                try
                {
                    return software.CreateSubKey(APPKEY);
                }
                catch { }
                return null;
            }
        }

        public static string GetTheAppValue(string key)
        {
            var appkey = GetTheAppKey();
            if (appkey == null)
            {
                return null;
            }
            var obj = appkey.GetValue(key);
            appkey.Close();
            if (obj is string value)
            {
                return value;
            }
            return null;
        }

        public static void SaveTheAppValue(string key, string value)
        {
            var appkey = GetTheAppKey();
            if (appkey == null)
            {
                return;
            }
            appkey.SetValue(key, value, RegistryValueKind.String);
            appkey.Close();
        }
    }
}
