/*
 * Checks that the example's Reload keeps the warp state. Charged coils and a Ready generator
 * survive it, and the ship then warps without a new check. A coil stopped at half charge resumes
 * from there rather than from zero.
 */
using TrekDrive.Example;
using UnityEngine;
using Xunit;
using static TrekDrive.Tests.Player;

namespace TrekDrive.Tests
{
    public class ReloadTests
    {
        [Fact]
        public void AReloadedShipKeepsItsChargedCoilsAndReadyDriveAndMovesWithoutANewCheck()
        {
            var flight = WarpDriveTests.Ready();
            Play(flight, "drive", "reload", "run 1");
            Assert.Equal("Charged 100 1", WarpCoilTests.State(flight.Module<SW_ModuleWarpCoil>(1)));
            var generator = flight.Module<SW_ModuleWarpGenerator>();
            Assert.Equal(("Ready", false), (generator.driveStatus, generator.driveActive));
            Assert.True(flight.Module<SW_ModuleWarpCore>().part.gameObject.GetComponent<AudioSource>().isPlaying);

            Play(flight, "drive", "throttle 1", "run 1");
            Assert.True(FloatingOrigin.distanceShifted > 40000);
        }

        [Fact]
        public void AHalfChargedCoilResumesItsChargeAfterAReload()
        {
            var flight = new Flight();
            Play(flight, "core", "run 100", "charge", "run 1250", "reload", "charge", "run 1");
            // The first 1250 ticks gave 50%, so a coil gains 0.04 a tick. One tick after
            // recharging from the saved 50 gives 50.04.
            Assert.Equal(50.04, flight.Module<SW_ModuleWarpCoil>().percentCharged, 3);
        }
    }
}
