/*
 * Typed accessors over the application's settings store. Culture and ExpiryDays are
 * application-scoped and read-only; the window placement, log level, startup dialog flag, recent
 * files and projects directory are user-scoped and writable. Each property reads or writes the
 * entry whose string key equals its name, casts it to its type and falls back to its declared
 * default.
 */
using System.Collections.Specialized;
using System.Configuration;

namespace VelviRio.Properties
{
    /// <summary>
    /// Application settings; those the program writes are user scoped and saved on exit.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the shared instance for access from several threads.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting, DefaultSettingValue("en-US")]
        public string Culture => (string)this["Culture"];

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpgradeRequired { get => (bool)this["UpgradeRequired"]; set => this["UpgradeRequired"] = value; }

        [UserScopedSetting, DefaultSettingValue("3")]
        public int LogLevel { get => (int)this["LogLevel"]; set => this["LogLevel"] = value; }

        [UserScopedSetting, DefaultSettingValue("100")]
        public double Top { get => (double)this["Top"]; set => this["Top"] = value; }

        [UserScopedSetting, DefaultSettingValue("100")]
        public double Left { get => (double)this["Left"]; set => this["Left"] = value; }

        /// <summary>
        /// The key string matches the property name, so renaming only one of them would break the
        /// lookup of stored heights.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("768")]
        public double Heigth { get => (double)this["Heigth"]; set => this["Heigth"] = value; }

        [UserScopedSetting, DefaultSettingValue("1024")]
        public double Width { get => (double)this["Width"]; set => this["Width"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsMaximized { get => (bool)this["IsMaximized"]; set => this["IsMaximized"] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool NewOrOpenProjectDialogAtStartup { get => (bool)this["NewOrOpenProjectDialogAtStartup"]; set => this["NewOrOpenProjectDialogAtStartup"] = value; }

        /// <summary>
        /// No default is declared, so this can read as null until a list is assigned.
        /// </summary>
        [UserScopedSetting]
        public StringCollection RecentFiles { get => (StringCollection)this["RecentFiles"]; set => this["RecentFiles"] = value; }

        [UserScopedSetting, DefaultSettingValue("10")]
        public int MaxRecentFiles { get => (int)this["MaxRecentFiles"]; set => this["MaxRecentFiles"] = value; }

        [ApplicationScopedSetting, DefaultSettingValue("30")]
        public int ExpiryDays => (int)this["ExpiryDays"];

        [UserScopedSetting, DefaultSettingValue("")]
        public string ProjectsDirectory { get => (string)this["ProjectsDirectory"]; set => this["ProjectsDirectory"] = value; }
    }
}
