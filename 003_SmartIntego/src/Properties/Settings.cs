/*
 * Typed accessors over the .NET application settings store. Each property reads or writes a
 * string-keyed entry and casts it, and the default is given as text in its attribute. User-scoped
 * entries have setters and are saved per user. Application-scoped entries have no setter and come
 * only from the config file or their default.
 */
using System.Configuration;

namespace SmartIntego.Properties
{
    /// <summary>
    /// The application's settings: user scope for what the program writes, application scope for
    /// what an administrator sets in SmartIntego.exe.config.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized wraps the single instance so that concurrent reads and writes go through a
        /// lock.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Application scope: the value can only be changed in the config file, and this class
        /// exposes no setter.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool DisableCriticalErrorDialog => (bool)this["DisableCriticalErrorDialog"];

        [UserScopedSetting, DefaultSettingValue("en")]
        public string Culture { get => (string)this["Culture"]; set => this["Culture"] = value; }

        /// <summary>
        /// Defaults to True in every new user config, until something sets it to false and saves.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("True")]
        public bool UpgradeRequired { get => (bool)this["UpgradeRequired"]; set => this["UpgradeRequired"] = value; }

        /// <summary>0 online, 1 offline, 2 both.</summary>
        [ApplicationScopedSetting, DefaultSettingValue("2")]
        public int WorkflowMode => (int)this["WorkflowMode"];

        /// <summary>
        /// The default "0" selects the first workflow. OptionsViewModel copies this value into the
        /// project options page.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public int SelectedWorkflow { get => (int)this["SelectedWorkflow"]; set => this["SelectedWorkflow"] = value; }

        [UserScopedSetting, DefaultSettingValue("3")]
        public int LogLevel { get => (int)this["LogLevel"]; set => this["LogLevel"] = value; }

        /// <summary>
        /// DefaultSettingValue accepts only compile-time constants, so Names.ProductHelpFile must
        /// be a const string.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue(Names.ProductHelpFile)]
        public string HelpLink => (string)this["HelpLink"];

        [UserScopedSetting, DefaultSettingValue("")]
        public string CurrentScreen { get => (string)this["CurrentScreen"]; set => this["CurrentScreen"] = value; }

        /// <summary>
        /// Default texts like "0" are converted to double by the settings provider when the entry
        /// is first read.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("0")]
        public double Top { get => (double)this["Top"]; set => this["Top"] = value; }

        [UserScopedSetting, DefaultSettingValue("0")]
        public double Left { get => (double)this["Left"]; set => this["Left"] = value; }

        /// <summary>
        /// The key string matches the property name exactly as spelled; renaming either one orphans
        /// values saved under the old key.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("600")]
        public double Heigth { get => (double)this["Heigth"]; set => this["Heigth"] = value; }

        [UserScopedSetting, DefaultSettingValue("800")]
        public double Width { get => (double)this["Width"]; set => this["Width"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsMaximized { get => (bool)this["IsMaximized"]; set => this["IsMaximized"] = value; }

        [UserScopedSetting, DefaultSettingValue("True")]
        public bool NewOrOpenProjectDialogAtStartup { get => (bool)this["NewOrOpenProjectDialogAtStartup"]; set => this["NewOrOpenProjectDialogAtStartup"] = value; }

        [UserScopedSetting, DefaultSettingValue("False")]
        public bool IsLaunchWnm { get => (bool)this["IsLaunchWnm"]; set => this["IsLaunchWnm"] = value; }

        /// <summary>
        /// This and the other Can* switches are application-scoped, so a user cannot turn them on
        /// or off through this class.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool CanEditLogLevel => (bool)this["CanEditLogLevel"];

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool CanOpenProjectTempDirectory => (bool)this["CanOpenProjectTempDirectory"];

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool CanEditProjectSidNetId => (bool)this["CanEditProjectSidNetId"];

        [ApplicationScopedSetting, DefaultSettingValue("True")]
        public bool CanMakeProjectDump => (bool)this["CanMakeProjectDump"];

        /// <summary>
        /// No DefaultSettingValue is given, so this reads as null until a collection is assigned.
        /// </summary>
        [UserScopedSetting]
        public System.Collections.Specialized.StringCollection RecentFiles { get => (System.Collections.Specialized.StringCollection)this["RecentFiles"]; set => this["RecentFiles"] = value; }

        [UserScopedSetting, DefaultSettingValue("")]
        public string ProjectsDirectory { get => (string)this["ProjectsDirectory"]; set => this["ProjectsDirectory"] = value; }
    }
}
