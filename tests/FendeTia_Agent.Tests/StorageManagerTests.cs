/*
 * Checks, on the shared StorageManager instance, that GetSubFolder creates and returns a folder
 * directly under WorkFolderPath, and that Delete then removes the work folder itself.
 */
using System.IO;

using Lorvolin.LuminousPlanner.Agent.Utilities;
using Xunit;

namespace Lorvolin.LuminousPlanner.Agent.Tests
{
    public class StorageManagerTests
    {
        [Fact]
        public void SubFolderIsMadeUnderWorkFolderAndDeleteRemovesIt()
        {
            var storage = StorageManager.Instance;

            var folder = storage.GetSubFolder("WebViewCache");
            Assert.Equal(Path.Combine(storage.WorkFolderPath, "WebViewCache"), folder);
            Assert.True(Directory.Exists(folder));

            storage.Delete();
            Assert.False(Directory.Exists(storage.WorkFolderPath));
        }
    }
}
