/*
 * Checks that Application.GetString gives fixed text for TORRATRA and SWCP, and a fallback text
 * for an undefined value such as 42.
 */
using Link.S3LoggerModule.Model.Enums;
using Link.S3LoggerModule.Model.Extensions;
using Xunit;

namespace TorraTra.Tests {
    public class ApplicationExtensionsTests {
        [Fact]
        public void GetString_MapsKnownValuesAndFallsBackForUnknown() {
            Assert.Equal("torratra", Application.TORRATRA.GetString());
            Assert.Equal("swcp-plugin", Application.SWCP.GetString());
            Assert.Equal("unknown-application", ((Application)42).GetString());
        }
    }
}
