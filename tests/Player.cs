using System;
using System.IO;
using System.Linq;
using TrekDrive.Example;
using Xunit;

// The modules share the stand-in's static state, so no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrekDrive.Tests
{
    internal static class Player
    {
        /// <summary>Plays the commands on the example's ship and returns what they printed.</summary>
        internal static string Play(Flight flight, params string[] commands)
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                foreach (var command in commands)
                {
                    flight.Run(command);
                }
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        internal static double[] Amounts(Part part)
        {
            return part.Resources.Select(r => Math.Round(r.amount, 3)).ToArray();
        }
    }
}
