using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class DesignPointTests
    {
        [Fact]
        public void DefaultDesignSolvesWithPositiveThrustAndSfc()
        {
            var r = Cycle.SolveDesignPoint(new EngineDesignData());
            Assert.True(r.Ok, string.Join("; ", r.Errors));
            Assert.True(r.Thrust > 0 && !double.IsInfinity(r.Thrust));
            Assert.True(r.Sfc > 0 && !double.IsInfinity(r.Sfc));
        }
    }
}
