/*
 * Saves and loads a project as a password-encrypted stream. The plaintext is a two-byte signature,
 * then a two-byte format version, then the BinaryFormatter object graph, and the whole plaintext
 * is AES-encrypted using the password converted to a string. Loading decrypts, checks the
 * signature and version, deserializes, and passes the stored version to ProjectConverter.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;

namespace SmartIntego
{
    [System.Diagnostics.DebuggerStepThrough]
    internal static class ProjectSerializer
    {
        internal static void Serialize(Stream stream, ProjectContent projectItems, SecureString password)
        {
            if (projectItems == null) throw new System.ArgumentNullException("projectItems");
            using (var plain = new MemoryStream())
            {
                var packet = System.BitConverter.GetBytes(ProjectContent.Signature); // 2
                plain.Write(packet, 0, packet.Length);

                packet = System.BitConverter.GetBytes(ProjectContent.Version); // 2
                plain.Write(packet, 0, packet.Length);

                var formatter = new BinaryFormatter();
                formatter.Serialize(plain, projectItems);

                // The buffer is rewound so the encryptor reads from the signature onward.
                plain.Position = 0;
                Encryptor.EncryptWithAes(plain, stream, Utilities.ConvertToString(password));
            }
        }

        internal static ProjectContent Deserialize(Stream stream, SecureString password)
        {
            using (var plain = new MemoryStream())
            {
                Encryptor.DecryptWithAes(stream, plain, Utilities.ConvertToString(password));
                // The buffer is rewound so the header reads start at the first decrypted byte.
                plain.Position = 0;

                var buffer = new byte[2];
                plain.Read(buffer, 0, buffer.Length);
                var signature = System.BitConverter.ToUInt16(buffer, 0);
                if (signature != ProjectContent.Signature) throw new InvalidDataException("Signature does not match.");

                plain.Read(buffer, 0, buffer.Length);
                var version = System.BitConverter.ToUInt16(buffer, 0);
                // Equal or older versions are accepted, and older ones are upgraded by the
                // converter using this stored value.
                if (version > ProjectContent.Version) throw new InvalidDataException("Version is higher then current.");

                // Serialized type names are resolved through ProjectSerializationBinder.
                var formatter = new BinaryFormatter { Binder = new ProjectSerializationBinder() };
                return ProjectConverter.Convert((ProjectContent)formatter.Deserialize(plain), version);
            }
        }
    }
}
