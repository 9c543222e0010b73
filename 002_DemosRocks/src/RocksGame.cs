/*
 * Runs a touch-screen shooting game: asteroids fall from the top of an orthographic scene, and
 * each press fires a guided rocket from a saucer near the bottom toward that point, with score
 * gained for hits and lost for shots and escapes. Input arrives each frame as FtirEvent values,
 * built from mouse clicks and, when a capture object exists, polled from it. Update combines the
 * events, steers rockets through the missiles map keyed by session id, runs the key toggles, then
 * advances and culls every entry in the shared shapes list that Draw renders in order. A
 * four-point calibration mode is driven by calibrationIndex: the C key arms it, each rocket hit on
 * the calibration asteroid advances it, and UpdateCalibrationAsteroid finishes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Equis.Xna.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Demos.Rocks
{
    public class RocksGame : Game
    {
        /// <summary>
        /// Membership in this array is what marks a shape as an asteroid, both for clearing rocks
        /// when calibration starts and for the hit test in RocketArrived, and it is checked by
        /// exact string match against ModelPath, so LargeAsteroidModel and SmallAsteroidModel must
        /// keep the same strings.
        /// </summary>
        public static readonly string[] AsteroidModels = new[]
        {
            "Models\\asteroid1",
            "Models\\asteroid2",
        };

        /// <summary>
        /// These paths are relative to the content folder; the constructor prefixes them with
        /// "Content" before opening the audio files.
        /// </summary>
        public static readonly string AudioEngineFile = "Audio\\rocks.xgs";
        public static readonly string SoundBankFile = "Audio\\rocks.xsb";
        public static readonly string WaveBankFile = "Audio\\rocks.xwb";

        public static readonly string SaucerModel = "Models\\p1_saucer";

        public static readonly string LargeAsteroidModel = "Models\\asteroid1";
        public static readonly string SmallAsteroidModel = "Models\\asteroid2";
        public static readonly string RocketModel = "Models\\p1_rocket";

        public static readonly string LargeAsteroidTexture = "Textures\\asteroid1";
        public static readonly string SmallAsteroidTexture = "Textures\\asteroid2";

        private readonly GraphicsDeviceManager graphicsManager;
        private readonly Ftir ftir;
        private readonly ContentManager contentManager;
        private readonly AudioEngine audioEngine;
        private readonly WaveBank waveBank;
        private readonly SoundBank soundBank;
        /// <summary>
        /// Every updated and drawn object, in draw order; the background is inserted at index 0 so
        /// it is drawn first, and deleted entries are disposed and removed at the end of each
        /// Update.
        /// </summary>
        private readonly List <Shape> shapes = new List<Shape>();
        /// <summary>
        /// Links a touch session id, or a self-play id, to the rocket it steers; rockets also live
        /// in shapes, and removing an entry here only stops the steering.
        /// </summary>
        private readonly Dictionary<int, GuidedShape> missiles = new Dictionary<int, GuidedShape>();
        private string baseTitle;
        private KeyboardState oldKeyboardState;
        private MouseState oldMouseState;
        private Matrix projection, view;
        /// <summary>
        /// Calibration state: -2 idle, -1 requested by the C key and started on the next Update, 0
        /// to Length-1 the target now shown, and Length meaning every target was hit.
        /// </summary>
        private int calibrationIndex = -2;
        /// <summary>
        /// Real time of the last press seen while polling the capture object; 30 seconds past it
        /// the game counts as idle and plays itself.
        /// </summary>
        private TimeSpan lastEvent = TimeSpan.Zero;
        private TimeSpan nextAsteroidSpawn = TimeSpan.Zero;
        private Particles particles;
        private Particle scoreParticle;
        private Shape saucer;
        private Background background;
        private int score;
        private bool showEvents, showInput, showOutput;
        private Texture2D previewTexture;
        private Shape calibrationAsteroid;
        private int viewportWidth;
        private bool selfPlay;
        /// <summary>
        /// Game-time seconds of the last accepted calibration sample, used to allow at most one
        /// sample every 2 seconds.
        /// </summary>
        private double calibrationLastEvent;
        /// <summary>
        /// Expected holds the target points in viewport pixels until they are scaled to 0..1
        /// fractions on completion; actual holds the event position recorded for each target.
        /// </summary>
        private Vector2[] calibrationExpected, calibrationActual;
        /// <summary>
        /// Increments once per self-play rocket, giving each its own key in missiles starting well
        /// above the id 1 that mouse clicks use.
        /// </summary>
        private int selfPlayId = 1000000;

        /// <summary>
        /// With muteSound the three audio objects stay null, and every cue and the per-frame engine
        /// update check for null before use.
        /// </summary>
        public RocksGame(bool muteSound)
            : base()
        {
            this.Window.Title = "FTIR Demo";
            this.graphicsManager = new GraphicsDeviceManager(this);
            this.graphicsManager.IsFullScreen = true;
            // The result can be null; each later use of ftir is guarded, so the game then runs on
            // mouse input alone.
            this.ftir = Ftir.FromCapture(null);

            this.contentManager = new ContentManager(this.Services, "Content");

            if (muteSound)
            {
                this.audioEngine = null;
                this.waveBank = null;
                this.soundBank = null;
            }
            else
            {
                this.audioEngine = new AudioEngine(Path.Combine("Content", AudioEngineFile));
                this.waveBank = new WaveBank(this.audioEngine, Path.Combine("Content", WaveBankFile));
                this.soundBank = new SoundBank(this.audioEngine, Path.Combine("Content", SoundBankFile));
            }

            // This replaces the list built by the field initializer; it is empty either way until
            // Initialize fills it.
            this.shapes = new List<Shape>();
        }

        /// <summary>
        /// The index test comes first, so calibrationExpected is read only while the index is
        /// non-negative, which happens only after the arrays are built; -2, -1 and Length all give
        /// false.
        /// </summary>
        private bool Calibrating { get { return this.calibrationIndex >= 0 && this.calibrationIndex < this.calibrationExpected.Length; } }

        public GraphicsDeviceManager GraphicsManager { get { return this.graphicsManager; } }
        public ContentManager ContentManager { get { return this.contentManager; } }

        public Matrix Projection { get { return this.projection; } }
        public Matrix View { get { return this.view; } }

        public IEnumerable<Shape> Shapes { get { return this.shapes; } }

        /// <summary>
        /// Requests one present per refresh, no multisampling and a discarding swap; in full screen
        /// the back buffer takes the adapter's current display mode size, overriding the preferred
        /// size taken from the capture format.
        /// </summary>
        private void OnPreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs args)
        {
            PresentationParameters p = args.GraphicsDeviceInformation.PresentationParameters;
            p.PresentationInterval = PresentInterval.One;
            p.MultiSampleType = MultiSampleType.None;
            p.SwapEffect = SwapEffect.Discard;

            if (p.IsFullScreen)
            {
                p.BackBufferWidth = args.GraphicsDeviceInformation.Adapter.CurrentDisplayMode.Width;
                p.BackBufferHeight = args.GraphicsDeviceInformation.Adapter.CurrentDisplayMode.Height;
            }
        }

        /// <summary>
        /// Blocks until the capture format reports a nonzero width, checking every half second, so
        /// the back buffer can be sized to the camera frame; all shapes are created before
        /// base.Initialize, which in XNA calls LoadContent and so sets them up.
        /// </summary>
        protected override void Initialize()
        {
            this.Window.AllowUserResizing = true;
            this.graphicsManager.PreferMultiSampling = false;
            if (this.ftir != null)
            {
                while (this.ftir.Format.Width == 0)
                {
                    Thread.Sleep(500);
                }

                this.graphicsManager.PreferredBackBufferWidth = this.ftir.Format.Width;
                this.graphicsManager.PreferredBackBufferHeight = this.ftir.Format.Height;
            }

            this.graphicsManager.PreparingDeviceSettings += this.OnPreparingDeviceSettings;
            this.graphicsManager.SynchronizeWithVerticalRetrace = true;
            this.graphicsManager.ApplyChanges();

            this.baseTitle = this.Window.Title;
            this.IsMouseVisible = true;

            this.saucer = new Shape(this);
            this.saucer.ModelPath = RocksGame.SaucerModel;
            this.saucer.Position = Vector3.Down * 7000;
            // A 90-degree turn about the left axis, applied once here, sets the saucer's facing
            // for the whole game.
            this.saucer.Rotation = Quaternion.CreateFromAxisAngle(Vector3.Left, MathHelper.ToRadians(90));
            this.saucer.AmbientLightColor = Vector3.One * 0.2f;
            this.saucer.DiffuseLightColor = Vector3.One * 0.4f;
            this.saucer.SpecularLightColor = Vector3.One * 0.4f;
            this.shapes.Add(this.saucer);

            this.particles = new Particles(this);
            // The score text starts at the origin and is moved every frame in Update to 20 pixels
            // inside the bottom-right corner.
            this.scoreParticle = this.particles.AddText(this.score.ToString(), new Vector2(0, 0));
            this.scoreParticle.Origin = new Vector2(1, 1);
            this.scoreParticle.StartScale = this.scoreParticle.EndScale = 0.75f;
            this.shapes.Add(particles);

            // Built here but added to shapes only when a calibration run starts.
            this.calibrationAsteroid = new Shape(this);
            this.calibrationAsteroid.ModelPath = RocksGame.SmallAsteroidModel;
            this.calibrationAsteroid.TexturePath = RocksGame.SmallAsteroidTexture;
            this.calibrationAsteroid.Scale = new Vector3(0.5f, 0.5f, 0.5f);
            this.calibrationAsteroid.AngularVelocity = Quaternion.CreateFromYawPitchRoll(
                MathHelper.ToRadians(45),
                MathHelper.ToRadians(30),
                MathHelper.ToRadians(60));

            this.background = new Background(this);
            this.background.TexturePath = "Textures\\B1_stars";
            // Inserting at index 0 puts the background ahead of the saucer and particles in both
            // the update and the draw loop.
            this.shapes.Insert(0, this.background);

            base.Initialize();
        }

        protected override void LoadContent()
        {
            // Each shape already in the list is set up, and capture starts only after that, so
            // events are not polled before content exists.
            foreach (Shape shape in this.shapes)
            {
                shape.Setup();
            }

            if (this.ftir != null)
            {
                this.ftir.Start();
            }
        }

        protected override void UnloadContent()
        {
            // Capture is stopped before content is released.
            if (this.ftir != null)
            {
                this.ftir.Stop();
            }

            this.contentManager.Unload();
        }

        /// <summary>
        /// Called after calibrationIndex changes. In range, it moves the asteroid onto the z = 0
        /// plane under the current pixel target and beeps; otherwise it ends the run, calling
        /// ftir.Calibrate only when every target was hit (index equals Length), and always hides
        /// the asteroid and resets to idle.
        /// </summary>
        private void UpdateCalibrationAsteroid()
        {
            if (this.Calibrating)
            {
                this.calibrationAsteroid.Position = GameTools.UnprojectToZeroPlane(
                    this, this.calibrationExpected[this.calibrationIndex]);

                if (this.soundBank != null)
                {
                    this.soundBank.PlayCue("calibrate_beep");
                }
            }
            else
            {
                if (this.ftir != null &&
                    this.calibrationExpected != null && this.calibrationIndex == this.calibrationExpected.Length)
                {
                    // Expected points are turned into fractions of the viewport to match the 0..1
                    // event positions kept in calibrationActual; on a 1024x768 viewport the target
                    // (256, 192) becomes (0.25, 0.25).
                    int width = this.GraphicsDevice.Viewport.Width;
                    int height = this.GraphicsDevice.Viewport.Height;
                    for (int i = 0; i < this.calibrationExpected.Length; i++)
                    {
                        this.calibrationExpected[i].X /= width;
                        this.calibrationExpected[i].Y /= height;
                    }

                    this.ftir.Calibrate(this.calibrationExpected, this.calibrationActual);
                }

                // This branch also runs for an Alt+C cancel, which arrives with index -2 and so
                // skips the Calibrate call above.
                this.calibrationAsteroid.Deleted = true;

                if (this.soundBank != null)
                {
                    this.soundBank.PlayCue("calibrate_done");
                }

                this.calibrationIndex = -2;
                this.calibrationExpected = null;
                this.calibrationActual = null;
            }
        }

        /// <summary>
        /// One frame: camera and saucer layout, calibration start, asteroid spawning, event
        /// collection, self-play, event dispatch, key toggles, video preview, then updating and
        /// culling shapes and missiles.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            GraphicsDevice device = this.graphicsManager.GraphicsDevice;
            this.viewportWidth = device.Viewport.Width;

            if (this.ftir != null)
            {
                this.Window.Title = String.Format(
                    @"{0} (FPS: render={1:F} format={2:F} camera={3:F})",
                    this.baseTitle,
                    device.DisplayMode.RefreshRate,
                    this.ftir.Format.FramesPerSecond,
                    this.ftir.RealFramesPerSecond);
            }

            // The view is 20000 units wide and 20000/aspect tall, centred on the origin, so x runs
            // from -10000 to 10000 and y from -10000/aspect to 10000/aspect.
            float aspect = (float)device.Viewport.Width / device.Viewport.Height;
            this.scoreParticle.Position = new Vector2(device.Viewport.Width - 20, device.Viewport.Height - 20);
            // The score is hidden while events are shown or calibration runs, and any value at or
            // below zero is shown as 0.
            if (this.showEvents || this.Calibrating)
            {
                this.scoreParticle.Text = "";
            }
            else if (this.score <= 0)
            {
                this.scoreParticle.Text = "0";
            }
            else
            {
                this.scoreParticle.Text = this.score.ToString();
            }

            this.view = Matrix.CreateLookAt(Vector3.Backward * 10000, Vector3.Zero, Vector3.Up);
            this.projection = Matrix.CreateOrthographic(20000, 20000 / aspect, 1, 50000);

            Vector3 saucerPosition = this.saucer.Position;
            // Keeps the saucer at the same fraction of the view height; with a 1.6 aspect the view
            // spans y from -6250 to 6250 and the saucer sits at -5000.
            saucerPosition.Y = -8000 / aspect;
            this.saucer.Position = saucerPosition;

            // Starts the calibration requested by the C key by removing every asteroid, including
            // a leftover calibration asteroid whose model is in AsteroidModels, so the next line
            // clears its Deleted flag again.
            if (this.calibrationIndex == -1)
            {
                foreach (Shape shape in this.shapes)
                {
                    if (Array.IndexOf(AsteroidModels, shape.ModelPath) >= 0)
                    {
                        shape.Deleted = true;
                    }
                }

                this.calibrationAsteroid.Deleted = false;
                this.calibrationAsteroid.Setup();
                // The calibration asteroid may still be in the list from an earlier run, so it is
                // added only once.
                if (!this.shapes.Contains(this.calibrationAsteroid))
                {
                    this.shapes.Add(this.calibrationAsteroid);
                }

                // Targets sit a quarter of the size in from each edge, in clockwise order from
                // top-left; on 1024x768 they are (256,192), (768,192), (768,576) and (256,576).
                int calibrateOffsetX = device.Viewport.Width / 4;
                int calibrateOffsetY = device.Viewport.Height / 4;
                int leftX = device.Viewport.X + calibrateOffsetX;
                int topY = device.Viewport.Y + calibrateOffsetY;
                int rightX = device.Viewport.X + device.Viewport.Width - calibrateOffsetX;
                int bottomY = device.Viewport.Y + device.Viewport.Height - calibrateOffsetY;

                this.calibrationExpected = new Vector2[]
                {
                    new Vector2(leftX, topY),
                    new Vector2(rightX, topY),
                    new Vector2(rightX, bottomY),
                    new Vector2(leftX, bottomY),
                };

                this.calibrationActual = new Vector2[this.calibrationExpected.Length];
                this.calibrationIndex = 0;
                this.UpdateCalibrationAsteroid();
            }

            // The delay is 1/log10(2 + score) seconds: score 0 gives about 3.3 s, score 8 gives 1
            // s and score 98 gives 0.5 s. Rocks start at y = 10000, above the top edge whenever
            // aspect exceeds 1, and fall faster under the -500 acceleration.
            if (!this.Calibrating && gameTime.TotalGameTime > this.nextAsteroidSpawn)
            {
                this.nextAsteroidSpawn = gameTime.TotalGameTime + TimeSpan.FromSeconds(1.0 / Math.Log(2 + this.score, 10));

                Shape asteroid = new Shape(this);
                asteroid.ModelPath = RocksGame.LargeAsteroidModel;
                asteroid.TexturePath = RocksGame.LargeAsteroidTexture;
                asteroid.Position = new Vector3(GameTools.RandomFloat(-10000, 10000), 10000, 0);
                asteroid.Velocity = new Vector3(GameTools.RandomFloat(-1000, 1000), -1000, 0);
                asteroid.Acceleration = new Vector3(0, -500, 0);
                asteroid.AngularVelocity = Quaternion.CreateFromAxisAngle(GameTools.RandomVector3(), GameTools.RandomFloat(1, 10));
                asteroid.AmbientLightColor = Vector3.One * 0.15f;
                asteroid.DiffuseLightColor = Vector3.One * 0.5f;
                asteroid.SpecularLightColor = Vector3.One * 0.6f;
                asteroid.Setup();
                this.shapes.Add(asteroid);
            }

            // A left click is turned into a press and a left release into a release, both with
            // session id 1, a position as a fraction of the viewport and a fourth argument of
            // twice the minimum blob mass setting.
            List<FtirEvent> events = new List<FtirEvent>();
            MouseState mouse = Mouse.GetState();
            if (mouse.LeftButton == ButtonState.Pressed &&
                this.oldMouseState.LeftButton == ButtonState.Released)
            {
                events.Add(new FtirEvent(1, mouse.X / (float)device.Viewport.Width, mouse.Y / (float)device.Viewport.Height, 2 * Settings.Default.BlobMinimumMass));
            }
            else if (mouse.LeftButton == ButtonState.Released &&
                this.oldMouseState.LeftButton == ButtonState.Pressed)
            {
                events.Add(new FtirEvent(-1, mouse.X / (float)device.Viewport.Width, mouse.Y / (float)device.Viewport.Height, 2 * Settings.Default.BlobMinimumMass));
            }

            this.oldMouseState = mouse;

            // Self-play runs when switched on with S or after 30 seconds of real time without a
            // press, and never during calibration.
            TimeSpan selfPlayStopTime = this.lastEvent + TimeSpan.FromSeconds(30);
            bool idle = selfPlayStopTime < gameTime.TotalRealTime;
            if (!this.Calibrating && (this.selfPlay || idle))
            {
                // Starts at -1 and grows by one for each consecutive random draw equal to 0, so no
                // rocket fires unless at least two draws in a row hit 0.
                int numRockets = -1;
                while (GameTools.RandomInt(0, 5) == 0)
                {
                    numRockets++;
                }

                for (int r = 0; r < numRockets; r++)
                {
                    Vector2 target;

                    // The bounds check keeps the random index inside the list; when it picks a
                    // large asteroid, the aim is its screen position jittered up to 50 pixels
                    // sideways and up to 200 pixels lower on screen, where a falling rock is
                    // heading.
                    int index = GameTools.RandomInt(0, this.shapes.Count);
                    if (index < this.shapes.Count &&
                        this.shapes[index].ModelPath == RocksGame.LargeAsteroidModel)
                    {
                        Vector3 projected = this.GraphicsManager.GraphicsDevice.Viewport.Project(
                            this.shapes[index].Position, this.Projection, this.View, Matrix.Identity);
                        target.X = projected.X + GameTools.RandomFloat(-50, 50);
                        target.Y = projected.Y + GameTools.RandomFloat(0, 200);
                    }
                    else
                    {
                        target.X = GameTools.RandomFloat(0, device.Viewport.Width);
                        target.Y = GameTools.RandomFloat(0, device.Viewport.Height);
                    }

                    // Only on-screen targets fire, and each costs a point, like a player shot,
                    // with the score floored at 0.
                    if (target.X >= 0 && target.X <= device.Viewport.Width &&
                        target.Y >= 0 && target.Y <= device.Viewport.Height)
                    {
                        this.FireRocketAt(selfPlayId++, GameTools.UnprojectToZeroPlane(this, target));
                        this.score = Math.Max(0, this.score - 1);
                    }
                }
            }

            if (this.ftir != null)
            {
                events.AddRange(this.ftir.PollEvents(Settings.Default.BlobMinimumMass));
                // Mouse events are already in the list, so clicks count as activity too, but only
                // when a capture object exists.
                if (events.Count(e => e.Press) > 0)
                {
                    this.lastEvent = gameTime.TotalRealTime;
                }
            }

            // With event display on and not calibrating, every event is drawn as a drifting
            // particle at its pixel position, green for a press, red for a release and faint blue
            // otherwise.
            if (!this.showEvents || this.Calibrating)
            {
                this.particles.Drift = Vector2.Zero;
            }
            else
            {
                this.particles.Drift = new Vector2(0, -150);
                float pixelsPerDipsWidth = device.Viewport.Width;
                float pixelsPerDipsHeight = device.Viewport.Height;
                // The size of each drawn event scales with viewport width over the 20000-unit view
                // width, doubled for a press or release.
                foreach (FtirEvent e in events)
                {
                    float scale = (float)device.Viewport.Width / 20000;
                    float left = e.Position.X * pixelsPerDipsWidth;
                    float top = e.Position.Y * pixelsPerDipsHeight;

                    Vector4 color;
                    if (e.Press)
                    {
                        color = new Vector4(0.5f, 1, 0.5f, 1);
                        scale *= 2;
                    }
                    else if (e.Release)
                    {
                        color = new Vector4(1, 0.5f, 0.5f, 1);
                        scale *= 2;
                    }
                    else
                    {
                        color = new Vector4(0.4f, 0.4f, 0.8f, 0.5f);
                    }

                    this.particles.AddFtirEvent(new Vector2(left, top), scale * e.Mass, color);
                }
            }

            // Only the first event of a frame is used, it needs a positive mass, and samples are
            // at least 2 seconds of game time apart. Each sample stores its position for the
            // current target and fires an untracked rocket (id -1) at the asteroid; the index
            // advances only when that rocket hits, in RocketArrived, so later samples overwrite
            // the same slot until then.
            if (this.Calibrating)
            {
                if (events.Count >= 1 && events[0].Mass > 0)
                {
                    if (this.calibrationLastEvent + 2 < gameTime.TotalGameTime.TotalSeconds)
                    {
                        this.calibrationActual[this.calibrationIndex] = events[0].Position;
                        this.FireRocketAt(-1, this.calibrationAsteroid.Position);
                        this.calibrationLastEvent = gameTime.TotalGameTime.TotalSeconds;
                    }
                }
            }
            else if (!this.showEvents && events.Count > 0)
            {
                // A press fires a rocket steered by its session id; a release ends the steering;
                // any other event moves the target of that session's live rocket, or forgets a
                // rocket that was deleted.
                foreach (FtirEvent e in events)
                {
                    if (e.Press)
                    {
                        // The limit is redrawn between 10 and 30 each time, and break drops every
                        // remaining event of this frame, releases and moves included.
                        if (this.missiles.Count > GameTools.RandomFloat(10, 30))
                        {
                            break;
                        }

                        Vector2 position = e.Position;
                        position.X *= this.GraphicsDevice.Viewport.Width;
                        position.Y *= this.GraphicsDevice.Viewport.Height;
                        this.FireRocketAt(e.SessionId, GameTools.UnprojectToZeroPlane(this, position));
                        this.score = Math.Max(0, this.score - 1);
                    }
                    else if (e.Release)
                    {
                        this.missiles.Remove(e.SessionId);
                    }
                    else
                    {
                        GuidedShape missile;
                        if (this.missiles.TryGetValue(e.SessionId, out missile))
                        {
                            if (missile.Deleted)
                            {
                                this.missiles.Remove(e.SessionId);
                            }
                            else
                            {
                                Vector2 position = e.Position;
                                position.X *= this.GraphicsDevice.Viewport.Width;
                                position.Y *= this.GraphicsDevice.Viewport.Height;
                                missile.Target = GameTools.UnprojectToZeroPlane(
                                    this, position);
                            }
                        }
                    }
                }
            }

            // The toggles below react only when a key goes down this frame, compared with the
            // previous keyboard state, so holding a key acts once; Escape acts on the held state.
            KeyboardState keyboard = Keyboard.GetState();
            if (keyboard.IsKeyDown(Keys.Escape))
            {
                this.Exit();
            }

            if (keyboard.IsKeyDown(Keys.A) && oldKeyboardState.IsKeyUp(Keys.A))
            {
                this.score += (int)GameTools.RandomFloat(500, 1000);
            }

            // Input and output preview are mutually exclusive: switching one on switches the other
            // off.
            if (keyboard.IsKeyDown(Keys.I) && oldKeyboardState.IsKeyUp(Keys.I))
            {
                this.showInput = !this.showInput;
                if (this.showInput)
                {
                    this.showOutput = false;
                }
            }

            if (keyboard.IsKeyDown(Keys.O) && oldKeyboardState.IsKeyUp(Keys.O))
            {
                this.showOutput = !this.showOutput;
                if (this.showOutput)
                {
                    this.showInput = false;
                }
            }

            if (keyboard.IsKeyDown(Keys.S) && this.oldKeyboardState.IsKeyUp(Keys.S))
            {
                if (!this.selfPlay)
                {
                    if (this.soundBank != null)
                    {
                        this.soundBank.PlayCue("calibrate_beep");
                    }

                    this.selfPlay = true;
                }
                else
                {
                    if (this.soundBank != null)
                    {
                        this.soundBank.PlayCue("calibrate_done");
                    }

                    this.selfPlay = false;
                }
            }

            if (keyboard.IsKeyDown(Keys.C) && this.oldKeyboardState.IsKeyUp(Keys.C))
            {
                // Alt+C cancels: the index is set to -2 before calling UpdateCalibrationAsteroid,
                // so it takes the finishing branch without calibrating, while Calibrate(null,
                // null) is passed to the capture object. Plain C only arms calibration for the
                // next frame.
                if (keyboard.IsKeyDown(Keys.LeftAlt) || keyboard.IsKeyDown(Keys.RightAlt))
                {
                    this.calibrationIndex = -2;
                    if (this.ftir != null)
                    {
                        this.ftir.Calibrate(null, null);
                    }

                    this.UpdateCalibrationAsteroid();
                }
                else
                {
                    this.calibrationIndex = -1;
                }
            }

            if (keyboard.IsKeyDown(Keys.E) && oldKeyboardState.IsKeyUp(Keys.E))
            {
                this.showEvents = !this.showEvents;
            }

            if (keyboard.IsKeyDown(Keys.F) && oldKeyboardState.IsKeyUp(Keys.F))
            {
                this.graphicsManager.ToggleFullScreen();
            }

            if (this.ftir != null)
            {
                if (this.showInput || this.showOutput)
                {
                    VideoFormat format = this.ftir.Format;
                    // The preview texture is rebuilt whenever the capture frame size differs from
                    // it, and the background shows it as its video frame.
                    if (this.previewTexture == null ||
                        this.previewTexture.Width != format.Width ||
                        this.previewTexture.Height != format.Height)
                    {
                        this.previewTexture = new Texture2D(
                            device, format.Width, format.Height, 1, TextureUsage.None, SurfaceFormat.Color);
                    }

                    this.background.VideoFrame = this.previewTexture;
                }

                if (this.showInput)
                {
                    this.ftir.PreviewInput(this.previewTexture);
                }
                else if (this.showOutput)
                {
                    this.ftir.PreviewFiltered(this.previewTexture);
                }
                else
                {
                    this.background.VideoFrame = null;
                }
            }

            this.oldKeyboardState = keyboard;

            this.IsMouseVisible = !this.graphicsManager.IsFullScreen;

            // A shape that passes below y = -10000 is deleted; if it crossed inside x from -7000
            // to 7000 it also costs score/20, at least 1, so a score of 300 loses 15.
            foreach (Shape shape in this.shapes)
            {
                shape.Update(gameTime);

                if (shape.Position.Y < -10000)
                {
                    int keepoutZone = 3000;
                    if (shape.Position.X > -10000 + keepoutZone && shape.Position.X < 10000 - keepoutZone)
                    {
                        // Oops, someone didn't swat this one.
                        int decay = Math.Max(1, this.score / 20);
                        this.score = Math.Max(0, this.score - decay);
                    }

                    shape.Deleted = true;
                }
            }

            // Keys are collected first and removed afterwards because the dictionary cannot be
            // changed while it is being enumerated.
            List<int> deadMissiles = new List<int>();
            foreach (KeyValuePair<int, GuidedShape> missile in this.missiles)
            {
                if (missile.Value.Deleted)
                {
                    deadMissiles.Add(missile.Key);
                }
            }

            foreach (int deadMissile in deadMissiles)
            {
                this.missiles.Remove(deadMissile);
            }

            // Deleted shapes are disposed as they leave the list, so nothing may use a shape once
            // its Deleted flag has been processed here.
            this.shapes.RemoveAll(
                delegate(Shape shape)
                {
                    if (shape.Deleted)
                    {
                        shape.Dispose();
                        return true;
                    }

                    return false;
                });

            if (this.audioEngine != null)
            {
                this.audioEngine.Update();
            }

            base.Update(gameTime);
        }

        /// <summary>
        /// Shapes are drawn in list order; while events are shown and no calibration runs, only
        /// particle and background shapes are drawn.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            GraphicsDevice device = this.graphicsManager.GraphicsDevice;

            device.Clear(Color.Black);

            foreach (Shape shape in this.shapes)
            {
                bool show = true;

                if (this.showEvents && !this.Calibrating)
                {
                    show = shape is Particles || shape is Background;
                }

                if (show)
                {
                    shape.Draw(gameTime);
                }
            }

            base.Draw(gameTime);
        }

        /// <summary>
        /// Targets within 2000 units of the saucer are ignored. A rocket starts at the saucer
        /// moving along +z, lives 5 seconds and reports through RocketArrived; a non-negative id
        /// registers it in missiles, replacing any rocket already steered under that id, which
        /// keeps flying unsteered.
        /// </summary>
        public void FireRocketAt(int id, Vector3 target)
        {
            if ((target - this.saucer.Position).Length() > 2000)
            {
                GuidedShape rocket = new GuidedShape(this);
                rocket.ModelPath = RocksGame.RocketModel;
                rocket.Position = this.saucer.Position;
                rocket.Velocity = new Vector3(0, 0, 5000);
                rocket.Target = target;
                rocket.MaxAcceleration = 20000;
                rocket.MaxAngularVelocity = MathHelper.ToRadians(360);
                rocket.DiffuseLightColor = Vector3.One * 0.4f;
                rocket.SpecularLightColor = Vector3.One * 0.1f;
                rocket.Lifespan = 5.0f;
                rocket.Arrived += this.RocketArrived;
                rocket.Setup();

                this.shapes.Add(rocket);
                if (id >= 0)
                {
                    this.missiles[id] = rocket;
                }

                if (this.soundBank != null)
                {
                    this.soundBank.PlayCue("rocket_launch");
                }
            }
        }

        /// <summary>
        /// The rocket is always removed. Every live asteroid with a loaded model is tested by
        /// moving each mesh's bounding sphere centre through its bone transform, the shape's
        /// rotation and its position, and it counts as hit when the target lies within the sphere
        /// radius plus 500.
        /// </summary>
        private void RocketArrived(GameTime time, GuidedShape rocket)
        {
            rocket.Deleted = true;

            foreach (Shape shape in this.shapes)
            {
                bool hit = false;
                if (Array.IndexOf(AsteroidModels, shape.ModelPath) >= 0 && shape.Model != null && !shape.Deleted)
                {
                    foreach (ModelMesh mesh in shape.Model.Meshes)
                    {
                        BoundingSphere sphere = mesh.BoundingSphere;
                        Vector3 localCenter = Vector3.Transform(sphere.Center, mesh.ParentBone.Transform);
                        Vector3 center = Vector3.Transform(localCenter, shape.Rotation) + shape.Position;
                        if (Vector3.Distance(rocket.Target, center) < sphere.Radius + 500)
                        {
                            hit = true;
                            break;
                        }
                    }
                }

                if (hit)
                {
                    if (this.soundBank != null)
                    {
                        this.soundBank.PlayCue("rock_destroy");
                    }

                    // Hitting the calibration asteroid advances to the next target or finishes the
                    // run; a large asteroid scores 10 and bursts into dust; any other asteroid hit
                    // only plays the sound.
                    if (shape == this.calibrationAsteroid)
                    {
                        this.calibrationIndex++;
                        this.UpdateCalibrationAsteroid();
                    }
                    else if (shape.ModelPath == LargeAsteroidModel)
                    {
                        this.score += 10;
                        shape.Deleted = true;
                        particles.AddDust(shape.Position, 100);
                    }
                }
            }

            // The explosion, sized at a tenth of the viewport width, and the miss cue are produced
            // on every arrival, whether or not anything was hit.
            particles.AddExplosion(rocket.Target, .1f * this.viewportWidth);
            if (this.soundBank != null)
            {
                this.soundBank.PlayCue("rocket_miss");
            }
        }
    }
}
