/*
 * Checks how the intake changes engine results. At Mach 1.8 the intake kinds must rank pitot below
 * axial below ramp in net thrust. The throat factor may change only when variable geometry is on,
 * and a full spec must survive a save, load and save cycle through its codec. An afterburning
 * solve that gets nozzle-capped must still use the intake fitted as a part.
 */
using System;
using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class IntakeTests
    {
        static double Thrust(IntakeKind kind)
        {
            // Every kind is solved at the same condition (11000, Mach 1.8, 0.85, 0), so the intake
            // spec is the only thing that changes; a failed solve fails the test before any thrust
            // is compared.
            var r = OffDesign.Solve(new EngineDesignData { Intake = new IntakeSpec { Kind = kind } }, 11000, 1.8, 0.85, 0, null);
            Assert.True(r.Ok);
            return r.NetThrust;
        }

        [Fact]
        public void AtMach18PitotGivesLeastThrustAndRampMost()
        {
            double pitot = Thrust(IntakeKind.Pitot), axial = Thrust(IntakeKind.Axial), ramp = Thrust(IntakeKind.Ramp);
            Assert.True(pitot < axial && axial < ramp, $"{pitot} {axial} {ramp}");
        }

        [Fact]
        public void ThroatNarrowsOnlyWithVariableGeometry()
        {
            // Without variable geometry the factor at 2.6 must be exactly 1.0, meaning the throat
            // is left unchanged.
            Assert.Equal(1.0, Intake.ThroatFactor(new IntakeSpec { Kind = IntakeKind.Cone }, 2.6));
            Assert.True(Intake.ThroatFactor(new IntakeSpec { Kind = IntakeKind.Cone, VariableGeometry = true }, 2.6) < 0.99);
        }

        [Fact]
        public void CodecRoundTripKeepsTheSpec()
        {
            var spec = new IntakeSpec
            {
                Kind = IntakeKind.Ramp, CaptureDiameter = 0.8, ThroatRatio = 0.86, FaceMachDesign = 0.45, BleedFrac = 0.05,
                LipRadius = 0.01, ConeTipShift = 0.1, DuctBendDeg = 12, AlphaDeg = 3, BetaDeg = -2,
                Model = RecoveryModel.Shock, VariableGeometry = true, Shape = IntakeProfile.Default(1.2, 0.8)
            };
            // Saving, loading and saving again, then comparing the two node texts, catches any
            // field that Load drops or that Save writes back differently.
            var node = new ConfigNode(IntakeSpecCodec.NodeName);
            IntakeSpecCodec.Save(node, spec);
            var back = IntakeSpecCodec.Load(node, null);
            var again = new ConfigNode(IntakeSpecCodec.NodeName);
            IntakeSpecCodec.Save(again, back);
            Assert.Equal(node.ToString(), again.ToString());
            Assert.Equal(IntakeKind.Ramp, back.Kind);
            Assert.Equal(0.86, back.ThroatRatio);
            // IntakeProfile.Default(1.2, 0.8) is expected to produce four sections, and the round
            // trip must keep all of them.
            Assert.Equal(4, back.Shape.Sections.Count);
        }

        [Fact]
        public void NozzleCappedResolveKeepsTheFittedIntake()
        {
            var d = new EngineDesignData { Nozzle = NozzleKind.Converging };
            d.Afterburner.Enabled = true;
            d.Afterburner.ExitTemp = 2000;
            d.Afterburner.FuelRatio = 0.030;
            // The design constants come from this dry copy, so the afterburning design is solved
            // off-design against a dry design point.
            var dry = d.Clone();
            dry.Afterburner.Enabled = false;
            // The install is sized to the engine face diameter and fitted as a single unit.
            var install = IntakeInstall.Aggregate(new[] { new IntakeUnit(new IntakeSpec(), d.EngineFaceDiameter(), "a") }, d.Tech, 0, 0);
            // A converging nozzle with a 2000 exit temperature and a 0.030 fuel ratio is expected
            // to hit the nozzle cap at this static full-throttle point.
            var r = OffDesign.Solve(d, 0, 0, 1.0, 0, OffDesign.DeriveDesignConstants(dry), 40, -1, 0.03, 1.0, 0, install, -1);
            Assert.True(r.Ok && r.NozzleCapped);
            // IntakeFromPart shows that the capped solve still used the install it was given
            // rather than falling back to the design's own intake spec.
            Assert.True(r.IntakeFromPart);
        }
    }
}
