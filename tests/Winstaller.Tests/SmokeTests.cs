/*
 * Checks only that the xUnit test runner starts and runs a test.
 */
using Xunit;

namespace Winstaller.Tests
{
    public class SmokeTests
    {
        [Fact]
        public void Runs() => Assert.True(true);
    }
}
