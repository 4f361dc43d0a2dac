using System.Configuration;

namespace EventLogConsolidator.Properties
{
    /// <summary>
    /// The user's settings, kept by the framework in the user's configuration file; Settings wraps
    /// them.
    /// </summary>
    public sealed class AppSettings : ApplicationSettingsBase
    {
        [UserScopedSetting, DefaultSettingValue("2")]
        public int LoggingLevel
        {
            get { return (int)this["LoggingLevel"]; }
            set { this["LoggingLevel"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("200")]
        public int WindowX
        {
            get { return (int)this["WindowX"]; }
            set { this["WindowX"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("200")]
        public int WindowY
        {
            get { return (int)this["WindowY"]; }
            set { this["WindowY"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool RestoreWindowLoc
        {
            get { return (bool)this["RestoreWindowLoc"]; }
            set { this["RestoreWindowLoc"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool SoftwareGraphicsOverride
        {
            get { return (bool)this["SoftwareGraphicsOverride"]; }
            set { this["SoftwareGraphicsOverride"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool ShowDebugWindowOnError
        {
            get { return (bool)this["ShowDebugWindowOnError"]; }
            set { this["ShowDebugWindowOnError"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool ShowTrayNotifications
        {
            get { return (bool)this["ShowTrayNotifications"]; }
            set { this["ShowTrayNotifications"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool DoNotShowMyEvents
        {
            get { return (bool)this["DoNotShowMyEvents"]; }
            set { this["DoNotShowMyEvents"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("UserData.xml")]
        public string DataFile
        {
            get { return (string)this["DataFile"]; }
            set { this["DataFile"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsCachingEnabled
        {
            get { return (bool)this["IsCachingEnabled"]; }
            set { this["IsCachingEnabled"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool IsHistoryEnabled
        {
            get { return (bool)this["IsHistoryEnabled"]; }
            set { this["IsHistoryEnabled"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("5000")]
        public int UIPollingInterval
        {
            get { return (int)this["UIPollingInterval"]; }
            set { this["UIPollingInterval"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("0")]
        public int HistoricalIntervalIndex
        {
            get { return (int)this["HistoricalIntervalIndex"]; }
            set { this["HistoricalIntervalIndex"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool Autostart
        {
            get { return (bool)this["Autostart"]; }
            set { this["Autostart"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool HideScriptErrors
        {
            get { return (bool)this["HideScriptErrors"]; }
            set { this["HideScriptErrors"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("")]
        public string TabDates
        {
            get { return (string)this["TabDates"]; }
            set { this["TabDates"] = value; }
        }
    }
}
