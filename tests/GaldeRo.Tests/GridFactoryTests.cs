/*
 * Checks the tabulated engine grid against direct solves, how its cache is keyed, and how thrust
 * is ordered across throttle and afterburner. GridFactory keeps its cache and its hit and miss
 * counters in shared static state. Each cache test therefore calls ClearCache before it builds
 * anything and again before it ends. The Collection attribute puts these tests in one xUnit
 * collection, which runs its tests one after another, so one test's cache traffic never lands in
 * another test's counts.
 */
using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    /// <summary>
    /// xUnit runs tests that share a collection name serially, which keeps the static cache
    /// counters from being touched by two tests at once.
    /// </summary>
    [Collection("GridFactory")]
    public class GridFactoryTests
    {
        /// <summary>
        /// The axes give 3 throttle × 2 altitude × 2 Mach = 12 nodes, which keeps the builds small.
        /// </summary>
        static readonly double[] Thr = { 0.3, 0.6, 1.0 }, Alt = { 0, 8000 }, Mach = { 0, 0.8 };

        [Fact]
        public void GridNodeEqualsRealtimeSolve()
        {
            var d = new EngineDesignData();
            var c = OffDesign.DeriveDesignConstants(d);
            var g = GridFactory.Build(d, c, Thr, Alt, Mach);
            // The sample point (0.6, 8000, 0.8) lies exactly on grid nodes, so Interp should
            // return the stored node value without blending neighbours, and it must agree with a
            // direct solve.
            var rt = new RealtimeSampler(d, c, 40).Sample(0.6, 8000, 0.8, 0);
            var node = g.Interp(0.6, 8000, 0.8);
            Assert.True(rt.Valid && node.Valid);
            // The third argument is the number of decimal places compared; fuel flow is checked to
            // 9 places because its values are much smaller than thrust.
            Assert.Equal(rt.Thrust, node.Thrust, 6);
            Assert.Equal(rt.FuelFlow, node.FuelFlow, 9);
            Assert.Equal(rt.N1, node.N1, 6);
        }

        [Fact]
        public void CacheKeysOnDesignContent()
        {
            GridFactory.ClearCache();
            var d = new EngineDesignData();
            // This first build after ClearCache is the only one expected to count as a miss.
            var cold = GridFactory.BuildCached(d, OffDesign.DeriveDesignConstants(d));
            for (int i = 0; i < 4; i++)
            {
                // Each clone is a new object with the same content, so getting back the very same
                // grid proves the key is built from the design's values rather than from object
                // identity.
                var same = d.Clone();
                Assert.Same(cold, GridFactory.BuildCached(same, OffDesign.DeriveDesignConstants(same)));
            }
            // One cold build plus four cloned lookups gives exactly 1 miss and 4 hits.
            Assert.Equal(1, GridFactory.CacheMisses);
            Assert.Equal(4, GridFactory.CacheHits);
            var big = d.Clone();
            // Changing a single fan dimension must give a new key and a grid whose full-throttle
            // sea-level static thrust differs.
            big.Fan.Diameter += 0.05;
            var other = GridFactory.BuildCached(big, OffDesign.DeriveDesignConstants(big));
            Assert.NotSame(cold, other);
            Assert.NotEqual(cold.Interp(1, 0, 0).Thrust, other.Interp(1, 0, 0).Thrust);
            GridFactory.ClearCache();
            // ClearCache resets both counters as well as dropping the cached grids.
            Assert.Equal(0, GridFactory.CacheHits + GridFactory.CacheMisses);
        }

        [Fact]
        public void ThrustRisesWithThrottleAndWetIsNeverBelowDry()
        {
            var d = new EngineDesignData();
            d.Afterburner.Enabled = true;
            d.Afterburner.FuelRatio = 0.025;
            d.Nozzle = NozzleKind.ConvergingDiverging;
            var c = OffDesign.DeriveDesignConstants(d);
            var dry = GridFactory.Build(d, c, Thr, Alt, Mach);
            // The trailing 1.0 builds the table this test treats as wet, with the afterburner
            // enabled in the design; the dry build leaves that argument out.
            var wet = GridFactory.Build(d, c, Thr, Alt, Mach, 1.0);
            for (int a = 0; a < Alt.Length; a++)
                for (int m = 0; m < Mach.Length; m++)
                {
                    // Index(Thr.Length - 1, a, m) picks the full-throttle node (throttle 1.0) at
                    // this altitude and Mach.
                    double full = dry.Thrust[dry.Index(Thr.Length - 1, a, m)];
                    Assert.True(full > 0);
                    for (int t = 0; t < Thr.Length; t++)
                    {
                        int k = dry.Index(t, a, m);
                        // Only full throttle is required to be at least every lower setting;
                        // neighbouring throttle nodes are not compared with each other.
                        Assert.True(full >= dry.Thrust[k]);
                        Assert.True(wet.Thrust[k] >= dry.Thrust[k]);
                    }
                }
        }

        [Fact]
        public void CacheKeyTellsPerStageTipsApart()
        {
            GridFactory.ClearCache();
            var d = new EngineDesignData();
            var even = GridFactory.BuildCached(d, OffDesign.DeriveDesignConstants(d));
            var tapered = d.Clone();
            tapered.Hpc.SyncStages();
            // Each stage tip shrinks by 4% of the design tip per stage, for example stage 0 at
            // 100% and stage 2 at 92%. SyncStages runs before the loop writes StageTip for each of
            // the Stages entries.
            for (int i = 0; i < tapered.Hpc.Stages; i++) tapered.Hpc.StageTip[i] = tapered.Hpc.TipDiameter * (1.0 - 0.04 * i);
            var other = GridFactory.BuildCached(tapered, OffDesign.DeriveDesignConstants(tapered));
            Assert.NotEqual(even.Interp(1, 0, 0).Thrust, other.Interp(1, 0, 0).Thrust);
            GridFactory.ClearCache();
        }

        [Fact]
        public void CacheKeyTellsIntakeLengthsApart()
        {
            GridFactory.ClearCache();
            var d = new EngineDesignData();
            var c = OffDesign.DeriveDesignConstants(d);
            // Both calls use the same design and constants and differ only in the fitted intake's
            // length, so only the intake can make the two thrusts differ.
            var shortDuct = GridFactory.BuildCached(d, c, 0, Fitted(d, 1.0));
            var longDuct = GridFactory.BuildCached(d, c, 0, Fitted(d, 4.0));
            // The comparison is at Mach 0.8 rather than static conditions.
            Assert.NotEqual(shortDuct.Interp(1, 0, 0.8).Thrust, longDuct.Interp(1, 0, 0.8).Thrust);
            GridFactory.ClearCache();
        }

        static IntakeInstall Fitted(EngineDesignData d, double length)
        {
            // A default IntakeSpec sized to the design's inlet diameter, labelled "A", with the
            // duct length passed as the last argument.
            var unit = new IntakeUnit(new IntakeSpec(), d.InletDiameter, "A", 0, length);
            return IntakeInstall.Aggregate(new[] { unit }, d.Tech, 0, 0);
        }

        [Fact]
        public void SimpleWetTableLightsOnExhaustTemperatureAlone()
        {
            // Only the exhaust temperature is set; the wet table must still light, giving a T7
            // more than 100 above dry and more thrust, and the failure message prints both T7
            // values.
            var sd = new SimpleDesign { TExhaust = 1900 };
            var c = Simple.DesignConstants(sd);
            var dry = GridFactory.BuildSimpleCached(sd, c, 0).Interp(1, 0, 0);
            var wet = GridFactory.BuildSimpleCached(sd, c, 1).Interp(1, 0, 0);
            Assert.True(wet.T7 > dry.T7 + 100 && wet.Thrust > dry.Thrust, $"{dry.T7} {wet.T7}");
        }
    }
}
