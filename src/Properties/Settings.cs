/*
 * Thread-synchronized, user-scoped settings holding PriVersion, which is read and written by name
 * through the base indexer. A write persists only once Save is called.
 */
using System.Configuration;

namespace AppStore.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// 已同意的隐私协议版本
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string PriVersion
        {
            get => (string)this[nameof(PriVersion)];
            set => this[nameof(PriVersion)] = value;
        }
    }
}
