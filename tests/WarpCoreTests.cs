/*
 * Checks the warp core through a scripted Flight. Text commands switch the core on or off and
 * advance time, then the test compares the part's four resource amounts and its AudioSource with
 * expected values.
 */
using TrekDrive.Example;
using UnityEngine;
using Xunit;
using static TrekDrive.Tests.Player;

namespace TrekDrive.Tests
{
    public class WarpCoreTests
    {
        [Fact]
        public void ActiveCoreConvertsFuelAndHumsUntilToggledOff()
        {
            var flight = new Flight();
            var core = flight.Module<SW_ModuleWarpCore>().part;
            flight.Run("core");
            flight.Run("run 100");
            Assert.Equal(new[] { 9.9, 9.9, 20, 300 }, Amounts(core));
            Assert.True(core.gameObject.GetComponent<AudioSource>().isPlaying);

            // A second "core" switches the core off, so a further 100 runs must leave every amount
            // unchanged and stop the hum.
            flight.Run("core");
            flight.Run("run 100");
            Assert.Equal(new[] { 9.9, 9.9, 20, 300 }, Amounts(core));
            Assert.False(core.gameObject.GetComponent<AudioSource>().isPlaying);
        }

        [Fact]
        public void NothingIsConvertedWithAntimatterAtItsMinimum()
        {
            var flight = new Flight();
            var core = flight.Module<SW_ModuleWarpCore>();
            // Pinning the first resource to minAntiMatter before switching on means the core must
            // convert nothing over the 10 runs.
            core.part.Resources[0].amount = core.minAntiMatter;
            flight.Run("core");
            flight.Run("run 10");
            Assert.Equal(new[] { 0.05, 10, 0, 100 }, Amounts(core.part));
        }
    }
}
