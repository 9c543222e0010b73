using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
using Forms = System.Windows.Forms;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Demos.Tests
{
    /// <summary>Drives the demos as their window does: camera frames, keys, clicks and fixed steps.</summary>
    internal static class Harness
    {
        private static TimeSpan real;

        /// <summary>
        /// Writes the frames to a fresh folder and points the camera stand-in at it. Each frame is
        /// a set of bright spots, as fractions of the frame, on a background of the given grey.
        /// </summary>
        public static void Film(int width, int height, int grey, params Vector2[][] frames)
        {
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            for (var i = 0; i < frames.Length; i++)
            {
                using (var bitmap = new Bitmap(width, height))
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.Clear(System.Drawing.Color.FromArgb(grey, grey, grey));
                    foreach (var spot in frames[i])
                    {
                        graphics.FillEllipse(Brushes.White, spot.X * width - 6, spot.Y * height - 6, 12, 12);
                    }

                    bitmap.Save(Path.Combine(folder, i.ToString("D4") + ".png"));
                }
            }

            Environment.SetEnvironmentVariable("FTIR_CAPTURE", folder);
        }

        public static Vector2[] Spot(float x, float y) { return new[] { new Vector2(x, y) }; }

        /// <summary>Starts a game windowed, as the window would before its first step.</summary>
        public static T Start<T>(T game) where T : Game
        {
            game.DeviceManager.IsFullScreen = false;
            real = TimeSpan.Zero;
            game.Begin();
            return game;
        }

        public static void Step(Game game, int count = 1)
        {
            for (var i = 0; i < count; i++)
            {
                game.Tick(real += Game.Step);
            }
        }

        /// <summary>Steps the game in real time, as its window does, until the condition holds; fails after 20 s.</summary>
        public static void Until(Game game, Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            for (var steps = 0; !condition(); )
            {
                Assert.True(clock.Elapsed.TotalSeconds < 20, "timed out");
                if (clock.Elapsed.Ticks < steps * Game.Step.Ticks)
                {
                    System.Threading.Thread.Sleep(1);
                    continue;
                }

                Step(game);
                steps++;
            }
        }

        public static void Press(Game game, params Forms.Keys[] keys)
        {
            Array.ForEach(keys, k => Keyboard.Set(k, true));
            Step(game);
            Array.ForEach(keys, k => Keyboard.Set(k, false));
            Step(game);
        }

        public static void Click(Game game, Vector2 pixel)
        {
            Mouse.Set((int)pixel.X, (int)pixel.Y, true);
            Step(game);
            Mouse.Set((int)pixel.X, (int)pixel.Y, false);
            Step(game);
        }

        /// <summary>The colour drawn at a point of the back buffer.</summary>
        public static System.Drawing.Color Pixel(Game game, float x, float y)
        {
            game.DrawFrame();
            return game.GraphicsDevice.BackBuffer.GetPixel((int)x, (int)y);
        }

        public static T Field<T>(object owner, string name)
        {
            return (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);
        }

        public static void SetField(object owner, string name, object value)
        {
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(owner, value);
        }
    }
}
