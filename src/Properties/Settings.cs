/*
 * Application settings with one value, processPriority: a user-scoped string that defaults to
 * "Normal". Default hands out one shared instance wrapped by Synchronized, so all callers read and
 * write the same settings.
 */
namespace NormeVio.Properties
{
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance =
            (Settings)System.Configuration.ApplicationSettingsBase.Synchronized(new Settings());

        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        [System.Configuration.UserScopedSetting]
        [System.Configuration.DefaultSettingValue("Normal")]
        public string processPriority
        {
            get
            {
                return (string)this["processPriority"];
            }
            set
            {
                this["processPriority"] = value;
            }
        }
    }
}
