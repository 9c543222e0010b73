/*
 * Runs a full-screen XNA demo that shows a touch-capture preview, draws a fading bubble for each
 * polled input event, and walks the user through a touch calibration. Update reads keys with edge
 * detection against the previous frame's keyboard state, refreshes the background preview, turns
 * events into particles and, while target is not negative, records one steady touch per grid
 * point. Draw stretches the preview over the screen, animates particles by age, and marks the grid
 * point currently awaited. The desired, reported and target fields are shared between the two and
 * must stay in step: during calibration target equals the count of reported points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Demos.Calibrate
{
    public class CalibrateGame : Game
    {
        #region Constructors

        public CalibrateGame()
        {
            this.manager = new GraphicsDeviceManager(this)
                {
                    IsFullScreen = true
                };

            this.ftir = Equis.Xna.Input.Ftir.FromCapture(null);

            Content.RootDirectory = "Content";
        }

        #endregion

        #region Application Lifecycle

        protected override void Initialize()
        {
            base.Initialize();
        }

        protected override void LoadContent()
        {
            // Create a new SpriteBatch, which can be used to draw textures.
            this.batch = new SpriteBatch(GraphicsDevice);
            // Update writes preview images into this texture each frame, and Draw copies only its
            // top-left region, sized to the capture format.
            this.background = new Texture2D(GraphicsDevice, 1024, 512, 1, TextureUsage.AutoGenerateMipMap,
                                            SurfaceFormat.Color);
            this.circle = Content.Load <Texture2D>("Textures/Circle");
            this.ftir.Start();
        }

        protected override void UnloadContent()
        {
        }

        protected override void Update(GameTime now)
        {
            var seconds = (Single)now.TotalGameTime.TotalSeconds;
            var keyboard = Keyboard.GetState();

            if (keyboard.IsKeyDown(Keys.Escape))
            {
                Environment.Exit(0);
            }

            // Pressing C restarts calibration from the first grid point; it is detected only on
            // the key's change from up to down.
            if (this.oldKeyboard.IsKeyUp(Keys.C) && keyboard.IsKeyDown(Keys.C))
            {
                this.desired.Clear ();
                this.reported.Clear ();

                // Create a grid for the input points.
                Int32 width = this.GraphicsDevice.Viewport.Width;
                Int32 height = this.GraphicsDevice.Viewport.Height;
                // With gridCount 3 both loops include their end values, giving 4 by 4 = 16 points
                // inset by 128 pixels; on a 1024-wide viewport, x = 1 gives 128 + 768*1/3 = 384,
                // stored as 0.375.
                Int32 gridCount = 3;
                Int32 offsetX = 128;
                Int32 offsetY = 128;

                for (Int32 x = 0; x <= gridCount; x++) {
                    for (Int32 y = 0; y <= gridCount; y++) {
                        var inX = offsetX + (width - 2*offsetX)*x/gridCount;
                        var inY = offsetY + (height - 2*offsetY)*y/gridCount;

                        // Points are stored as fractions of the viewport, the same units as event
                        // and particle positions.
                        this.desired.Add (new Vector2 (1.0f*inX/width, 1.0f*inY/height));
                    }
                }

                this.target = 0;
                // The capture object is given nulls when calibration restarts, before any new
                // pairs are gathered.
                this.ftir.Calibrate (null, null);
            }

            if (this.oldKeyboard.IsKeyUp(Keys.D) && keyboard.IsKeyDown(Keys.D))
            {
                this.drift = !this.drift;
            }

            if (this.oldKeyboard.IsKeyUp(Keys.I) && keyboard.IsKeyDown(Keys.I))
            {
                this.showOutput = false;
            }

            if (this.oldKeyboard.IsKeyUp(Keys.O) && keyboard.IsKeyDown(Keys.O))
            {
                this.showOutput = true;
            }

            if (this.oldKeyboard.IsKeyUp(Keys.F) && keyboard.IsKeyDown(Keys.F))
            {
                this.manager.ToggleFullScreen();
            }

            // Saved only after every key check, so each check compares against the previous frame.
            this.oldKeyboard = keyboard;

            if (this.showOutput)
            {
                this.ftir.PreviewFiltered(this.background);
            }
            else
            {
                this.ftir.PreviewInput(this.background);
            }

            var events = this.ftir.PollEvents(0);
            Equis.Xna.Input.FtirEvent mover = null;
            var jumped = false;

            foreach (var ev in events)
            {
                // An event whose Since is fewer than 15 below its Frame is a candidate; the first
                // becomes mover, and any second one sets jumped so this frame adds no calibration
                // point.
                if (ev.Since + 15 > ev.Frame)
                {
                    if (mover == null)
                    {
                        mover = ev;
                    }
                    else
                    {
                        jumped = true;
                    }
                }

                // Size grows with the square root of Mass; press and release events get at least
                // 1000, so they start about 28.6 pixels wide (1000 / 35) and shrink to a quarter
                // of that.
                var size = (Single) Math.Sqrt(ev.Mass);

                if (ev.Press || ev.Release)
                {
                    size = Math.Max (size, 1000.0f);
                }

                var part = new Particle
                    {
                        Position = ev.Position,
                        Velocity = this.drift ? new Vector2(0, -0.2f) : Vector2.Zero,
                        StartRadius = size / 35.0f,
                    };

                if (ev.Press)
                {
                    part.StartColor = new Color(0.4f, 1.0f, 0.4f, 0.75f);
                }
                else if (ev.Release)
                {
                    part.StartColor = new Color(0.0f, 0.6f, 1.0f, 0.75f);
                }
                else
                {
                    part.StartColor = new Color(1.0f, 0.8f, 0.0f, 0.5f);
                }

                // Same colour with zero alpha, so the bubble fades out over its two-second life.
                part.EndColor = new Color(part.StartColor, 0.0f);
                part.EndRadius = part.StartRadius / 4.0f;

                part.StartTime = seconds;
                part.LifeTime = 2;
                this.particles.Add(part);
            }

            // If we're currently calibrating, then use the mover as a point
            if (this.target >= 0 && mover != null && !jumped)
            {
                // reported[target - 1] is the last recorded point; this index is valid because
                // target equals reported.Count here.
                var last = (this.reported.Count > 0) ? this.reported [this.target - 1] : Vector2.Zero;

                // A new point is taken only if it lies at least 0.05 screen fractions from the
                // previous one, so a touch still resting on the last target is not recorded again
                // for the next.
                if (this.reported.Count <= 0 || Vector2.Distance (last, mover.Position) >= 0.05)
                {
                    if (this.target != this.reported.Count)
                    {
                        throw new InvalidOperationException ("Calibration out of order.");
                    }

                    this.reported.Add (mover.Position);
                    this.target++;

                    // After the sixteenth point both arrays, paired by index, go to Calibrate, and
                    // target becomes -1, which ends collection and hides the marker in Draw.
                    if (this.target >= this.desired.Count)
                    {
                        this.ftir.Calibrate(this.desired.ToArray (), this.reported.ToArray ());
                        this.target = -1;
                    }
                }
            }
            
            base.Update(now);
        }

        protected override void Draw(GameTime now)
        {
            var seconds = (Single)now.TotalGameTime.TotalSeconds;
            var device = this.GraphicsDevice;

            device.Clear(Color.Black);

            // For dots
            var origin = new Vector2(this.circle.Width/2.0f, this.circle.Height/2.0f);

            // Draw sprite
            this.batch.Begin(SpriteBlendMode.AlphaBlend, SpriteSortMode.Deferred, SaveStateMode.SaveState);

            // The source rectangle trims the 1024 by 512 background to the capture format's size
            // before it is scaled to the whole viewport.
            var sourceRect = new Rectangle(0, 0, this.ftir.Format.Width, this.ftir.Format.Height);
            var destRect = new Rectangle(0, 0, device.Viewport.Width, device.Viewport.Height);

            this.batch.Draw(this.background, destRect, sourceRect, Color.White);

            // Bubbles
            foreach (var part in this.particles)
            {
                // lifeFraction runs from 0 at StartTime to 1 after LifeTime seconds; older
                // particles are skipped but stay in the list.
                var lifeFraction = (seconds - part.StartTime)/part.LifeTime;

                if (lifeFraction > 1.0f)
                {
                    continue;
                }

                // Velocity is in viewport fractions per second, so with drift on a bubble rises a
                // fifth of the screen height each second.
                var finalPos = part.Position + part.Velocity*(seconds - part.StartTime);
                finalPos.X *= device.Viewport.Width;
                finalPos.Y *= device.Viewport.Height;

                var finalColor = Color.Lerp(part.StartColor, part.EndColor, lifeFraction);

                // Dividing by the texture width makes the drawn sprite width equal the
                // interpolated radius in pixels.
                var finalScale = MathHelper.Lerp(part.StartRadius, part.EndRadius, lifeFraction)/this.circle.Width;

                this.batch.Draw(this.circle, finalPos, null, finalColor,
                                0.0f,
                                origin,
                                finalScale,
                                SpriteEffects.None,
                                0.0f);
            }

            // Calibration?
            if (this.target >= 0)
            {
                // The white marker shows the grid point that the next accepted touch will be
                // paired with.
                var desired = this.desired[this.target];
                desired.X *= device.Viewport.Width;
                desired.Y *= device.Viewport.Height;

                this.batch.Draw (this.circle, desired, null, Color.White, 0.0f, origin, 1.0f, SpriteEffects.None, 0.0f);
            }

            this.batch.End();

            base.Draw(now);
        }

        #endregion

        #region Private Fields

        private readonly GraphicsDeviceManager manager;
        private readonly Random random = new Random();

        private SpriteBatch batch;

        private Texture2D background;
        private Texture2D circle;

        private readonly Equis.Xna.Input.Ftir ftir;

        private List <Particle> particles = new List<Particle>();

        private Boolean showOutput;
        private Boolean drift;
        private KeyboardState oldKeyboard;

        private List <Vector2> desired = new List<Vector2> ();
        private List <Vector2> reported = new List<Vector2> ();

        /// <summary>
        /// -1 means no calibration is in progress; otherwise it is the index into desired of the
        /// awaited point.
        /// </summary>
        private Int32 target = -1;

        #endregion
    }
}
