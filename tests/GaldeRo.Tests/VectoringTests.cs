/*
 * Checks thrust vectoring geometry and command shaping. ThrustVector.Direction tilts the engine
 * axis by up to a maximum angle from pitch, yaw and roll commands, and the sign follows the
 * nozzle's arm. VectorCommand.Step drops small inputs and limits the rate of change.
 * NozzleVisual.OpenFor sets petal opening by nozzle kind.
 */
using System;
using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class VectoringTests
    {
        static readonly Vec3 Axis = new Vec3(0, 0, 1), Right = new Vec3(1, 0, 0), Up = new Vec3(0, 1, 0);
        static readonly Vec3 Aft = new Vec3(0, 0, -1.5), Fwd = new Vec3(0, 0, 1.5);

        [Fact]
        public void FullCommandTiltsByMaxAngleWithSignFollowingArm()
        {
            var pitch = ThrustVector.Direction(Axis, Aft, Right, Up, 1, 0, 15, out double ang);
            var yaw = ThrustVector.Direction(Axis, Aft, Right, Up, 0, 1, 15, out _);
            var fwd = ThrustVector.Direction(Axis, Fwd, Right, Up, 1, 0, 15, out _);
            Assert.Equal(15.0, ang, 2);
            Assert.Equal(1.0, pitch.Length, 9);
            Assert.Equal(Math.Cos(15 * Math.PI / 180), Vec3.Dot(pitch, Axis), 3);
            Assert.True(pitch.Y < -0.05 && yaw.X < -0.05 && fwd.Y > 0.05);
            // The tilted pitch thrust from the aft arm must turn the craft fully about the
            // negative right axis.
            Assert.Equal(1.0, ThrustVector.TorqueAlign(Aft, Axis, pitch, Right * -1), 6);
        }

        [Fact]
        public void RollDeflectsOppositeSidesOppositelyOnlyWhenOn()
        {
            // Nozzles on the left and right sides, both with roll on, must tilt in opposite
            // vertical directions.
            var left = ThrustVector.Direction(Axis, new Vec3(-1, 0, -1.5), Right, Up, 0, 0, 1, true, true, true, 15, out _);
            var right = ThrustVector.Direction(Axis, new Vec3(1, 0, -1.5), Right, Up, 0, 0, 1, true, true, true, 15, out _);
            Assert.True(left.Y * right.Y < 0);
            // With the first and third flags off, a full pitch and roll command gives no tilt.
            ThrustVector.Direction(Axis, new Vec3(1, 0, -1.5), Right, Up, 1, 0, 1, false, true, false, 15, out double off);
            Assert.Equal(0.0, off);
        }

        [Fact]
        public void CommandIgnoresDeadBandAndIsRateLimited()
        {
            var c = new VectorCommand();
            // An input of 0.03 falls inside the dead band, so 100 steps leave pitch at 0.
            for (int i = 0; i < 100; i++) c.Step(0.03f, 0, 0, 0.02, true, true, true);
            Assert.Equal(0.0, c.Pitch);
            // One 0.02 s step moves pitch by only SlewPerSec times 0.02. Yaw stays at 0 because
            // its flag is off.
            c.Step(1f, 1f, 0, 0.02, true, false, true);
            Assert.Equal(VectorCommand.SlewPerSec * 0.02, c.Pitch, 9);
            Assert.Equal(0.0, c.Yaw);
            for (int i = 0; i < 100; i++) c.Step(1f, 0, 0, 0.02, true, true, true);
            Assert.Equal(1.0, c.Pitch, 9);
            // Dropping the input to zero lowers pitch by one step's slew, 1 − SlewPerSec × 0.02.
            c.Step(0, 0, 0, 0.02, true, true, true);
            Assert.Equal(1.0 - VectorCommand.SlewPerSec * 0.02, c.Pitch, 9);
        }

        [Fact]
        public void DesignOverloadOpensPetalsByTheDesignsNozzle()
        {
            var cd = new EngineDesignData { Nozzle = NozzleKind.ConvergingDiverging };
            var fixedNozzle = new EngineDesignData { Nozzle = NozzleKind.Converging };
            // At the same inputs, a converging-diverging nozzle must open its petals wider than a
            // converging one.
            Assert.True(NozzleVisual.OpenFor(cd, 1, 0) > NozzleVisual.OpenFor(fixedNozzle, 1, 0));
        }
    }
}
