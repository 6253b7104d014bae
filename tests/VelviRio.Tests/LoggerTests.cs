/*
 * Checks that after TryCreate fails on a folder path, a later Write does not throw; Dispose
 * releases the log opened by Create before its folder is deleted.
 */
using System.IO;
using SmartIntego;
using Xunit;

namespace VelviRio.Tests
{
    public class LoggerTests
    {
        [Fact]
        public void WritesAreSkippedOnceReopeningTheLogFails()
        {
            var directory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            Logger.Log.Create(Path.Combine(directory, "user.log"));

            Assert.False(Logger.Log.TryCreate(directory));
            Logger.Log.Write(Verbosity.Error, "after");

            Logger.Log.Dispose();
            Directory.Delete(directory, true);
        }
    }
}
