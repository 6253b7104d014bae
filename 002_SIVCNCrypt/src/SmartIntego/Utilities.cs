/*
 * Helpers for copying one stream into another and creating a directory when it is missing, used by
 * the encryption code and the command-line tool.
 */
using System;
using System.IO;

namespace SmartIntego
{
    /// <summary>
    /// Provides utilities methods.
    /// </summary>
    internal static class Utilities
    {
        internal static void CopyStream(Stream source, Stream target)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            if (target == null)
                throw new ArgumentNullException(nameof(target));

            byte[] buffer = new byte[4096];
            int read = 0;

            // Copies in chunks of up to 4096 bytes until Read returns 0; the target is neither
            // flushed nor closed here.
            while ((read = source.Read(buffer, 0, 4096)) > 0)
            {
                target.Write(buffer, 0, read);
            }
        }

        internal static void EnsureDirectory(string directory)
        {
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
