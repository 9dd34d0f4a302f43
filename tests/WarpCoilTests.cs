/*
 * Drives the example ship through text commands and checks the coils and the generator's
 * readiness. Charging adds 0.04 percent a tick up to 100, and discharge goes back to 0, each coil
 * on its own. Charging is refused without warp plasma or without a core. Readiness needs enough
 * charged coils and no other engaged drive.
 */
using System;
using TrekDrive.Example;
using Xunit;
using static TrekDrive.Tests.Player;

namespace TrekDrive.Tests
{
    public class WarpCoilTests
    {
        internal static string State(SW_ModuleWarpCoil coil)
        {
            var glow = coil.part.GetPartRenderers()[0].material.GetColor("_EmissiveColor").r;
            // The glow is the red emissive channel, and it follows the charge: 50% shows 0.5.
            return coil.chargeStatus + " " + Math.Round(coil.percentCharged, 3) + " " + Math.Round(glow, 3);
        }

        [Fact]
        public void CoilsChargeToFullOnTheirOwnCounterAndDischargeToZero()
        {
            var flight = new Flight();
            Play(flight, "core", "run 100", "charge", "run 1250");
            // 1250 ticks at 0.04 a tick make 50%.
            Assert.Equal("Charging... 50 0.5", State(flight.Module<SW_ModuleWarpCoil>(1)));
            // The two coils draw the 0.2 WarpPlasma a tick that the core makes, and give it back as LqdDeuterium.
            Assert.Equal(new[] { 8.65, 10, 20, 1000 }, Amounts(flight.Module<SW_ModuleWarpCore>().part));

            Assert.Contains("[TrekDrive] Coil Charged.", Play(flight, "run 1250"));
            Assert.Equal("Charged 100 1", State(flight.Module<SW_ModuleWarpCoil>(1)));

            // The command counts coils from 1, so "discharge 1" empties Module index 0 and leaves
            // the other coil full.
            Play(flight, "discharge 1", "run 2500");
            Assert.Equal("Not Charged 0 0", State(flight.Module<SW_ModuleWarpCoil>(0)));
            Assert.Equal("Charged 100 1", State(flight.Module<SW_ModuleWarpCoil>(1)));
            Play(flight, "charge 1", "run 1");
            // One tick from empty gives 0.04%, and its glow of 0.0004 rounds to 0.
            Assert.Equal("Charging... 0.04 0", State(flight.Module<SW_ModuleWarpCoil>(0)));
        }

        [Fact]
        public void NoChargeWithoutWarpPlasmaOrWithoutACore()
        {
            var flight = new Flight();
            Assert.Contains("NOT ENOUGH WARP PLASMA TO CHARGE COILS!", Play(flight, "charge", "run 10"));
            Assert.Equal(0, flight.Module<SW_ModuleWarpCoil>(1).percentCharged);

            flight = new Flight(withCore: false);
            Assert.Contains("NO WARP CORE INSTALLED - CANNOT CHARGE COILS!", Play(flight, "charge", "run 10"));
            Assert.Equal(0, flight.Module<SW_ModuleWarpCoil>(1).percentCharged);
        }

        [Fact]
        public void ReadinessCountsChargedCoilsAndIsRefusedWhileAnotherDriveIsEngaged()
        {
            var flight = new Flight();
            var generator = flight.Module<SW_ModuleWarpGenerator>();
            Play(flight, "check");
            Assert.Equal("Not Ready", generator.driveStatus);

            Play(flight, "core", "run 100", "charge 1", "run 2500");
            generator.minNacelles = 2;
            Play(flight, "check");
            // Only one coil is charged, which is fewer than the two required here.
            Assert.Equal("Not Ready", generator.driveStatus);
            generator.minNacelles = 1;
            Play(flight, "check");
            Assert.Equal("Ready", generator.driveStatus);

            // A second generator that is already engaged makes the first one Not Ready, even with
            // its coil charged.
            flight.AddPart(new SW_ModuleWarpGenerator { driveActive = true });
            Play(flight, "check");
            Assert.Equal("Not Ready", generator.driveStatus);
        }
    }
}
