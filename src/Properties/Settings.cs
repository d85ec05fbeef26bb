/*
 * Typed settings: a per-user theme color that can be saved and changed, and an application-wide
 * portal address with only a getter. Default is one synchronized instance that all callers share.
 */
using System.Configuration;
using System.Drawing;

namespace LorlaTro.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("White")]
        public Color ThemeColor
        {
            get { return (Color)this["ThemeColor"]; }
            set { this["ThemeColor"] = value; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("https://chat-portal.example/dashboard/index")]
        public string PortalUrl
        {
            get { return (string)this["PortalUrl"]; }
        }
    }
}
