/*
 * Checks that Utils reports the expected company name, short company name and web site strings.
 */
using Xunit;

namespace USB.FilterWheel.Controller.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void AssemblyFactsComeFromTheLibrary()
        {
            Assert.Equal("Northfield Optical Instruments", Utils.GetCompanyName());
            Assert.Equal("Northfield", Utils.GetShortCompanyName());
            Assert.Equal("www.northfield-optical.example", Utils.GetWebSite());
        }
    }
}
