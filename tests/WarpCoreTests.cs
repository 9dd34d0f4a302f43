using System.Linq;
using TrekDrive.Example;
using UnityEngine;
using Xunit;

// The modules share the stand-in's static state, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrekDrive.Tests
{
    public class WarpCoreTests
    {
        internal static double[] Amounts(Part part)
        {
            return part.Resources.Select(r => System.Math.Round(r.amount, 3)).ToArray();
        }

        [Fact]
        public void ActiveCoreConvertsFuelAndHumsUntilToggledOff()
        {
            var flight = new Flight();
            var core = flight.Module<SW_ModuleWarpCore>().part;
            flight.Run("core");
            flight.Run("run 100");
            Assert.Equal(new[] { 9.9, 9.9, 20, 300 }, Amounts(core));
            Assert.True(core.gameObject.GetComponent<AudioSource>().isPlaying);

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
            core.part.Resources[0].amount = core.minAntiMatter;
            flight.Run("core");
            flight.Run("run 10");
            Assert.Equal(new[] { 0.05, 10, 0, 100 }, Amounts(core.part));
        }
    }
}
