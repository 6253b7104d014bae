namespace SmartIntego
{
    /// <summary>
    /// Fixed folder names, file names, extensions and pack URIs used across the application.
    /// </summary>
    public static class Names
    {
        /// <summary>Sub folder for the company data.</summary>
        public const string CompanyFolder = "BraraTo";

        /// <summary>Our company link.</summary>
        public const string CompanyLink = @"http://www.lockvendor.example/";

        /// <summary>Sub folder for the application data.</summary>
        public const string ProductFolder = "SmartIntego";

        /// <summary>Our help file name.</summary>
        public const string ProductHelpFile = @"SmartIntego.chm";

        /// <summary>Our title format.</summary>
        public const string ProductTitleFormat = "{2} - {0} V{1}";

        /// <summary>
        /// Project data file names share the "Config" base name and differ only by extension.
        /// </summary>
        public const string ProjectFile = "Config.dat";

        public const string ProjectFileDump = "Config.dmp";

        public const string ProjectFileText = "Config.txt";

        public const string ProjectFileBpp = "Config.bpp";

        /// <summary>File extension for a saved IKEYataP package</summary>
        public const string ProjectPackageFileExt = ".ikp";

        /// <summary>File extension for a backup IKEYataP package</summary>
        public const string ProjectPackageBackupFileExt = ".ikp.bak";

        /// <summary>File extension for a saved IKEY package template</summary>
        public const string ProjectPackageTemplateFileExt = ".ikt";

        /// <summary>File extension for a backup IKEY package template</summary>
        public const string ProjectPackageTemplateBackupFileExt = ".ikt.bak";
        /// <summary>WaveNet manager executable filename</summary>
        public const string WnmFileName = "SmartIntegoManager.exe";

        /// <summary>TeamViewer executable filename</summary>
        public const string TeamViewerFileName = "TeamViewerQS.exe";

        /// <summary>
        /// The CSV file names below end in the same text as CsvFileExt.
        /// </summary>
        public const string WnmDaiFileName = "DeviceAddressInfo.csv";

        public const string ConfigDataFileName = "ConfigData.csv";

        public const string ConfigData2FileName = "ConfigData2.csv";

        public const string GroupProfilesFileName = "GroupProfiles.csv";

        public const string AccessListFileName = "AccessList.csv";

        public const string HolidayListFileName = "HolidayList.csv";

        public const string TimeZonePlansFileName = "TimeZonePlans.csv";

        /// <summary>File extension for a CSV file</summary>
        public const string CsvFileExt = ".csv";

        /// <summary>File extension for a UID file</summary>
        public const string UidFileExt = ".uid";

        /// <summary>File extension for a XML file</summary>
        public const string XmlFileExt = ".xml";

        /// <summary>
        /// Fixed log file name; Log2File is the variant with a time stamp.
        /// </summary>
        public const string LogFile = @"user.log";

        /// <summary>
        /// Time stamp to milliseconds, e.g. "user_20240131235959123.log", so files written in the
        /// same second still get different names.
        /// </summary>
        public const string Log2File = "user_{0:yyyyMMddHHmmssfff}.log";

        public const string DefaultImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/Default.png";

        /// <summary>
        /// Small error image, next to the large one below that is used in message boxes.
        /// </summary>
        public const string ErrorUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/Error.png";

        /// <summary>The error message box image.</summary>
        public const string ErrorLargeUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/ErrorLarge.png";

        /// <summary>The waring message box image.</summary>
        public const string WarningLargeUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/WarningLarge.png";

        /// <summary>The info message box image.</summary>
        public const string InfoLargeUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/InfoLarge.png";

        /// <summary>The question message box image.</summary>
        public const string QuestionLargeUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/QuestionLarge.png";

        /// <summary>
        /// Small image for a successful state.
        /// </summary>
        public const string OkUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/Ok.png";

        /// <summary>Our option image uri.</summary>
        public const string OptionImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/Option.png";

        /// <summary>Our cards image uri.</summary>
        public const string CardsImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/Cards.png";

        /// <summary>Our card image uri.</summary>
        public const string CardImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/Card.png";

        /// <summary>Our whitelist image uri.</summary>
        public const string WhiteListImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/WhiteList.png";

        /// <summary>Our locks image uri.</summary>
        public const string LockNodesImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/LockNodes.png";

        /// <summary>Our lockSector image uri.</summary>
        public const string LockSectorNodeImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/LockSectorNode.png";

        /// <summary>Our lock image uri.</summary>
        public const string LockNodeImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/LockNode.png";

        /// <summary>Our lock net new image uri.</summary>
        public const string LockNodeNetNewImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeNetNew.png";

        /// <summary>Our lock net error image uri.</summary>
        public const string LockNodeNetErrorImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeNetError.png";

        /// <summary>Our lock net deleted image uri.</summary>
        public const string LockNodeNetDeletedImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeNetDeleted.png";

        /// <summary>Our lock error image uri.</summary>
        public const string LockNodePrgErrorImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/LockNodePrgError.png";

        /// <summary>Our lock ok image uri.</summary>
        public const string LockNodePrgOkImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/LockNodePrgOk.png";

        /// <summary>
        /// Image for a lock node with a battery warning.
        /// </summary>
        public const string LockNodeBatteryWarningImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeBatteryWarning.png";

        /// <summary>
        /// Image for a lock node whose state is not known.
        /// </summary>
        public const string LockNodeUnknownImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/LockNodeUnknown.png";

        /// <summary>
        /// Battery warning image that is not tied to a lock node.
        /// </summary>
        public const string BatteryWarningImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/BatteryWarning.png";

        /// <summary>
        /// Image for a deactivated item.
        /// </summary>
        public const string DeactivatedImageUri = @"pack://application:,,,/SmartIntego;component/Resources/Images/Deactivated.png";
    }
}
