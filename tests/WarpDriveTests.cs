/*
 * Tests the warp generator end to end. Ready builds a flight with a running core, charged coils
 * and a passed check. Each test then scripts commands through Play and compares the FloatingOrigin
 * shift, orbital speed, warp factor, throttle, coil state and drive messages with values worked
 * out independently here.
 */
using System;
using TrekDrive.Example;
using Xunit;
using static TrekDrive.Tests.Player;

namespace TrekDrive.Tests
{
    public class WarpDriveTests
    {
        /// <summary>
        /// Speed of light in m/s. A full warp factor adds this, scaled down by the gravity brake,
        /// to the ship's 2500 m/s.
        /// </summary>
        private const double c = 299792458;

        /// <summary>A ship whose coils are charged and whose drive is checked Ready.</summary>
        internal static Flight Ready()
        {
            var flight = new Flight();
            Play(flight, "core", "run 100", "charge", "run 2500", "check");
            return flight;
        }

        /// <summary>
        /// Gravity term for one body. For a 600000 m body at 700000 m, 0.95 × 600000 / 700000 ≈
        /// 0.814, and raised to 0.9 that gives ≈ 0.831.
        /// </summary>
        private static double Brake(double radius, double orbit)
        {
            return Math.Pow(0.95 * radius / orbit, 0.9);
        }

        [Fact]
        public void OneTickOfTravelMovesByTheFormulaDrawsChargeAndHeatsTheCoils()
        {
            var flight = Ready();
            Play(flight, "drive", "throttle 1", "run 1");
            // 1 − 0.831 ≈ 0.169, and to the 2.75th power that is ≈ 0.0075. One 0.02 s tick
            // therefore covers about (2500 + 2.25e6) × 0.02 ≈ 45000 m.
            double tick = (2500 + Math.Pow(1 - Brake(600000, 700000), 2.75) * c) * 0.02;
            Assert.Equal(tick, FloatingOrigin.distanceShifted, 0.01);
            Assert.Equal(1, flight.Module<SW_ModuleWarpGenerator>().currentWF);
            Assert.Equal(997, Amounts(flight.Module<SW_ModuleWarpCore>().part)[3]);
            var coil = flight.Module<SW_ModuleWarpCoil>(1);
            Assert.Equal((1.0, 99.9), (coil.part.temperature, Math.Round(coil.percentCharged, 3)));

            // With timewarp 2, one further run is expected to add 1000 ticks' worth, so the total
            // is 1001 × tick, within 10 m.
            Play(flight, "timewarp 2", "run 1");
            Assert.Equal(1001 * tick, FloatingOrigin.distanceShifted, 10.0);
        }

        [Fact]
        public void DroppingOutCirclesTheOrbitInEasyModeAndKeepsItInRealisticMode()
        {
            var flight = Ready();
            Play(flight, "drive", "throttle 1", "run 1", "throttle 0", "run 1");
            // In the default mode, dropping out re-circles the orbit at 700000 m: √(3.5316e12 /
            // 700000) ≈ 2246 m/s.
            Assert.Equal(Math.Sqrt(3.5316e12 / 700000), flight.ship.orbit.vel.magnitude, 1e-6);
            Assert.False(flight.Module<SW_ModuleWarpGenerator>().driveActive);

            flight = Ready();
            // orbitmode switches the mode, so the 2500 m/s held before the jump is kept instead.
            Play(flight, "orbitmode", "drive", "throttle 1", "run 1", "throttle 0", "run 1");
            Assert.Equal(2500, flight.ship.orbit.vel.magnitude, 1e-6);
        }

        [Fact]
        public void RaisingTheWarpFactorScalesTheThrottleDown()
        {
            var flight = Ready();
            var generator = flight.Module<SW_ModuleWarpGenerator>();
            // Asking for warp 5 here leaves selectedWarp at 1.
            Play(flight, "drive", "throttle 1", "warp 5", "run 1");
            Assert.Equal(1, generator.selectedWarp);
            // Going from warp 0.5 to warp 1 at full throttle halves the throttle to 0.5, and the
            // next tick's currentWF follows it.
            Play(flight, "warp 0.5", "run 1", "warp 1", "run 1");
            Assert.Equal(0.5f, FlightInputHandler.state.mainThrottle);
            Play(flight, "run 1");
            Assert.Equal(0.5f, generator.currentWF);
        }

        [Fact]
        public void AroundAMoonThePlanetAddsItsTermToTheGravityBrake()
        {
            var flight = Ready();
            flight.ship.orbit = Flight.Orbit(flight.moon, 300000, 500);
            Play(flight, "drive", "throttle 1", "run 1");
            // Around the moon, two terms are subtracted: the moon's own term at 300000 m and the
            // planet's term at the moon's orbit radius.
            double brake = 1 - Brake(flight.moon.Radius, 300000) - Brake(600000, flight.moon.orbit.radius);
            Assert.Equal(brake, flight.Module<SW_ModuleWarpGenerator>().GravityBrakes, 1e-12);
        }

        [Fact]
        public void TheDriveShutsDownUncheckedOnLowChargeAndOnDischargedCoils()
        {
            // A fresh flight has neither a running core nor charged coils, so the drive does not
            // stay active and nothing moves.
            var flight = new Flight();
            Play(flight, "drive", "throttle 1", "run 1");
            Assert.False(flight.Module<SW_ModuleWarpGenerator>().driveActive);
            Assert.Equal(0, FloatingOrigin.distanceShifted);

            flight = Ready();
            // This second "core" switches the core off. The fourth resource is then cut to 40, so
            // the next tick runs short of charge.
            Play(flight, "core", "drive", "throttle 1", "run 1");
            flight.Module<SW_ModuleWarpCore>().part.Resources[3].amount = 40;
            var output = Play(flight, "run 1");
            Assert.Contains("WARP DRIVE DEACTIVATED - NOT ENOUGH ELECTRIC CHARGE!", output);
            Assert.False(flight.Module<SW_ModuleWarpGenerator>().driveActive);
            CuttingTheThrottleLeavesTheOrbit(flight);

            flight = Ready();
            // A thousand ticks at full warp are long enough to exhaust both the plasma and the
            // coil charge.
            output = Play(flight, "drive", "throttle 1", "run 1000");
            Assert.Contains("NOT ENOUGH WARP PLASMA!", output);
            Assert.Contains("WARP COILS DISCHARGED - CANNOT GO TO WARP!", output);
            Assert.False(flight.Module<SW_ModuleWarpGenerator>().driveActive);
            CuttingTheThrottleLeavesTheOrbit(flight);
        }

        /// <summary>The drive has already dropped out, so the orbit the ship has moved on to stays.</summary>
        private static void CuttingTheThrottleLeavesTheOrbit(Flight flight)
        {
            // Speed is set by hand, so a second re-circling on throttle 0 would show up as a
            // change in magnitude.
            flight.ship.orbit.vel = new Vector3d(0, 2500, 0);
            Play(flight, "throttle 0", "run 1");
            Assert.Equal(2500, flight.ship.orbit.vel.magnitude, 1e-6);
        }
    }
}
