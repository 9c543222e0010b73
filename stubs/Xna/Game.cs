// Stand-in for XNA 3.1: the game loop, its window (Windows Forms) and the graphics device manager.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework
{
    /// <summary>
    /// Imitates XNA 3.1's game loop. Run opens a Windows Forms window, makes the device through the
    /// GraphicsDeviceManager and calls Initialize. It then calls Update in fixed 1/60 s steps and
    /// Draw once per pass, copying the software back buffer into the window until the window closes
    /// or Exit is called. Keys and the left mouse button are passed on to Keyboard and Mouse. A
    /// GraphicsDeviceManager must be made for the game before Run, because Begin calls it.
    /// </summary>
    public class GameTime
    {
        public GameTime(TimeSpan totalRealTime, TimeSpan totalGameTime, TimeSpan elapsedGameTime)
        {
            this.TotalRealTime = totalRealTime;
            this.TotalGameTime = totalGameTime;
            this.ElapsedGameTime = elapsedGameTime;
        }

        public TimeSpan TotalRealTime { get; private set; }
        public TimeSpan TotalGameTime { get; private set; }
        public TimeSpan ElapsedGameTime { get; private set; }
    }

    public class GameServiceContainer : IServiceProvider
    {
        private readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

        /// <summary>
        /// A second provider for the same type replaces the first here, where XNA's AddService
        /// throws.
        /// </summary>
        public void AddService(Type type, object provider) { this.services[type] = provider; }

        public object GetService(Type type)
        {
            object provider;
            return this.services.TryGetValue(type, out provider) ? provider : null;
        }
    }

    public class GameWindow
    {
        private string title = "";
        internal Form Form;

        public bool AllowUserResizing { get; set; }

        public string Title
        {
            get { return this.title; }
            set { this.title = value; if (this.Form != null) this.Form.Text = value; }
        }
    }

    /// <summary>Runs Update at a fixed step of 1/60 s and Draw after it, in a Windows Forms window.</summary>
    public class Game : IDisposable
    {
        internal static readonly TimeSpan Step = TimeSpan.FromTicks(TimeSpan.TicksPerSecond / 60);
        internal GraphicsDeviceManager DeviceManager;
        private TimeSpan totalGameTime, totalRealTime;
        private bool exiting, cursorShown = true;

        public Game()
        {
            this.Window = new GameWindow();
            this.Services = new GameServiceContainer();
            this.Content = new ContentManager(this.Services);
        }

        public GameWindow Window { get; private set; }
        public GameServiceContainer Services { get; private set; }
        public ContentManager Content { get; set; }
        public bool IsMouseVisible { get; set; }

        public GraphicsDevice GraphicsDevice
        {
            get { return this.DeviceManager == null ? null : this.DeviceManager.GraphicsDevice; }
        }

        public void Run()
        {
            var form = this.Window.Form = new GameForm { Text = this.Window.Title };
            form.FormClosed += (s, e) => this.exiting = true;
            this.Begin();
            form.Show();
            var clock = Stopwatch.StartNew();
            var due = TimeSpan.Zero;
            while (!this.exiting)
            {
                Application.DoEvents();
                var now = clock.Elapsed;
                if (now < due)
                {
                    System.Threading.Thread.Sleep(1);
                    continue;
                }

                // A game that falls behind drops the time it cannot catch up, as XNA does.
                if (now - due > TimeSpan.FromTicks(Step.Ticks * 5))
                {
                    due = now;
                }

                while (due <= now && !this.exiting)
                {
                    this.Tick(now);
                    due += Step;
                }

                if (!this.exiting && !form.IsDisposed)
                {
                    this.DrawFrame();
                }
            }

            this.UnloadContent();
            if (!form.IsDisposed)
            {
                form.Close();
            }
        }

        /// <summary>Makes the device, if the manager has not yet, and initializes the game.</summary>
        internal void Begin()
        {
            if (this.GraphicsDevice == null)
            {
                this.DeviceManager.ApplyChanges();
            }

            this.Initialize();
        }

        /// <summary>Runs one fixed step of Update.</summary>
        internal void Tick(TimeSpan totalRealTime)
        {
            this.totalGameTime += Step;
            this.totalRealTime = totalRealTime;
            this.Update(new GameTime(totalRealTime, this.totalGameTime, Step));
        }

        /// <summary>Draws into the back buffer and shows it in the window.</summary>
        internal void DrawFrame()
        {
            var form = this.Window.Form;
            if (form != null)
            {
                if (this.IsMouseVisible != this.cursorShown)
                {
                    this.cursorShown = this.IsMouseVisible;
                    if (this.cursorShown) Cursor.Show(); else Cursor.Hide();
                }

                this.GraphicsDevice.Resize(form.ClientSize.Width, form.ClientSize.Height);
            }

            this.Draw(new GameTime(this.totalRealTime, this.totalGameTime, Step));
            if (form != null)
            {
                using (var graphics = form.CreateGraphics())
                {
                    graphics.DrawImageUnscaled(this.GraphicsDevice.BackBuffer, 0, 0);
                }
            }
        }

        public void Exit() { this.exiting = true; }

        protected virtual void Initialize() { this.LoadContent(); }
        protected virtual void LoadContent() { }
        protected virtual void UnloadContent() { }
        protected virtual void Update(GameTime gameTime) { }
        protected virtual void Draw(GameTime gameTime) { }

        public void Dispose()
        {
            if (this.Window.Form != null)
            {
                this.Window.Form.Dispose();
            }
        }

        /// <summary>The window: feeds the keyboard and the mouse, and paints nothing of its own.</summary>
        private class GameForm : Form
        {
            public GameForm()
            {
                this.SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.Opaque, true);
                this.KeyPreview = true;
                this.StartPosition = FormStartPosition.Manual;
                this.BackColor = System.Drawing.Color.Black;
            }

            protected override void OnKeyDown(KeyEventArgs e) { Keyboard.Set(e.KeyCode, true); }
            protected override void OnKeyUp(KeyEventArgs e) { Keyboard.Set(e.KeyCode, false); }
            protected override void OnMouseMove(MouseEventArgs e) { Mouse.Set(e.X, e.Y, null); }
            protected override void OnMouseDown(MouseEventArgs e) { Mouse.Set(e.X, e.Y, e.Button == MouseButtons.Left ? (bool?)true : null); }
            protected override void OnMouseUp(MouseEventArgs e) { Mouse.Set(e.X, e.Y, e.Button == MouseButtons.Left ? (bool?)false : null); }
        }
    }

    public class PreparingDeviceSettingsEventArgs : EventArgs
    {
        public PreparingDeviceSettingsEventArgs(GraphicsDeviceInformation information) { this.GraphicsDeviceInformation = information; }

        public GraphicsDeviceInformation GraphicsDeviceInformation { get; private set; }
    }

    public class GraphicsDeviceInformation
    {
        public GraphicsAdapter Adapter { get; set; }
        public PresentationParameters PresentationParameters { get; set; }
    }

    public class GraphicsDeviceManager : IGraphicsDeviceService
    {
        private readonly Game game;

        public GraphicsDeviceManager(Game game)
        {
            this.game = game;
            this.PreferredBackBufferWidth = 800;
            this.PreferredBackBufferHeight = 600;
            game.DeviceManager = this;
            game.Services.AddService(typeof(IGraphicsDeviceService), this);
        }

        public event EventHandler<PreparingDeviceSettingsEventArgs> PreparingDeviceSettings;

        public GraphicsDevice GraphicsDevice { get; private set; }
        public bool IsFullScreen { get; set; }
        /// <summary>
        /// PreferMultiSampling and SynchronizeWithVerticalRetrace are only held and never read,
        /// where XNA applies them to the device it creates.
        /// </summary>
        public bool PreferMultiSampling { get; set; }
        public bool SynchronizeWithVerticalRetrace { get; set; }
        public int PreferredBackBufferWidth { get; set; }
        public int PreferredBackBufferHeight { get; set; }

        public void ApplyChanges()
        {
            var p = new PresentationParameters
                {
                    BackBufferWidth = this.PreferredBackBufferWidth,
                    BackBufferHeight = this.PreferredBackBufferHeight,
                    IsFullScreen = this.IsFullScreen,
                };
            var adapter = new GraphicsAdapter();
            if (this.PreparingDeviceSettings != null)
            {
                this.PreparingDeviceSettings(this, new PreparingDeviceSettingsEventArgs(
                    new GraphicsDeviceInformation { Adapter = adapter, PresentationParameters = p }));
            }

            // Full screen takes the screen's own size here and keeps the display as it is, where
            // XNA switches the display to the preferred back buffer size.
            if (p.IsFullScreen)
            {
                p.BackBufferWidth = adapter.CurrentDisplayMode.Width;
                p.BackBufferHeight = adapter.CurrentDisplayMode.Height;
            }

            if (this.GraphicsDevice == null)
            {
                this.GraphicsDevice = new GraphicsDevice(p);
            }

            this.GraphicsDevice.Resize(p.BackBufferWidth, p.BackBufferHeight);
            var form = this.game.Window.Form;
            if (form != null)
            {
                form.FormBorderStyle = p.IsFullScreen ? FormBorderStyle.None
                    : this.game.Window.AllowUserResizing ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
                form.ClientSize = new Size(p.BackBufferWidth, p.BackBufferHeight);
                if (p.IsFullScreen)
                {
                    form.Location = Point.Empty;
                }
            }
        }

        public void ToggleFullScreen()
        {
            this.IsFullScreen = !this.IsFullScreen;
            this.ApplyChanges();
        }
    }
}
