/*
 * Tests for RocksGame that drive it through Harness: each test films a set of camera frames,
 * starts the game windowed, then steps it either at fixed steps or in real time while pressing
 * keys, clicking and reading or setting private fields by reflection. Local helpers pick the large
 * asteroids and the rockets out of game.Shapes, and convert between world positions and viewport
 * pixels. A test that restarts the game calls Start again, which also resets the Harness step
 * clock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Demos.Rocks;
using Microsoft.Xna.Framework;
using Xunit;
using Forms = System.Windows.Forms;

namespace Demos.Tests
{
    public class RocksTests
    {
        /// <summary>
        /// A frame with no spots, so the camera sees only the background grey.
        /// </summary>
        private static readonly Vector2[] Dark = new Vector2[0];

        /// <summary>
        /// Sound is muted by default; only SoundOnPlaysCues passes false.
        /// </summary>
        private static RocksGame Start(bool muteSound = true)
        {
            return Harness.Start(new RocksGame(muteSound));
        }

        private static IEnumerable<Shape> Asteroids(RocksGame game)
        {
            // Only shapes with the large asteroid model count, and ToList takes a snapshot so
            // later steps cannot change what a caller is enumerating.
            return game.Shapes.Where(s => s.ModelPath == RocksGame.LargeAsteroidModel).ToList();
        }

        private static List<GuidedShape> Rockets(RocksGame game)
        {
            return game.Shapes.OfType<GuidedShape>().ToList();
        }

        private static Vector2 Pixel(RocksGame game, Vector3 position)
        {
            // Uses an identity world matrix and drops the projected depth, keeping only the pixel.
            var p = game.GraphicsDevice.Viewport.Project(position, game.Projection, game.View, Matrix.Identity);
            return new Vector2(p.X, p.Y);
        }

        private static Vector3 Aim(RocksGame game, float x, float y)
        {
            // Takes fractions of the viewport, so 0.3, 0.3 on a 320 by 240 viewport unprojects
            // pixel (96, 72).
            return GameTools.UnprojectToZeroPlane(game, new Vector2(x * game.GraphicsDevice.Viewport.Width, y * game.GraphicsDevice.Viewport.Height));
        }

        /// <summary>Counts the asteroids that appear at the top in ten seconds, checking that they fall.</summary>
        private static int AsteroidsInTenSeconds(RocksGame game)
        {
            // Rocks already present are excluded, so only asteroids spawned during the ten seconds
            // are counted.
            var before = Asteroids(game).ToList();
            var seen = new Dictionary<Shape, float>();
            // The 600 fixed steps are taken as the ten seconds.
            for (var i = 0; i < 600; i++)
            {
                Harness.Step(game);
                foreach (var rock in Asteroids(game))
                {
                    if (!seen.ContainsKey(rock) && !before.Contains(rock))
                    {
                        // A newly seen asteroid must start near the top, above Y 9900, and its
                        // first height is recorded.
                        Assert.True(rock.Position.Y > 9900);
                        seen[rock] = rock.Position.Y;
                    }
                }
            }

            // One extra step so every recorded asteroid that still exists has moved; each must be
            // lower than where it was first seen.
            Harness.Step(game);
            Assert.All(seen.Keys.Where(r => !r.Deleted), r => Assert.True(r.Position.Y < seen[r]));
            return seen.Count;
        }

        [Fact]
        public void StartsWithSaucerScoreAndAsteroidsFallingFasterForPoints()
        {
            Harness.Film(320, 240, 0, Dark);
            var game = Start();
            Assert.Equal(320, game.GraphicsDevice.Viewport.Width);
            var few = AsteroidsInTenSeconds(game);
            // Before any score, between two and four asteroids spawn in ten seconds.
            Assert.InRange(few, 2, 4);

            var saucer = Harness.Field<Shape>(game, "saucer");
            // The saucer projects into the bottom rows (Y above 200 of 240) and is drawn with some
            // green there.
            var at = Pixel(game, saucer.Position);
            Assert.True(at.Y > 200);
            Assert.NotEqual(0, Harness.Pixel(game, at.X, at.Y).G);
            Assert.Equal("0", Harness.Field<Particle>(game, "scoreParticle").Text);

            Harness.Press(game, Forms.Keys.A);
            // Pressing A lifts the score into 500 to 999, after which more than ten asteroids
            // spawn in ten seconds.
            Assert.InRange(Harness.Field<int>(game, "score"), 500, 999);
            Assert.True(AsteroidsInTenSeconds(game) > 10);
        }

        [Fact]
        public void ClickFiresRocketThatDestroysTheAsteroidThere()
        {
            Harness.Film(320, 240, 0, Dark);
            var game = Start();
            Harness.Step(game);
            var rock = Asteroids(game).First();
            // The asteroid is frozen so it stays under the clicked pixel while the rocket flies.
            rock.Velocity = rock.Acceleration = Vector3.Zero;
            rock.Position = new Vector3(3000, 2000, 0);

            Harness.Click(game, Pixel(game, rock.Position));
            var rocket = Rockets(game).Single();
            // The click unprojects to within 100 units of the asteroid.
            Assert.True(Vector3.Distance(rock.Position, rocket.Target) < 100);
            // Up to 300 steps are allowed for the hit; the loop stops as soon as the asteroid is
            // gone.
            for (var i = 0; i < 300 && !rock.Deleted; i++)
            {
                Harness.Step(game);
            }

            Assert.True(rocket.Deleted);
            Assert.True(rock.Deleted);
            Assert.Equal(10, Harness.Field<int>(game, "score"));
        }

        [Fact]
        public void MissedAsteroidsCostPointsAndRocketsDieAfterFiveSeconds()
        {
            Harness.Film(320, 240, 0, Dark);
            var game = Start();
            // Each triple is {x, score before, score after}: at x 0 a miss takes 100 to 95 and 10
            // to 9, while at x 9000 the score 95 stays 95.
            foreach (var missed in new[] { new[] { 0, 100, 95 }, new[] { 9000, 95, 95 }, new[] { 0, 10, 9 } })
            {
                Harness.SetField(game, "score", missed[1]);
                // Sixty steps so that First finds at least one asteroid to move.
                Harness.Step(game, 60);
                var rock = Asteroids(game).First();
                // Moving the asteroid to Y -9999 gets it deleted after a single step.
                rock.Position = new Vector3(missed[0], -9999, 0);
                Harness.Step(game);
                Assert.True(rock.Deleted);
                Assert.Equal(missed[2], Harness.Field<int>(game, "score"));
            }

            // A target a million units away cannot be reached, so the rocket survives 299 steps
            // and is gone within two more, bracketing a 300-step life.
            game.FireRocketAt(5, new Vector3(0, 0, -1000000));
            var rocket = Rockets(game).Single();
            Harness.Step(game, 299);
            Assert.False(rocket.Deleted);
            Harness.Step(game, 2);
            Assert.True(rocket.Deleted);
        }

        [Fact]
        public void TouchFiresRocketThatTheMovingTouchSteers()
        {
            Harness.Film(320, 240, 0, Harness.Spot(0.3f, 0.3f), Harness.Spot(0.3f, 0.3f), Harness.Spot(0.7f, 0.4f), Harness.Spot(0.7f, 0.4f));
            var game = Start();
            // Until steps in real time so the filmed frames advance: two frames at (0.3, 0.3),
            // then two at (0.7, 0.4).
            Harness.Until(game, () => Rockets(game).Any());
            var rocket = Rockets(game).First();
            Assert.True(Vector3.Distance(Aim(game, 0.3f, 0.3f), rocket.Target) < 150);

            Harness.Until(game, () => Vector3.Distance(Aim(game, 0.7f, 0.4f), rocket.Target) < 150);
            // The target followed the moving touch while a single rocket exists, so the touch
            // steered it rather than firing a second one.
            Assert.Single(Rockets(game));
        }

        [Fact]
        public void PlaysItselfOnSOrAfterThirtyIdleSeconds()
        {
            Harness.Film(320, 240, 0, Dark);
            var game = Start();
            // With no input for 1700 steps nothing fires; real-time stepping then waits for
            // self-play to launch a rocket.
            Harness.Step(game, 1700);
            Assert.Empty(Rockets(game));
            Harness.Until(game, () => Rockets(game).Any());

            // Self-play holds while calibrating, so that only a touch can move the asteroid on.
            game = Start();
            Harness.Press(game, Forms.Keys.C);
            Harness.Press(game, Forms.Keys.S);
            Harness.Step(game, 300);
            Assert.Empty(Rockets(game));
            // Keys.Menu is Alt, so this is Alt+C, after which self-play fires again.
            Harness.Press(game, Forms.Keys.C, Forms.Keys.Menu);
            Harness.Until(game, () => Rockets(game).Any());
        }

        [Fact]
        public void FourTouchesOnTheAsteroidCalibrateAndAltCResets()
        {
            // Three dark seconds for the calibration by mouse, then a touch on the first target's
            // mouse position.
            var frames = Enumerable.Repeat(Dark, 90).Concat(Enumerable.Repeat(Harness.Spot(0.2f, 0.25f), 15));
            Harness.Film(320, 240, 0, frames.ToArray());
            var game = Start();

            Harness.Press(game, Forms.Keys.C);
            // Entering calibration shows its own asteroid and clears the large asteroids.
            var rock = Harness.Field<Shape>(game, "calibrationAsteroid");
            Assert.Empty(Asteroids(game));
            // Targets sit at the quarter and three-quarter points of 320 by 240, in order
            // top-left, top-right, bottom-right, bottom-left.
            foreach (var target in new[] { new Vector2(80, 60), new Vector2(240, 60), new Vector2(240, 180), new Vector2(80, 180) })
            {
                Assert.True(Vector3.Distance(rock.Position, GameTools.UnprojectToZeroPlane(game, target)) < 1);
                // The table sees each target shifted and shrunk; the rocket flies at the asteroid.
                Harness.Step(game, 121);
                // The click maps a target to x = 64 + 0.6(tx - 80), y = 60 + 0.5(ty - 60); (240,
                // 180) becomes (160, 120).
                Harness.Click(game, new Vector2(0.2f * 320 + 0.6f * (target.X - 80), 0.25f * 240 + 0.5f * (target.Y - 60)));
                Harness.Step(game, 120);
            }

            Assert.True(rock.Deleted);
            Harness.Until(game, () => Rockets(game).Any());
            // Calibrated, the spot filmed at (0.2, 0.25) aims at the first target, (80, 60), which
            // is (0.25, 0.25) of the viewport.
            Assert.True(Vector3.Distance(Aim(game, 0.25f, 0.25f), Rockets(game).First().Target) < 150);

            Harness.Press(game, Forms.Keys.C, Forms.Keys.Menu);
            // Alt+C sets calibrationIndex to -2; once the old rocket is gone, a new one aims at
            // the raw spot (0.2, 0.25).
            Assert.Equal(-2, Harness.Field<int>(game, "calibrationIndex"));
            Harness.Until(game, () => !Rockets(game).Any());
            Harness.Until(game, () => Rockets(game).Any());
            Assert.True(Vector3.Distance(Aim(game, 0.2f, 0.25f), Rockets(game).First().Target) < 150);
        }

        [Fact]
        public void EventsViewShowsOnlyDriftingDots()
        {
            Harness.Film(320, 240, 0, Dark);
            var game = Start();
            Harness.Step(game);
            var x = Pixel(game, Harness.Field<Shape>(game, "saucer").Position).X;
            // Samples the saucer's column at row 220 in the normal view.
            var saucer = Harness.Pixel(game, x, 220);
            Harness.Press(game, Forms.Keys.E);
            Harness.Click(game, new Vector2(100, 100));

            var dots = Harness.Field<List<Particle>>(Harness.Field<Particles>(game, "particles"), "particles");
            // Exactly one particle of each start colour appears; the green one is taken as the
            // press.
            var press = dots.Single(p => p.StartColor.Equals(new Vector4(0.5f, 1, 0.5f, 1)));
            Assert.Single(dots, p => p.StartColor.Equals(new Vector4(1, 0.5f, 0.5f, 1)));
            // The press particle's Y must already be below the clicked row of 100.
            Assert.True(press.Position.Y < 100);
            Assert.Empty(Rockets(game));
            Assert.Equal("", Harness.Field<Particle>(game, "scoreParticle").Text);
            // The events view fires no rocket, blanks the score text and changes the saucer pixel;
            // a second E restores it exactly.
            Assert.NotEqual(saucer, Harness.Pixel(game, x, 220));

            Harness.Press(game, Forms.Keys.E);
            Assert.Equal(saucer, Harness.Pixel(game, x, 220));
        }

        [Fact]
        public void PreviewKeysToggleCameraBackground()
        {
            Harness.Film(320, 240, 200, Dark);
            var game = Start();
            Harness.Press(game, Forms.Keys.I);
            Harness.Until(game, () => Harness.Pixel(game, 10, 10).R == 200);
            Harness.Press(game, Forms.Keys.O);
            // The first O gives red 195 and the second gives black.
            Assert.Equal(195, Harness.Pixel(game, 10, 10).R);
            Harness.Press(game, Forms.Keys.O);
            Assert.Equal(0, Harness.Pixel(game, 10, 10).R);
        }

        [Fact]
        public void SoundOnPlaysCues()
        {
            Harness.Film(320, 240, 0, Dark);
            var output = Console.Out;
            var cues = new StringWriter();
            // Console output is captured to read the cue names and is restored in finally so later
            // tests keep the real console.
            Console.SetOut(cues);
            try
            {
                var game = Start(false);
                // Clicking (160, 60) with nothing under it fires a rocket, so the first two cues
                // within 120 steps are a launch then a miss.
                Harness.Click(game, new Vector2(160, 60));
                Harness.Step(game, 120);
                Assert.Equal(new[] { "rocket_launch", "rocket_miss" }, cues.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Take(2));
            }
            finally
            {
                Console.SetOut(output);
            }
        }
    }
}
