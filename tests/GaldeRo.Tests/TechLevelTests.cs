/*
 * Checks that an unknown era returns no TechLevel and makes the wizard build fail, and that 1960s
 * intake recovery is within 5% of 1970s at Mach 2 but at least 10% below it at Mach 3.
 */
using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class TechLevelTests
    {
        [Fact]
        public void UnknownEraIsRefusedAndEarlyIntakesFallOffPastMach26()
        {
            Assert.Null(TechLevel.Get("1930s"));
            Assert.False(DesignWizard.Build(new WizardInput { Tech = "1930s" }).Ok);
            TechLevel t60 = TechLevel.Get("1960s"), t70 = TechLevel.Get("1970s");
            Assert.True(t60.IntakeTpr(2.0) > 0.95 * t70.IntakeTpr(2.0));
            Assert.True(t60.IntakeTpr(3.0) < 0.9 * t70.IntakeTpr(3.0));
        }
    }
}
