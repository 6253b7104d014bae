using System.IO;
using System.Runtime.Serialization.Formatters.Binary;

namespace SmartIntego
{
    /// <summary>Provides automatic serialization and deserialization operations for ProjectConfig class.</summary>
    internal static class ProjectConfigSerializer
    {
        /// <summary>Serializes the specified ProjectConfig instance.</summary>
        /// <param name="stream">The structure designed to transfer and store data.</param>
        /// <param name="projectConfig">The ProjectConfig object that contains information about a project.</param>
        internal static void Serialize(Stream stream, ProjectConfig projectConfig)
        {
            // No binder is set when writing, so the stream records the actual types' names. On
            // reading they are resolved through ProjectSerializationBinder.
            var binaryFormatter = new BinaryFormatter();
            binaryFormatter.Serialize(stream, projectConfig);
        }

        /// <summary>Deserializes the specified ProjectConfig instance.</summary>
        /// <param name="stream">The structure designed to transfer and store data.</param>
        /// <returns>The resulting ProjectConfig instance.</returns>
        internal static ProjectConfig Deserialize(Stream stream)
        {
            var binaryFormatter = new BinaryFormatter { Binder = new ProjectSerializationBinder() };
            // The cast throws InvalidCastException if the stream's root object is not a
            // ProjectConfig.
            return (ProjectConfig)binaryFormatter.Deserialize(stream);
        }
    }
}
