/*
 * Checks that a tag, with or without a leading v, counts as new only when above the current
 * version; equal, older and non-numeric tags do not, and 5.10 is below v5.10.1.
 */
using WindowTop.Helpers;
using Xunit;

namespace WindowTop.Tests
{
    public class VersionHelpersTests
    {
        [Theory]
        [InlineData("5.10.0", "v5.11.0", true)]
        [InlineData("5.10.0", "v5.10.0", false)]
        [InlineData("5.10.0", "5.9.9", false)]
        [InlineData("5.10.0", "latest", false)]
        [InlineData("5.10", "v5.10.1", true)]
        public void IsNewVersion_ComparesEachPart(string current, string tag, bool expected)
        {
            Assert.Equal(expected, VersionHelpers.IsNewVersion(current, tag));
        }
    }
}
