/*
 * Tests drive a CalibrateGame from start to finish. Harness.Film supplies 160x120 camera frames,
 * each listing spot positions in normalized coordinates, and Harness.Start runs the game on them.
 * Assertions read the window through Harness.Pixel and the game's private state through
 * Harness.Field by field name, so renaming the particles, desired or target fields breaks these
 * tests. Harness.Until waits for a condition to hold, so each check waits on the game's frames
 * instead of a fixed sleep.
 */
using System.Collections.Generic;
using System.Linq;
using Demos.Calibrate;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;
using Forms = System.Windows.Forms;

namespace Demos.Tests
{
    public class CalibrateTests
    {
        /// <summary>
        /// A frame with no spots, where no finger is seen.
        /// </summary>
        private static readonly Vector2[] Dark = new Vector2[0];

        [Fact]
        public void TouchesLeaveBubblesOverTheStretchedCamera()
        {
            var spot = Harness.Spot(0.25f, 0.5f);
            // Three frames with the finger a quarter across and halfway down, then three with
            // none, so one touch goes down, stays and lifts.
            Harness.Film(160, 120, 0, spot, spot, spot, Dark, Dark, Dark);
            var game = Harness.Start(new CalibrateGame());
            var particles = Harness.Field<List<Particle>>(game, "particles");

            // In the 800x600 window the spot at (0.25, 0.5) lands on pixel (200, 300), while the
            // mirrored pixel (600, 300) must stay without green, so the camera image is laid over
            // the window the same way round.
            Harness.Until(game, () => Harness.Pixel(game, 200, 300).G > 200);
            Assert.Equal(0, Harness.Pixel(game, 600, 300).G);
            Harness.Until(game, () => particles.Any(p => p.StartColor.B == 255));

            // Color(0.4, 1, 0.4, 0.75) packs to the bytes 102, 255, 102, 191, the colour of the
            // press particle, and struct equality compares all four bytes.
            var press = particles.First(p => p.StartColor.Equals(new Color(0.4f, 1.0f, 0.4f, 0.75f)));
            Assert.Equal(0.25f, press.Position.X, 2);
            Assert.Equal(0.5f, press.Position.Y, 2);
            // The start radius is 1000/35, about 28.57, and the bubble shrinks to a quarter of
            // that while its alpha falls to zero.
            Assert.Equal(1000 / 35f, press.StartRadius, 2);
            Assert.Equal(press.StartRadius / 4, press.EndRadius);
            Assert.Equal(0, press.EndColor.A);
            Assert.Contains(particles, p => p.StartColor.Equals(new Color(1.0f, 0.8f, 0.0f, 0.5f)));
            // Before any key is pressed, no bubble moves.
            Assert.All(particles, p => Assert.Equal(Vector2.Zero, p.Velocity));

            // After D, each new particle gets a Y velocity of -0.2, which is upward here because Y
            // grows down the window.
            Harness.Press(game, Forms.Keys.D);
            var count = particles.Count;
            Harness.Until(game, () => particles.Count > count);
            Assert.Equal(-0.2f, particles.Last().Velocity.Y);
        }

        [Fact]
        public void PreviewKeysShowInputOrFilteredFrame()
        {
            // A grey of 4 lies below the threshold, so the filtered frame is black.
            Harness.Film(160, 120, 4, Dark);
            var game = Harness.Start(new CalibrateGame());

            // The input preview shows first, so the raw grey of 4 appears in the red channel.
            Harness.Until(game, () => Harness.Pixel(game, 400, 300).R == 4);
            Harness.Press(game, Forms.Keys.O);
            Assert.Equal(0, Harness.Pixel(game, 400, 300).R);
            Harness.Press(game, Forms.Keys.I);
            Assert.Equal(4, Harness.Pixel(game, 400, 300).R);
        }

        [Fact]
        public void SixteenTouchesCalibrateOntoTheTargets()
        {
            // The targets of an 800x600 window, touched where the camera sees them shifted and shrunk.
            var targets = new List<Vector2>();
            for (var x = 0; x <= 3; x++)
            {
                for (var y = 0; y <= 3; y++)
                {
                    // The integer division runs first: for x = 1, 544 * 1 / 3 is 181, so the
                    // target lies at (128 + 181) / 800 = 0.38625. The 16 targets are added column
                    // by column.
                    targets.Add(new Vector2((128 + 544 * x / 3) / 800f, (128 + 344 * y / 3) / 600f));
                }
            }

            var frames = new List<Vector2[]> { Dark, Dark };
            foreach (var t in targets)
            {
                // The camera sees each target shrunk by 0.8 and 0.7 and shifted by 0.1 and 0.15,
                // so the first target, at 0.16 across, is filmed at 0.228.
                var seen = Harness.Spot(0.1f + 0.8f * t.X, 0.15f + 0.7f * t.Y);
                // Two frames per touch, then two dark frames, so each touch is released before the
                // next one starts.
                frames.AddRange(new[] { seen, seen, Dark, Dark });
            }

            Harness.Film(160, 120, 0, frames.ToArray());
            var game = Harness.Start(new CalibrateGame());
            var particles = Harness.Field<List<Particle>>(game, "particles");

            Harness.Press(game, Forms.Keys.C);
            // C starts calibration, and the desired list must hold the targets in this same order.
            Assert.Equal(targets, Harness.Field<List<Vector2>>(game, "desired"));
            // The target field becomes -1 once all 16 touches have been taken.
            Harness.Until(game, () => Harness.Field<int>(game, "target") == -1);

            var count = particles.Count;
            // Full green marks a press particle, since a green of 1.0 packs to 255 and the orange
            // touch colour only to 204. The first press after calibration must land within 0.01 of
            // a target.
            Harness.Until(game, () => particles.Skip(count).Any(p => p.StartColor.G == 255));
            var press = particles.Skip(count).First(p => p.StartColor.G == 255).Position;
            Assert.Contains(targets, t => Vector2.Distance(t, press) < 0.01f);
        }
    }
}
