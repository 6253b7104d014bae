/*
 * Command-line tool that works on one named project inside a working directory, with three steps.
 * It can create an RSA key pair, create a random secret key and wrap it with a second RSA public
 * key, or AES-encrypt a card configuration XML with a secret key it unwraps using the stored
 * private key. Main sets the process error mode and catches failures, and Run parses the two
 * arguments and dispatches on the option. The /gs and /ec steps need the .dat file that /gp
 * writes, so /gp must run first, and each also needs an XML input this tool does not produce. Keys
 * are kept as base64 XML, and the local copies are wrapped with Windows DPAPI for the current
 * user.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace SIVCNCrypt
{
    internal class Program
    {
        /// <summary>
        /// Entropy passed to every DPAPI Protect and Unprotect call here; unprotecting works only
        /// with the same bytes used when protecting, and UnprotectKeyFile also uses them as the AES
        /// password in its fallback.
        /// </summary>
        private static readonly byte[] _entropy = { 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// Any exception thrown by Run is caught here and printed in red; the UnhandledException
        /// handler reports exceptions that reach the runtime without passing through this catch.
        /// </summary>
        private static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException +=
                (s, e) => ConsoleWriteLine(ConsoleColor.Red, "[Error]: {0}", e.ExceptionObject);
            try
            {
                // SetErrorMode returns the previous mode, so this call exists to read the current
                // flags, which the next call then keeps.
                NativeMethods.ErrorModes oldMode = NativeMethods.SetErrorMode(
                    NativeMethods.ErrorModes.SYSTEM_DEFAULT);

                // Adds the flags that stop Windows from showing critical-error, open-file and
                // general-protection-fault message boxes, so such failures do not block waiting
                // for a user to close a dialog.
                NativeMethods.SetErrorMode(oldMode |
                    NativeMethods.ErrorModes.SEM_FAILCRITICALERRORS |
                    NativeMethods.ErrorModes.SEM_NOOPENFILEERRORBOX |
                    NativeMethods.ErrorModes.SEM_NOGPFAULTERRORBOX);

                Run(args);
            }
            catch (Exception ex)
            {
                ConsoleWriteLine(ConsoleColor.Red, "[Error]: {0}", ex);
            }
        }

        /// <summary>
        /// Expects exactly two arguments: an option of the form /xx:&lt;project&gt; and a working
        /// directory. Any other count prints the usage text and returns without touching the file
        /// system.
        /// </summary>
        private static void Run(string[] args)
        {
            Console.WriteLine("SmartIntego Wireless Online Crypt Utility {0}", GetAssemblyVersionString());
            Console.WriteLine("Copyright © BraraTo Technologies GmbH 2016-2019. All rights reserved.\r\n");

            if (args.Length != 2)
            {
                // Generate kPublicKey for demoProject, save to demoProject-SIWOPublicKey1.xml
                // SIWOCrypt.exe /gp:"demoProject" C:\SIWOKeys
                // Generate kSecretKey1 for demoProject, save to demoProject-SIWOSecretKey1.xml
                // SIWOCrypt.exe /gs:"demoProject" C:\SIWOKeys
                // Encrypt demoProject-SIWOCardConfig.xml
                // SIWOCrypt.exe /ec:"demoProject" C:\SIWOKeys

                Console.WriteLine("Syntax:\t\tSIWOCrypt.exe <options> <working directory>\r\n");
                Console.WriteLine("Description:\tEncrypts and decrypts configuration files for SmartIntego Wireless Online.\r\n");
                Console.WriteLine("Switches:\r\n");
                Console.WriteLine("  /gp:<project name>\t\tGenerates public key 1 and save it in <project name>-SIWOPublicKey1.xml file\r\n");
                Console.WriteLine("  /gs:<project name>\t\tGenerates secret key 1 and save it in <project name>-SIWOSecretKey1.xml file\r\n");
                Console.WriteLine("  /ec:<project name>\t\tEncrypt card configuration <project name>-SIWOCardConfig.xml file\r\n");
                Console.WriteLine("Examples:\r\n");
                Console.WriteLine("  SIWOCrypt.exe /gp:\"Demo project\" C:\\SIWOKeys");
                Console.WriteLine("  SIWOCrypt.exe /gs:\"Demo project\" C:\\SIWOKeys");
                Console.WriteLine("  SIWOCrypt.exe /ec:\"Demo project\" C:\\SIWOKeys");
                return;
            }

            // The backslash is appended so file names can be concatenated directly. The directory
            // is created before the option is checked, so even an invalid option leaves it in
            // place.
            string directory = args[1] + "\\";
            SmartIntego.Utilities.EnsureDirectory(directory);

            // Splitting on ':' with empty parts removed must give exactly two parts. '/gp:Demo
            // project' gives '/gp' and 'Demo project'; '/gp:' gives one part and '/gp:a:b' gives
            // three, and both throw. This means a project name that contains ':' is rejected.
            string[] tokens = args[0].Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length != 2)
                throw new InvalidOperationException(
                    String.Format("Invalid option syntax - {0}.", args[0]));

            string option = tokens[0];
            string project = tokens[1];
            // Prefix shared by every project file name; for example, directory 'C:\Keys' and
            // project 'Demo' give 'C:\Keys\Demo-'.
            string directoryProject = directory + project + "-";

            ConsoleWriteLine(ConsoleColor.White, "Working directory: '{0}'", directory);

            // The option is lower-cased, so '/GP' and '/gp' select the same case, while the
            // project name keeps its case.
            switch (option.ToLower())
            {
                case "/gp": // public key 1
                    // create only if it doesn't yet exist
                    ConsoleWrite(ConsoleColor.White, "Create '{0}-SIWOPublicKey1.xml' file: ", project);
                    // Whether to skip is decided only by the protected .dat file, not by the .xml
                    // file the message names.
                    if (File.Exists(directoryProject + "SIWOPublicKey1.dat"))
                    {
                        ConsoleWriteLine(ConsoleColor.Yellow,
                            "[Warning]: The public key 1 for '{0}' project is already created.", project);
                    }
                    else
                    {
                        // A new RSA key pair. The .xml file receives only its public part
                        // (Exponent and Modulus, under root RsaKey1). The full private key goes
                        // DPAPI-protected into the .dat file, which /gs and /ec require and /ec
                        // loads.
                        var rskey1 = SmartIntego.Encryptor.CreatePrivateRsaKey();
                        SaveRKey(directoryProject + "SIWOPublicKey1.xml", "RsaKey1", rskey1);
                        SaveRKeyProtected(directoryProject + "SIWOPublicKey1.dat", rskey1);
                        ConsoleWriteLine(ConsoleColor.Green, "[Done]");
                    }
                    break;

                case "/gs": // secret key 1
                    ConsoleWrite(ConsoleColor.White, "Create '{0}-SIWOSecretKey1.xml' file: ", project);

                    // Both inputs are checked before the skip test, so a missing .dat file or
                    // public key 2 file throws even when secret key 1 already exists.
                    if (!File.Exists(directoryProject + "SIWOPublicKey1.dat"))
                        throw new InvalidOperationException("Please use /gp option first to generate public key 1.");

                    if (!File.Exists(directoryProject + "SIWOPublicKey2.xml"))
                        throw new InvalidOperationException(
                            String.Format("Please use SmartIntego application to get secret key 1 " +
                                "('{0}-SIWOPublicKey2.xml' file).", project));

                    if (File.Exists(directoryProject + "SIWOSecretKey1.dat"))
                    {
                        ConsoleWriteLine(ConsoleColor.Yellow,
                            "[Warning]: The secret key 1 for '{0}' project is already created.", project);
                    }
                    else
                    {
                        // prepare secret key 1
                        var skey1 = SmartIntego.Encryptor.GenerateRandom(32);
                        // rsaPublic defaults to true, so only Exponent and Modulus are read from
                        // the root RsaKey2; the random bytes are then RSA-encrypted under this key
                        // with PKCS#1 v1.5 padding and written as base64 under root SKey1.
                        var rsaPublicKeyKey2 = LoadRKey(directoryProject + "SIWOPublicKey2.xml", "RsaKey2");

                        // save secret key 1
                        SaveSKey(directoryProject + "SIWOSecretKey1.xml", "SKey1",
                            SmartIntego.Encryptor.EncryptWithRsa(rsaPublicKeyKey2, skey1));
                        // The local copy holds the unencrypted key bytes, wrapped by DPAPI under
                        // root SKey rather than SKey1.
                        SaveSKeyProtected(directoryProject + "SIWOSecretKey1.dat", skey1);

                        ConsoleWriteLine(ConsoleColor.Green, "[Done]");
                    }
                    break;

                case "/ec": // encrypt card configuration
                    ConsoleWrite(ConsoleColor.White, "Encrypt '{0}-SIWOCardConfig.xml' file: ", project);

                    // All three inputs are checked before any is read: the plain configuration,
                    // the .dat from /gp, and the secret key 2 file, which holds a key encrypted
                    // for public key 1.
                    if (!File.Exists(directoryProject + "SIWOCardConfig-Plain.xml"))
                        throw new InvalidOperationException(
                            String.Format("'{0}-SIWOCardConfig-Plain.xml' input file is missing.", project));

                    if (!File.Exists(directoryProject + "SIWOPublicKey1.dat"))
                        throw new InvalidOperationException("Please use /gp option first to generate public key 1.");

                    if (!File.Exists(directoryProject + "SIWOSecretKey2.xml"))
                        throw new InvalidOperationException(
                            String.Format("Please use SmartIntego application to get secret key 2 " +
                            "('{0}-SIWOSecretKey2.xml' file).", project));

                    // prepare secret key 2
                    var rskeyKey1 = LoadRKeyProtected(directoryProject + "SIWOPublicKey1.dat");
                    // Secret key 2 arrives RSA-encrypted for public key 1, so it is decrypted with
                    // the private key that LoadRKeyProtected has just unwrapped from the .dat
                    // file.
                    var skey2Encrypted = LoadSKey(directoryProject + "SIWOSecretKey2.xml", "SKey2");
                    var skey2 = SmartIntego.Encryptor.DecryptWithRsa(rskeyKey1, skey2Encrypted);

                    // encrypt card configuration
                    var xplain = XElement.Load(directoryProject + "SIWOCardConfig-Plain.xml");
                    // Any root other than CardConfig throws before anything is written.
                    if (xplain.Name != "CardConfig")
                        throw new XmlException("The 'CardConfig' element expected.");

                    // The whole element, root included, is serialized without indentation and
                    // UTF-8 encoded. It is then AES-encrypted with secret key 2, which
                    // EncryptWithAes uses as password bytes for its key derivation.
                    byte[] encrypted = SmartIntego.Encryptor.EncryptWithAes(Encoding.UTF8.GetBytes(
                        xplain.ToString(SaveOptions.DisableFormatting)), skey2);
                    // Setting Value replaces all child content of the root with the base64
                    // ciphertext but keeps the root name and its attributes. The output file is
                    // therefore a CardConfig element wrapping the encrypted form of its former
                    // content.
                    xplain.Value = Convert.ToBase64String(encrypted);
                    xplain.Save(directoryProject + "SIWOCardConfig.xml");
                    ConsoleWriteLine(ConsoleColor.Green, "[Done]");
                    break;

                default:
                    // An unknown option only prints an error and returns normally, unlike the
                    // syntax errors above, which throw to Main.
                    ConsoleWriteLine(ConsoleColor.Red, "[Error]: invalid option - \"{0}\".", args[0]);
                    break;
            }
        }

        #region Private methods

        /// <summary>
        /// Writes the key as an &lt;SKey&gt; element into memory and stores only the
        /// DPAPI-protected bytes with CurrentUser scope, so only the same Windows user can read it
        /// back through UnprotectKeyFile.
        /// </summary>
        private static void SaveSKeyProtected(string fileName, byte[] skey1)
        {
            using (var stream = new MemoryStream())
            {
                SaveSKey(stream, "SKey", skey1);
                File.WriteAllBytes(fileName, ProtectedData.Protect(stream.ToArray(), _entropy,
                    DataProtectionScope.CurrentUser));
            }
        }

        /// <summary>
        /// Reverse of SaveSKeyProtected: unwraps the file bytes, then expects root SKey.
        /// </summary>
        private static byte[] LoadSKeyProtected(string fileName)
        {
            using (var stream = new MemoryStream(UnprotectKeyFile(File.ReadAllBytes(fileName))))
            {
                return LoadSKey(stream, "SKey");
            }
        }

        /// <summary>
        /// Like SaveSKeyProtected, but for a full RSA private key, written with all eight
        /// parameters under root RsaKey.
        /// </summary>
        private static void SaveRKeyProtected(string fileName, RSAParameters rkey1)
        {
            using (var stream = new MemoryStream())
            {
                SaveRKey(stream, "RsaKey", rkey1, rsaPublic: false);
                File.WriteAllBytes(fileName, ProtectedData.Protect(stream.ToArray(), _entropy,
                    DataProtectionScope.CurrentUser));
            }
        }

        /// <summary>
        /// Reverse of SaveRKeyProtected; rsaPublic false makes LoadRKey require D, DP, DQ,
        /// InverseQ, P and Q as well as Exponent and Modulus.
        /// </summary>
        private static RSAParameters LoadRKeyProtected(string fileName)
        {
            using (var stream = new MemoryStream(UnprotectKeyFile(File.ReadAllBytes(fileName))))
            {
                return LoadRKey(stream, "RsaKey", rsaPublic: false);
            }
        }

        /// <summary>
        /// DPAPI is tried first. If it throws CryptographicException, the bytes are decrypted with
        /// DecryptWithAes using _entropy as password instead, and any exception from that path goes
        /// to the caller.
        /// </summary>
        private static byte[] UnprotectKeyFile(byte[] data)
        {
            try
            {
                return ProtectedData.Unprotect(data, _entropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // files written by earlier versions
                return SmartIntego.Encryptor.DecryptWithAes(data, _entropy);
            }
        }

        /// <summary>
        /// FileMode.Create overwrites an existing file of the same name.
        /// </summary>
        private static void SaveSKey(string fileName, string sKeyName, byte[] sKey)
        {
            using (var stream = new FileStream(fileName, FileMode.Create))
            {
                SaveSKey(stream, sKeyName, sKey);
            }
        }

        /// <summary>
        /// Writes one element whose text is the base64 of the key; for example, the bytes 01 02 03
        /// become 'AQID'.
        /// </summary>
        private static void SaveSKey(Stream stream, string sKeyName, byte[] sKey)
        {
            var xskey = new XElement(sKeyName, Convert.ToBase64String(sKey));
            xskey.Save(stream);
        }

        private static void SaveRKey(string fileName, string rsaKeyName,
            RSAParameters rsaKey, bool rsaPublic = true)
        {
            using (var stream = new FileStream(fileName, FileMode.Create))
            {
                SaveRKey(stream, rsaKeyName, rsaKey, rsaPublic);
            }
        }

        /// <summary>
        /// The public form holds Exponent and Modulus only, and the private form adds D, DP, DQ,
        /// InverseQ, P and Q. Convert.ToBase64String throws on a null array, so a private save
        /// needs a key exported with its private parameters.
        /// </summary>
        private static void SaveRKey(Stream stream, string rsaKeyName,
            RSAParameters rsaKey, bool rsaPublic = true)
        {
            var xrkey = (rsaPublic) ?
                new XElement(rsaKeyName,
                    new XElement("Exponent", Convert.ToBase64String(rsaKey.Exponent)),
                    new XElement("Modulus", Convert.ToBase64String(rsaKey.Modulus)))
            :
                // private key
                new XElement(rsaKeyName,
                    new XElement("D", Convert.ToBase64String(rsaKey.D)),
                    new XElement("DP", Convert.ToBase64String(rsaKey.DP)),
                    new XElement("DQ", Convert.ToBase64String(rsaKey.DQ)),
                    new XElement("Exponent", Convert.ToBase64String(rsaKey.Exponent)),
                    new XElement("InverseQ", Convert.ToBase64String(rsaKey.InverseQ)),
                    new XElement("Modulus", Convert.ToBase64String(rsaKey.Modulus)),
                    new XElement("P", Convert.ToBase64String(rsaKey.P)),
                    new XElement("Q", Convert.ToBase64String(rsaKey.Q)));
            xrkey.Save(stream);
        }

        /// <summary>
        /// FileMode.Open throws if the file does not exist.
        /// </summary>
        private static byte[] LoadSKey(string fileName, string sKeyName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open))
            {
                return LoadSKey(stream, sKeyName);
            }
        }

        /// <summary>
        /// The root name must equal sKeyName exactly, or an XmlException is thrown. Its whole text
        /// is decoded, and text that is not valid base64 throws FormatException.
        /// </summary>
        private static byte[] LoadSKey(Stream stream, string sKeyName)
        {
            var xskey = XElement.Load(stream);
            if (xskey.Name != sKeyName)
                throw new XmlException(
                    String.Format("The '{0}' element expected.", sKeyName));

            return Convert.FromBase64String(xskey.Value);
        }

        private static RSAParameters LoadRKey(string fileName, string rsaKeyName, bool rsaPublic = true)
        {
            using (var stream = new FileStream(fileName, FileMode.Open))
            {
                return LoadRKey(stream, rsaKeyName, rsaPublic);
            }
        }

        /// <summary>
        /// After the root-name check, Exponent and Modulus are always read, and the six private
        /// parameters only when rsaPublic is false. A missing child throws an XmlException naming
        /// it, and extra children are ignored, so a private key file also loads as a public key.
        /// </summary>
        private static RSAParameters LoadRKey(Stream stream, string rsaKeyName, bool rsaPublic = true)
        {
            var xrkey = XElement.Load(stream);
            if (xrkey.Name != rsaKeyName)
                throw new XmlException(
                    String.Format("The '{0}' element expected.", rsaKeyName));

            RSAParameters rkey = new RSAParameters(); ;
            var xexponent = xrkey.Element("Exponent");
            if (xexponent == null)
                throw new XmlException("The 'Exponent' element expected.");
            rkey.Exponent = Convert.FromBase64String(xexponent.Value);

            var xmodulus = xrkey.Element("Modulus");
            if (xmodulus == null)
                throw new XmlException("The 'Modulus' element expected.");
            rkey.Modulus = Convert.FromBase64String(xmodulus.Value);

            if (!rsaPublic)
            {
                // private key
                var xd = xrkey.Element("D");
                if (xd == null)
                    throw new XmlException("The 'D' element expected.");
                rkey.D = Convert.FromBase64String(xd.Value);

                var xdp = xrkey.Element("DP");
                if (xdp == null)
                    throw new XmlException("The 'DP' element expected.");
                rkey.DP = Convert.FromBase64String(xdp.Value);

                var xdq = xrkey.Element("DQ");
                if (xdq == null)
                    throw new XmlException("The 'DQ' element expected.");
                rkey.DQ = Convert.FromBase64String(xdq.Value);

                var xinverseQ = xrkey.Element("InverseQ");
                if (xinverseQ == null)
                    throw new XmlException("The 'InverseQ' element expected.");
                rkey.InverseQ = Convert.FromBase64String(xinverseQ.Value);

                var xp = xrkey.Element("P");
                if (xp == null)
                    throw new XmlException("The 'P' element expected.");
                rkey.P = Convert.FromBase64String(xp.Value);

                var xq = xrkey.Element("Q");
                if (xq == null)
                    throw new XmlException("The 'Q' element expected.");
                rkey.Q = Convert.FromBase64String(xq.Value);
            }

            return rkey;
        }

        /// <summary>
        /// Builds 'FileVersion, Build AssemblyVersion (date)', where the date comes from the
        /// assembly version's Build and Revision numbers.
        /// </summary>
        private static string GetAssemblyVersionString()
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            var executingAssemblyVersion = executingAssembly.GetName().Version;
            var executingAssemblyVersionInfo = FileVersionInfo.GetVersionInfo(executingAssembly.Location);

            DateTime buildDate = new DateTime(2000, 1, 1);
            // Build is added as days after 1 Jan 2000 and Revision times two as seconds; for
            // example, Revision 21600 adds 43200 seconds, which gives 12:00 on that day.
            buildDate = buildDate.AddDays(executingAssemblyVersion.Build);
            // NOTE: This approch will not work if daylight saving time has changed since the time the assembly is built.
            buildDate = buildDate.AddSeconds(executingAssemblyVersion.Revision * 2);

            return String.Format("{0}, Build {1} ({2})",
                executingAssemblyVersionInfo.FileVersion, executingAssemblyVersion, buildDate);
        }

        /// <summary>
        /// Resets the colour to Gray after writing, not to whatever colour was set before the call.
        /// </summary>
        private static void ConsoleWrite(ConsoleColor color, string format, params object[] args)
        {
            Console.ForegroundColor = color;
            Console.Write(format, args);
            Console.ForegroundColor = ConsoleColor.Gray;
        }

        /// <summary>
        /// Line-ending counterpart of ConsoleWrite, with the same reset to Gray.
        /// </summary>
        private static void ConsoleWriteLine(ConsoleColor color, string format, params object[] args)
        {
            Console.ForegroundColor = color;
            Console.WriteLine(format, args);
            Console.ForegroundColor = ConsoleColor.Gray;
        }
        #endregion Private methods
    }
}
