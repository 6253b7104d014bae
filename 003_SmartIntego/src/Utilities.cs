/*
 * Static helpers used across the application: conversions between strings, SecureStrings, hex and
 * a base-28 code, stream copying, path and file-name checks, assembly metadata, a dispatcher pump,
 * visual-tree search, error text, random ids and task continuations. Assembly metadata getters
 * read reflection data once and keep it in static fields, and the version string is built from the
 * version and file-version getters. No order of calls is needed.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Permissions;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using static SmartIntego.NativeMethods;

namespace SmartIntego
{
	[System.Diagnostics.DebuggerStepThrough]
	public static class Utilities
	{
		/// <summary>
		/// Caches filled by the getters below; each stays null until its first call, and stays null
		/// if the attribute it reads is missing, so that lookup repeats on every call.
		/// </summary>
		private static String _assemblyPath;
		private static Version _assemblyVersion;
		private static System.Diagnostics.FileVersionInfo _assemblyFileVersion;
		private static String _assemblyVersionString;
		private static String _assemblyTitle;
		private static String _assemblyDescription;
		private static String _assemblyProduct;
		private static String _assemblyCopyright;
		private static String _assemblyCompany;
		// One generator for all new ids, so ids made in quick succession differ.
		private static readonly Random _random = new Random();

		public static String ConvertToString(SecureString value)
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			// Starts at zero so the finally block has a defined value even if the copy into
			// unmanaged memory throws.
			var stringPtr = IntPtr.Zero;
			try
			{
				stringPtr = Marshal.SecureStringToGlobalAllocUnicode(value);
				return Marshal.PtrToStringUni(stringPtr);
			}
			finally
			{
				// Zeroes the unmanaged copy before freeing it; the returned managed string still
				// holds the plain text.
				Marshal.ZeroFreeGlobalAllocUnicode(stringPtr);
			}
		}

		public static SecureString ConvertToSecureString(String value)
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			// Characters are appended one at a time and the result is not made read-only, so
			// callers can still change it.
			var result = new SecureString();
			foreach (Char c in value.ToCharArray())
				result.AppendChar(c);
			return result;
		}

		public static String ConvertToHexString(Byte[] value)
		{
			if (value == null)
				throw new ArgumentNullException(nameof(value));
			// Each byte becomes two uppercase hex digits, for example {0x0A, 0xFF} gives "0AFF";
			// an empty array gives an empty string.
			var result = new StringBuilder(value.Length * 2);
			foreach (Byte b in value)
				result.AppendFormat("{0:X2}", b);
			return result.ToString();
		}

		public static Byte[] ConvertFromHexString(String value)
		{
			// Null or empty input throws ArgumentNullException and odd length throws
			// ArgumentException; characters that are not hex make Convert.ToByte throw
			// FormatException.
			if (String.IsNullOrEmpty(value))
				throw new ArgumentNullException(nameof(value));
			var length = value.Length;
			if (value.Length % 2 != 0)
				throw new ArgumentException(nameof(value));
			var result = new Byte[length / 2];
			// Reads two characters per byte, so "0AFF" gives {0x0A, 0xFF}; lower-case digits are
			// accepted too.
			for (var i = 0; i < length; i += 2)
				result[i / 2] = Convert.ToByte(value.Substring(i, 2), 16);
			return result;
		}

		public static void CopyStream(Stream source, Stream target)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (target == null)
				throw new ArgumentNullException(nameof(target));
			var buffer = new Byte[4096];
			var size = 0;
			// Copies from both streams' current positions until Read returns 0; neither stream is
			// rewound, flushed or closed.
			while ((size = source.Read(buffer, 0, 4096)) > 0)
				target.Write(buffer, 0, size);
		}

		public static void EnsureDirectory(String directory)
		{
			// CreateDirectory also creates any missing parent folders.
			if (!Directory.Exists(directory))
				Directory.CreateDirectory(directory);
		}

		public static String FormatPath(params String[] args)
		{
			if (args == null)
				throw new ArgumentNullException(nameof(args));
			var result = new StringBuilder();
			var invalidChars = Path.GetInvalidFileNameChars();
			for (var i = 0; i < args.Length; i++)
			{
				var arg = args[i];
				// Any null or empty segment aborts the whole join.
				if (String.IsNullOrEmpty(arg))
					throw new ArgumentNullException(nameof(arg));
				if (invalidChars.All(x => arg.IndexOf(x) >= 0))
					throw new ArgumentException(nameof(arg));

				// Every forward slash inside a segment is removed, not converted, so ("a", "b/c")
				// gives "a\bc" on Windows; the separator goes only between segments.
				result.Append(arg.Replace("/", null));
				if (i < args.Length - 1)
					result.Append(Path.DirectorySeparatorChar);
			}
			return result.ToString();
		}

		public static Boolean IsFileNameValid(String fileName)
		{
			// Empty input throws rather than returning false.
			if (String.IsNullOrEmpty(fileName))
				throw new ArgumentException(nameof(fileName));
			return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1;
		}

		public static Boolean IsPathValid(String path)
		{
			if (String.IsNullOrEmpty(path))
				throw new ArgumentException(nameof(path));
			return path.IndexOfAny(Path.GetInvalidPathChars()) == -1;
		}

		/// <summary>
		/// Gets the assembly path.
		/// </summary>
		public static String GetAssemblyPath()
		{
			if (_assemblyPath == null)
				_assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			return _assemblyPath;
		}

		/// <summary>
		/// Gets the assembly version.
		/// </summary>
		public static Version GetAssemblyVersion()
		{
			return _assemblyVersion ?? (_assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version);
		}

		/// <summary>
		/// Gets the assembly file version.
		/// </summary>
		public static System.Diagnostics.FileVersionInfo GetAssemblyFileVersion()
		{
			return _assemblyFileVersion ?? (_assemblyFileVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location));
		}

		/// <summary>
		/// Gets the assembly version as string.
		/// </summary>
		public static String GetAssemblyVersionString()
		{
			if (_assemblyVersionString == null)
			{
				var version = GetAssemblyVersion();
				var assemblyFileVersion = GetAssemblyFileVersion();
				// Treats Build as days after the base date and Revision as two-second steps after
				// midnight; for example Build 3 and Revision 1800 give three days after the base
				// date plus one hour.
				var buildDate = new DateTime(2000, 1, 1).AddDays(version.Build);
				var revisionDate = buildDate.AddSeconds(version.Revision * 2);
				// The text is the file version, then the full assembly version, then that derived
				// timestamp in the current culture's format.
				_assemblyVersionString = String.Format("{0}, Build {1} ({2})", assemblyFileVersion.FileVersion, version, revisionDate);
			}
			return _assemblyVersionString;
		}

		/// <summary>
		/// Gets the assembly title.
		/// </summary>
		public static String GetAssemblyTitle()
		{
			if (_assemblyTitle == null)
			{
				var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
				if (attributes.Length > 0)
				{
					var titleAttribute = (AssemblyTitleAttribute) attributes[0];
					if (!String.IsNullOrEmpty(titleAttribute.Title))
						_assemblyTitle = titleAttribute.Title;
					else
						_assemblyTitle = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
					// Appends " WO" for workflow mode 0, " VCN" for mode 1 and nothing otherwise;
					// because the result is cached, a later change to the setting is not
					// reflected.
					_assemblyTitle += Properties.Settings.Default.WorkflowMode == 0 ? " WO" : Properties.Settings.Default.WorkflowMode == 1 ? " VCN" : String.Empty;
				}
			}
			return _assemblyTitle;
		}

		/// <summary>
		/// Gets the assembly description.
		/// </summary>
		public static String GetAssemblyDescription()
		{
			if (_assemblyDescription == null)
			{
				var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
				if (attributes.Length > 0)
				{
					var descriptionAttribute = (AssemblyDescriptionAttribute) attributes[0];
					_assemblyDescription = descriptionAttribute.Description;
				}
			}
			return _assemblyDescription;
		}

		/// <summary>
		/// Gets the assembly product.
		/// </summary>
		public static String GetAssemblyProduct()
		{
			if (_assemblyProduct == null)
			{
				var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
				if (attributes.Length > 0)
				{
					var productAttribute = (AssemblyProductAttribute) attributes[0];
					_assemblyProduct = productAttribute.Product;
				}
			}
			return _assemblyProduct;
		}

		/// <summary>
		/// Gets the assembly copyright.
		/// </summary>
		public static String GetAssemblyCopyright()
		{
			if (_assemblyCopyright == null)
			{
				var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
				if (attributes.Length > 0)
				{
					var copyrightAttribute = (AssemblyCopyrightAttribute) attributes[0];
					_assemblyCopyright = copyrightAttribute.Copyright;
				}
			}
			return _assemblyCopyright;
		}

		/// <summary>
		/// Gets the assembly company.
		/// </summary>
		public static String GetAssemblyCompany()
		{
			if (_assemblyCompany == null)
			{
				var attributes = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
				if (attributes.Length > 0)
				{
					var companyAttribute = (AssemblyCompanyAttribute) attributes[0];
					_assemblyCompany = companyAttribute.Company;
				}
			}
			return _assemblyCompany;
		}

		[SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.UnmanagedCode)]
		public static Boolean ProcessAppEvents()
		{
			var frame = new DispatcherFrame();
			// The exit callback is queued at Background priority, so the nested frame first runs
			// every pending item of higher priority, such as input and rendering, and then ends.
			Dispatcher.CurrentDispatcher.BeginInvoke(DispatcherPriority.Background, new DispatcherOperationCallback(ProcessAppEventsExitFrame), frame);
			Dispatcher.PushFrame(frame);
			// False means the application shut down while the queued work ran.
			return Application.Current != null;
		}

		private static Object ProcessAppEventsExitFrame(Object frame)
		{
			((DispatcherFrame) frame).Continue = false;
			return null;
		}

		public static T GetVisualParent<T>(DependencyObject element) where T : DependencyObject
		{
			// Returns the element itself if it is already a T, otherwise the nearest visual
			// ancestor of that type, or null when none exists or the input is null.
			while (element != null && !(element is T))
				element = VisualTreeHelper.GetParent(element);
			return (T) element;
		}

		public static String FormatErrorMessage(Exception ex)
		{
			if (ex == null)
				throw new ArgumentNullException(nameof(ex));
			var message = ex.Message;
			// Walks inward through the chain; the first Win32Exception's message wins, otherwise
			// the innermost exception's message is used.
			for (var innerException = ex; innerException != null; innerException = innerException.InnerException)
			{
				if (innerException is Win32Exception)
				{
					message = innerException.Message;
					break;
				}
				message = innerException.Message;
			}
			// The resource format receives that message and the full text of the outer exception,
			// stack traces included.
			return String.Format(Properties.Resources.ErrorDetails, message, ex.ToString());
		}

		/// <summary>
		/// Puts the caller's text, a space, then the formatted error details.
		/// </summary>
		public static String FormatErrorMessage(String message, Exception ex) => String.Format("{0} {1}", message, FormatErrorMessage(ex));

		/// <summary>
		/// The upper bound of Random.Next is exclusive, so ids range from 128 to 16383.
		/// </summary>
		public static Int32 NewSid() => _random.Next(128, 16384);

		/// <summary>
		/// Ranges from 1 to 16677214, since the upper bound is exclusive.
		/// </summary>
		public static Int32 NewSidExt() => _random.Next(1, 16677215);

		public static String ConvertPhiToString(Int32 phi)
		{
			var result = new Char[8];
			result[7] = '\0';
			const String base28 = "0123456789ABCDEFGHKLMNPRSTUX";
			// Writes seven base-28 digits from the right, index 6 down to 0; phi 29 gives
			// "0000011", and every non-negative Int32 fits because 28 to the seventh power exceeds
			// Int32.MaxValue.
			for (var i = 0; i < 7; i++)
			{
				// A negative phi gives a negative remainder, which throws
				// IndexOutOfRangeException.
				result[(8 - i) - 2] = base28[phi % 28];
				phi /= 28;
			}
			// Only the first seven characters are returned, so the terminator at index 7 is
			// dropped.
			return new String(result, 0, 7);
		}

		public static Task TryContinueWith(this Task source, Action<Task> continuationAction)
		{
			// Forwards to ContinueWith unchanged, so the continuation runs whether the source
			// completed, faulted or was cancelled, and its own exceptions end up in the returned
			// task.
			return source.ContinueWith(continuationAction);
		}

		public static Task TryContinueWith(this Task source, Action<Task> continuationAction, TaskScheduler scheduler)
		{
			// Same as above, but the continuation runs on the given scheduler, for example one
			// taken from the UI synchronization context.
			return source.ContinueWith(continuationAction, scheduler);
		}

		public static Task TryContinueWith<TResult>(this Task<TResult> source, Action<Task<TResult>> continuationAction, TaskScheduler scheduler)
		{
			// Typed form for Task of TResult, giving the continuation access to the source's
			// Result.
			return source.ContinueWith(continuationAction, scheduler);
		}
	}
}
