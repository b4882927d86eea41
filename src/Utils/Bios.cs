/*
 * Reads the computer model from the BIOS registry key once and caches it. A missing key or value,
 * a non-string value or a read error all end as an empty string, which is cached as well, so the
 * registry is never read again.
 */
using Microsoft.Win32;

namespace AppStore.Utils
{
    internal class Bios
    {
        private static string model;

        /// <summary>
        /// 电脑型号，读不到时为空字符串
        /// </summary>
        public static string Model
        {
            get
            {
                if (model == null)
                {
                    try
                    {
                        model = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\BIOS", "SystemProductName", "") as string;
                    }
                    catch { }
                    model = model ?? "";
                }
                return model;
            }
        }
    }
}
