using System.IO;
using System.IO.Compression;
using System.Security;

namespace SmartIntego
{
    /// <summary>
    /// The .ikp/.ikt package: a zip of the files in the project's temp folder, among them Config.dat,
    /// the project content encrypted under the project password.
    /// </summary>
    internal static class ProjectPackager
    {
        /// <summary>
        /// Extracts the package into tempDir, then reads Config.dat with the password (a wrong one
        /// throws, after the password hint file has been extracted).
        /// </summary>
        internal static ProjectContent Unpack(string file, string tempDir, SecureString pwd)
        {
            using (var archive = new ZipArchive(File.OpenRead(file), ZipArchiveMode.Read))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    using (Stream source = entry.Open())
                    using (Stream target = File.Create(Path.Combine(tempDir, Path.GetFileName(entry.FullName))))
                    {
                        Utilities.CopyStream(source, target);
                    }
                }
            }

            using (Stream stream = File.OpenRead(Path.Combine(tempDir, Names.ProjectFile)))
            {
                return ProjectSerializer.Deserialize(stream, pwd);
            }
        }

        /// <summary>
        /// Writes Config.dat into tempDir and packs every file of tempDir but the dump into the package.
        /// </summary>
        internal static void Pack(string file, string tempDir, ProjectContent content, SecureString pwd)
        {
            using (Stream stream = File.Create(Path.Combine(tempDir, Names.ProjectFile)))
            {
                ProjectSerializer.Serialize(stream, content, pwd);
            }

            using (var archive = new ZipArchive(File.Create(file), ZipArchiveMode.Create))
            {
                foreach (string fileName in Directory.GetFiles(tempDir))
                {
                    if (Path.GetFileName(fileName) == Names.ProjectFileDump) continue;

                    using (Stream source = File.OpenRead(fileName))
                    using (Stream target = archive.CreateEntry(Path.GetFileName(fileName)).Open())
                    {
                        Utilities.CopyStream(source, target);
                    }
                }
            }
        }
    }
}
