/*
 * Static helpers used by the application: hex conversion of byte arrays, stream copying, directory
 * and path checks, path joining, lookups of the executing assembly's location, version and
 * attributes, and exception message formatting. The assembly getters cache a found value in the
 * private static fields on first call, and App uses them for its startup log line and error
 * caption. FormatPath, IsFileNameValid and IsPathValid throw on null or empty input instead of
 * returning a result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using VelviRio.Properties;

namespace VelviRio
{
    static class Utilities
    {
        /// <summary>
        /// Lazy caches for the Get methods below; each stays null until its getter finds a value,
        /// and for the attribute getters it stays null when the attribute is absent, so the
        /// reflection repeats on every call.
        /// </summary>
        private static string _assemblyPath;
        private static Version _assemblyVersion;
        private static FileVersionInfo _assemblyFileVersion;
        private static string _assemblyVersionString;
        private static string _assemblyTitle;
        private static string _assemblyDescription;
        private static string _assemblyProduct;
        private static string _assemblyCopyright;
        private static string _assemblyCompany;


        /// <summary>
        /// Writes each byte as two uppercase hex digits, so {0x0A, 0xFF} becomes "0AFF" and an
        /// empty array gives an empty string; ConvertFromHexString reads this back.
        /// </summary>
        public static string ConvertToHexString(byte[] value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            var builder = new StringBuilder(value.Length * 2);
            foreach(byte b in value)
            {
                builder.AppendFormat("{0:X2}", b);
            }
            return builder.ToString();
        }


        /// <summary>
        /// Reverses ConvertToHexString; both upper and lower case digits parse, "0aff" gives
        /// {0x0A, 0xFF}, and an empty string gives an empty array.
        /// </summary>
        public static byte[] ConvertFromHexString(string value)
        {
            if(value == null)
            {
                throw new ArgumentNullException("value");
            }
            int length = value.Length;
            // Each byte needs exactly two characters, so an odd length cannot map to whole bytes;
            // a non-hex pair such as "zz" makes Convert.ToByte throw a FormatException.
            if(value.Length % 2 != 0)
            {
                throw new ArgumentException("value");
            }

            var result = new byte[length / 2];
            for(int i = 0; i < length; i += 2)
            {
                result[i / 2] = Convert.ToByte(value.Substring(i, 2), 16);
            }
            return result;
        }


        public static void CopyStream(Stream source, Stream target)
        {
            if (source == null)
            {
                throw new ArgumentNullException("source");
            }
            if (target == null)
            {
                throw new ArgumentNullException("target");
            }

            // Copies from the source's current position in 4096-byte chunks until Read returns 0;
            // neither stream is rewound, flushed or closed here.
            var buffer = new byte[4096];
            int count = 0;
            while((count = source.Read(buffer, 0, 4096)) > 0)
            {
                target.Write(buffer, 0, count);
            }
        }


        public static void EnsureDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }


        public static string FormatPath(params string[] args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }

            var builder = new StringBuilder();
            char[] invalidFileChars = Path.GetInvalidFileNameChars();
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i];
                // A null or empty segment fails the whole call rather than being skipped.
                if (string.IsNullOrEmpty(arg))
                {
                    throw new ArgumentNullException("arg");
                }
                if (invalidFileChars.All(x => arg.IndexOf(x) >= 0))
                {
                    throw new ArgumentException("arg");
                }

                // Forward slashes are removed, not converted, so a segment "a/b" is appended as
                // "ab".
                builder.Append(arg.Replace("/", null));
                if (i < args.Length - 1)
                {
                    builder.Append(Path.DirectorySeparatorChar);
                }
            }

            return builder.ToString();
        }


        /// <summary>
        /// Returns true when none of Path.GetInvalidFileNameChars appears, so "a:b" fails on
        /// Windows; null or empty input throws instead of returning false.
        /// </summary>
        public static bool IsFileNameValid(string fileName)
        {
            if(string.IsNullOrEmpty(fileName))
            {
                throw new ArgumentException("fileName");
            }

            return fileName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1;
        }


        /// <summary>
        /// Same contract as IsFileNameValid but checks only the invalid-path set, so directory
        /// separators are accepted here.
        /// </summary>
        public static bool IsPathValid(string path)
        {
            if(string.IsNullOrEmpty(path))
            {
                throw new ArgumentException("path");
            }

            return path.IndexOfAny(Path.GetInvalidPathChars()) == -1;
        }


        /// <summary>
        /// Directory of the executing assembly, resolved once and then served from the cache.
        /// </summary>
        public static string GetAssemblyPath()
        {
            if(_assemblyPath == null)
            {
                _assemblyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            }

            return _assemblyPath;
        }


        public static Version GetAssemblyVersion()
        {
            return _assemblyVersion ?? (_assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version);
        }


        public static FileVersionInfo GetAssemblyFileVersion()
        {
            return _assemblyFileVersion ?? (_assemblyFileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location));
        }


        public static string GetAssemblyVersionString()
        {
            if (_assemblyVersionString == null)
            {
                var version = GetAssemblyVersion();
                var fileVersion = GetAssemblyFileVersion();

                DateTime buildVersionDate;
                DateTime baseDate = new DateTime(2000, 1, 1);
                baseDate = baseDate.AddDays(version.Build);
                buildVersionDate = baseDate.AddSeconds(version.Revision * 2);

                // The date is formatted with the thread's current culture, which App sets from the
                // Culture setting; since the string is cached, a later culture change does not
                // reformat it.
                _assemblyVersionString = string.Format("{0}, Build {1} ({2})", fileVersion.FileVersion, version, buildVersionDate);
            }

            return _assemblyVersionString;
        }


        public static string GetAssemblyTitle()
        {
            if(_assemblyTitle == null)
            {
                var attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                // With no AssemblyTitleAttribute the cache stays null and null is returned; an
                // empty title falls back to the assembly file name from CodeBase, without its
                // extension.
                if(attrs.Length != 0)
                {
                    var attr = (AssemblyTitleAttribute)attrs[0];
                    if(!string.IsNullOrEmpty(attr.Title))
                    {
                        _assemblyTitle = attr.Title;
                    }
                    else
                    {
                        _assemblyTitle = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
                    }
                }
            }

            return _assemblyTitle;
        }


        public static string GetAssemblyDescription()
        {
            if(_assemblyDescription == null)
            {
                object[] attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
                if (attrs.Length != 0)
                {
                    _assemblyDescription = ((AssemblyDescriptionAttribute)attrs[0]).Description;
                }
            }

            return _assemblyDescription;
        }


        public static string GetAssemblyProduct()
        {
            if(_assemblyProduct == null)
            {
                object[] attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
                if (attrs.Length != 0)
                {
                    _assemblyProduct = ((AssemblyProductAttribute)attrs[0]).Product;
                }
            }

            return _assemblyProduct;
        }


        public static string GetAssemblyCopyright()
        {
            if(_assemblyCopyright == null)
            {
                object[] attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false);
                if (attrs.Length != 0)
                {
                    _assemblyCopyright = ((AssemblyCopyrightAttribute)attrs[0]).Copyright;
                }
            }

            return _assemblyCopyright;
        }


        public static string GetAssemblyCompany()
        {
            if(_assemblyCompany == null)
            {
                object[] attrs = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
                if (attrs.Length != 0)
                {
                    _assemblyCompany = ((AssemblyCompanyAttribute)attrs[0]).Company;
                }
            }

            return _assemblyCompany;
        }


        public static string FormatErrorMessage(Exception ex)
        {
            if(ex == null)
            {
                throw new ArgumentNullException("ex");
            }

            string message = ex.Message;
            // Walks the InnerException chain and keeps the last, innermost message, so an
            // exception wrapping one whose message is "disk full" yields "disk full".
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                message = e.Message;
            }

            // The innermost message fills placeholder 0 of the ErrorDetails resource and the outer
            // exception's full text fills placeholder 1.
            return string.Format(Resources.ErrorDetails, message, ex);
        }


        public static string FormatErrorMessage(string message, Exception ex)
        {
            // Puts the caller's message in front of the formatted exception details, separated by
            // one space.
            return string.Format("{0} {1}", message, FormatErrorMessage(ex));
        }


    }
}
