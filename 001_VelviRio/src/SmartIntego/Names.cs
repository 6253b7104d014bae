/*
 * Groups string constants the program shares: folder names, a title format, log file name
 * patterns, project package extensions and WPF pack URIs for images built into the SmartIntego
 * assembly. Because these are const values, the compiler copies them into each assembly that uses
 * them. A changed value therefore reaches other assemblies only after those assemblies are
 * rebuilt.
 */
namespace SmartIntego
{
	public static class Names
	{
		public const string
			CompanyFolder = "BraraTo";


		public const string
			ProductFolder = "SmartIntego";


		public const string
			CompanyLink = "http://www.lockvendor.example/";


		/// <summary>
		/// Arguments are placed out of order: String.Format with "A", "1.0" and "B" gives "B - A
		/// V1.0". Argument 2 comes first, and the "V" prefix goes before argument 1.
		/// </summary>
		public const string
			ProductTitleFormat = "{2} - {0} V{1}";


		public const string
			LogFile = "user.log";


		/// <summary>
		/// Formatting with a DateTime gives a fixed-width 17-digit stamp that runs from year down
		/// to milliseconds, so these names sort alphabetically in time order.
		/// </summary>
		public const string
			Log2File = "user_{0:yyyyMMddHHmmssfff}.log";


		public const string
			ProjectPackageFileExt = ".ikp";


		/// <summary>
		/// The backup extension ends in ".bak", so Path.GetExtension reports ".bak" for these
		/// files. To match them, check the whole ".ikp.bak" suffix.
		/// </summary>
		public const string
			ProjectPackageBackupFileExt = ".ikp.bak";

	

		/// <summary>
		/// In a WPF application pack URI, ",,," stands for the escaped "///".
		/// "SmartIntego;component" points to resources compiled into the assembly named
		/// SmartIntego, here under Resources/Images. Renaming that assembly or moving an image
		/// breaks these URIs at run time, not at compile time.
		/// </summary>
		public const string
			DefaultImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "Default.png";


		public const string
			OkUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "Ok.png";


		public const string
			ErrorUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "Error.png";


		public const string
			ErrorLargeUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "ErrorLarge.png";


		public const string
			WarningUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "Warning.png";


		public const string
			WarningLargeUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "WarningLarge.png";


		public const string
			InfoLargeUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "InfoLarge.png";


		public const string
			QuestionLargeUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "QuestionLarge.png";


		public const string
			CardsImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "Cards.png";


		public const string
			LockNodesImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "LockNodes.png";


		public const string
			LockSectorNodeImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "LockSectorNode.png";


		public const string
			LockNodeImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "LockNode.png";
		


		public const string
			LockNodeNetNewImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "LockNodeNetNew.png";


		public const string
			LockNodeNetErrorImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "LockNodeNetError.png";


		public const string

			LockNodeNetDeletedImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "LockNodeNetDeleted.png";


		public const string			
			LockNodePrgErrorImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "LockNodePrgError.png";

		
		public const string
			LockNodePrgOkImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "LockNodePrgOk.png";


		public const string
			LockNodeBatteryWarningImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "LockNodeBatteryWarning.png";


		/// <summary>
		/// As with every URI here, the file name must exactly match an image built into the
		/// assembly as a resource, or WPF fails when it loads the image.
		/// </summary>
		public const string
			LockNodeUnknownImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "LockNodeUnknown.png";


		public const string
			BatteryWarningImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "BatteryWarning.png";


		public const string
			DeactivatedImageUri
				= "pack://application:,,,/" + "SmartIntego" + ";" + "component" + "/" + "Resources" + "/" + "Images" + "/" + "Deactivated.png";
	}
}
