/*
 * Checks that WrappedStream forwards writes, seeks and reads to its inner MemoryStream and
 * disposes it.
 */
using System.IO;

using Lorvolin.LuminousPlanner.Common;
using Xunit;

namespace Lorvolin.LuminousPlanner.Agent.Tests
{
    public class WrappedStreamTests
    {
        [Fact]
        public void PassesWritesAndReadsOnAndDisposesTheWrappedStream()
        {
            var inner = new MemoryStream();
            var stream = new WrappedStream(inner);

            stream.Write(new byte[] { 1, 2, 3 }, 0, 3);
            Assert.Equal(new byte[] { 1, 2, 3 }, stream.ToArray());

            stream.Seek(1, SeekOrigin.Begin);
            var buffer = new byte[2];
            Assert.Equal(2, stream.Read(buffer, 0, 2));
            Assert.Equal(new byte[] { 2, 3 }, buffer);

            stream.Dispose();
            // A disposed MemoryStream reports CanRead as false, which shows the wrapper's Dispose
            // reached the inner stream.
            Assert.False(inner.CanRead);
        }
    }
}
