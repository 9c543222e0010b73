/*
 * Entry point that runs the calibration demo and disposes it once the game loop ends.
 */
using System;

namespace Demos.Calibrate
{
    internal static class Program
    {
        #region Private Methods

        private static void Main(String[] args)
        {
            using (var game = new CalibrateGame())
            {
                game.Run();
            }
        }

        #endregion
    }
}
