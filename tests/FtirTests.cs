/*
 * Tests run the Ftir tracker on synthetic frames from Harness.Film: Ftir.FromCapture(null) opens
 * the filmed source, Start begins processing, and PollEvents hands back the FtirEvent values found
 * since the previous call. The tests sleep between polls so that frames at 30 per second can
 * arrive. They then check positions in normalized coordinates, the numbering of sessions and
 * frames, calibration, and the preview copies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Equis.Xna.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Xunit;

namespace Demos.Tests
{
    public class FtirTests
    {
        private static readonly Vector2[] Dark = new Vector2[0];

        private static Ftir Open()
        {
            var ftir = Ftir.FromCapture(null);
            ftir.Start();
            return ftir;
        }

        /// <summary>The position of the spot in frames taken after now.</summary>
        private static Vector2 Next(Ftir ftir)
        {
            // The first poll drops the events already queued, and 150 ms at 30 frames per second
            // lets about four new frames through, so the last event reflects the calibration that
            // is now set.
            ftir.PollEvents(0);
            Thread.Sleep(150);
            return ftir.PollEvents(0).Last().Position;
        }

        [Fact]
        public void OneFingerIsOneSessionFromPressToRelease()
        {
            // A dark frame, a press at 0.3, a move to 0.6, then two dark frames.
            Harness.Film(160, 120, 0, Dark, Harness.Spot(0.3f, 0.5f), Harness.Spot(0.6f, 0.5f), Dark, Dark);
            var ftir = Open();
            var events = new List<FtirEvent>();
            // Polls until both a press and a release have been seen, however the frames are split
            // across polls.
            while (!events.Any(e => e.Release) || !events.Any(e => e.Press))
            {
                Thread.Sleep(50);
                events.AddRange(ftir.PollEvents(100));
            }

            Thread.Sleep(200);
            // Nothing more may be reported once the finger has lifted and the film has run out.
            Assert.Empty(ftir.PollEvents(int.MaxValue));
            ftir.Stop();
            var press = events.First(e => e.Press);
            // The press and the two events after it make up the session.
            var session = events.SkipWhile(e => e != press).Take(3).ToList();
            Assert.Equal(0.3f, press.Position.X, 2);
            Assert.Equal(0.5f, press.Position.Y, 2);
            // Since holds the frame of the press, and it stays the same for every event of the
            // session.
            Assert.Equal(press.Frame, press.Since);
            Assert.All(session, e => Assert.Equal(press.SessionId, e.SessionId));
            Assert.All(session, e => Assert.Equal(press.Since, e.Since));
            // There is one event per frame, with consecutive frame numbers.
            Assert.Equal(new[] { press.Frame, press.Frame + 1, press.Frame + 2 }, session.Select(e => e.Frame));
            Assert.Equal(0.6f, session[1].Position.X, 2);
            Assert.False(session[1].Press || session[1].Release);
            Assert.True(session[2].Release);
            // The release reports the position last seen, because the finger is gone in its own
            // frame.
            Assert.Equal(session[1].Position, session[2].Position);
            Assert.All(events, e => Assert.True(e.Mass >= 100));
        }

        [Fact]
        public void CalibrationMapsReportedOntoDesiredOnTopOfTheLastAndResets()
        {
            Harness.Film(160, 120, 0, Harness.Spot(0.2f, 0.8f));
            var ftir = Open();
            // The reported points are square corners as the camera sees them, and the desired
            // points are where each one should land, matched by index.
            var reported = new[] { new Vector2(0.2f, 0.2f), new Vector2(0.8f, 0.2f), new Vector2(0.8f, 0.8f), new Vector2(0.2f, 0.8f) };
            var desired = new[] { new Vector2(0.1f, 0.1f), new Vector2(0.9f, 0.2f), new Vector2(0.7f, 0.9f), new Vector2(0.2f, 0.7f) };

            ftir.Calibrate(desired, reported);
            // The spot at (0.2, 0.8) equals reported[3], so it maps onto desired[3], which is
            // (0.2, 0.7).
            Assert.True(Vector2.Distance(new Vector2(0.2f, 0.7f), Next(ftir)) < 0.01f);
            // Null arguments return to the raw mapping.
            ftir.Calibrate(null, null);
            Assert.True(Vector2.Distance(new Vector2(0.2f, 0.8f), Next(ftir)) < 0.01f);
            ftir.Calibrate(desired, reported);
            // The swapped call maps the desired quad back onto the square on top of the first
            // mapping, so the two cancel and the spot reads (0.2, 0.8) again.
            ftir.Calibrate(reported, desired);
            Assert.True(Vector2.Distance(new Vector2(0.2f, 0.8f), Next(ftir)) < 0.01f);
            ftir.Stop();
        }

        [Fact]
        public void PreviewsFillTheFrameSizedCornerAndRatesAreKnown()
        {
            // A flat grey of 200 with no spot.
            Harness.Film(160, 120, 200, Dark);
            var ftir = Ftir.FromCapture(null);
            Assert.Equal(160, ftir.Format.Width);
            Assert.Equal(120, ftir.Format.Height);
            Assert.Equal(30, ftir.Format.FramesPerSecond);
            ftir.Start();
            Thread.Sleep(1500);
            // Measured after 1.5 s of running, the real rate must be near the stated 30.
            Assert.InRange(ftir.RealFramesPerSecond, 25, 35);

            // The texture is larger than the 160x120 frame, so only its top-left corner is filled.
            var texture = new Texture2D(null, 256, 128, 1, TextureUsage.None, SurfaceFormat.Color);
            ftir.PreviewInput(texture);
            Assert.Equal(200, texture.Bitmap.GetPixel(159, 119).R);
            // Just outside the frame, the texture stays fully transparent.
            Assert.Equal(0, texture.Bitmap.GetPixel(160, 119).A);
            ftir.PreviewFiltered(texture);
            // A flat grey of 200 reads 195 at the corner of the filtered frame.
            Assert.Equal(195, texture.Bitmap.GetPixel(0, 0).R);
            ftir.Stop();
        }
    }
}
