// Stand-in for XNA 3.1: a plain software device that draws with System.Drawing into a bitmap back buffer.
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Rectangle = Microsoft.Xna.Framework.Rectangle;

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>
    /// Imitates XNA 3.1 graphics in software. The device keeps a System.Drawing bitmap as its back
    /// buffer. Sprite batches and textured primitives paint whole or partial textures onto it
    /// through Paint, and model meshes fill their triangles flat-shaded, farthest first, with no
    /// depth buffer. Game.DrawFrame copies the bitmap into the window after each Draw.
    /// </summary>
    public enum SpriteBlendMode { None, AlphaBlend }
    public enum SpriteSortMode { Deferred }
    public enum SaveStateMode { None, SaveState }
    public enum SpriteEffects { None }
    public enum TextureUsage { None, AutoGenerateMipMap }
    public enum SurfaceFormat { Color }
    public enum BufferUsage { None }
    public enum PrimitiveType { TriangleFan }
    public enum CompareFunction { LessEqual }
    public enum PresentInterval { One }
    public enum MultiSampleType { None }
    public enum SwapEffect { Discard }

    public interface IGraphicsDeviceService
    {
        GraphicsDevice GraphicsDevice { get; }
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public bool IsFullScreen { get; set; }
        public PresentInterval PresentationInterval { get; set; }
        public MultiSampleType MultiSampleType { get; set; }
        public SwapEffect SwapEffect { get; set; }
    }

    public class DisplayMode
    {
        internal DisplayMode(int width, int height) { this.Width = width; this.Height = height; }

        public int Width { get; private set; }
        public int Height { get; private set; }
        /// <summary>
        /// Always 60 here, where XNA reports the display's real refresh rate.
        /// </summary>
        public int RefreshRate { get { return 60; } }
    }

    public class GraphicsAdapter
    {
        /// <summary>The screen's size.</summary>
        public DisplayMode CurrentDisplayMode
        {
            get { return new DisplayMode(Screen.PrimaryScreen.Bounds.Width, Screen.PrimaryScreen.Bounds.Height); }
        }
    }

    /// <summary>Render states are only held.</summary>
    public class RenderState
    {
        public bool AlphaTestEnable { get; set; }
        public bool AlphaBlendEnable { get; set; }
        public bool DepthBufferEnable { get; set; }
        public bool DepthBufferWriteEnable { get; set; }
        public CompareFunction DepthBufferFunction { get; set; }
    }

    public struct Viewport
    {
        public int X, Y, Width, Height;
        public float MinDepth, MaxDepth;

        public Vector3 Project(Vector3 source, Matrix projection, Matrix view, Matrix world)
        {
            var v = Divide(source, world * view * projection);
            return new Vector3((v.X + 1) * 0.5f * this.Width + this.X, (1 - v.Y) * 0.5f * this.Height + this.Y,
                               v.Z * (this.MaxDepth - this.MinDepth) + this.MinDepth);
        }

        public Vector3 Unproject(Vector3 source, Matrix projection, Matrix view, Matrix world)
        {
            System.Numerics.Matrix4x4 inverse;
            System.Numerics.Matrix4x4.Invert((world * view * projection).M, out inverse);
            source.X = (source.X - this.X) / this.Width * 2 - 1;
            source.Y = 1 - (source.Y - this.Y) / this.Height * 2;
            source.Z = (source.Z - this.MinDepth) / (this.MaxDepth - this.MinDepth);
            return Divide(source, new Matrix(inverse));
        }

        private static Vector3 Divide(Vector3 v, Matrix m)
        {
            var w = v.X * m.M.M14 + v.Y * m.M.M24 + v.Z * m.M.M34 + m.M.M44;
            var result = Vector3.Transform(v, m);
            return Math.Abs(w - 1) < float.Epsilon ? result : result * (1 / w);
        }
    }

    public class VertexStream
    {
        internal VertexBuffer Source;

        /// <summary>
        /// The offset and stride are ignored; only the buffer is kept.
        /// </summary>
        public void SetSource(VertexBuffer buffer, int offsetInBytes, int vertexStride) { this.Source = buffer; }
    }

    public class GraphicsDevice
    {
        internal Bitmap BackBuffer;
        internal System.Drawing.Graphics Canvas;
        internal Effect CurrentEffect;

        internal GraphicsDevice(PresentationParameters parameters)
        {
            this.PresentationParameters = parameters;
            this.RenderState = new RenderState();
            this.Vertices = new[] { new VertexStream() };
        }

        public PresentationParameters PresentationParameters { get; private set; }
        public Viewport Viewport { get; set; }
        public RenderState RenderState { get; private set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public VertexStream[] Vertices { get; private set; }

        /// <summary>
        /// Gives the back buffer's size here, where XNA reports the adapter's current display mode.
        /// </summary>
        public DisplayMode DisplayMode
        {
            get { return new DisplayMode(this.BackBuffer.Width, this.BackBuffer.Height); }
        }

        /// <summary>Makes the back buffer the given size, as a window's client area.</summary>
        internal void Resize(int width, int height)
        {
            if (width <= 0 || height <= 0 || (this.BackBuffer != null && this.BackBuffer.Size == new Size(width, height)))
            {
                return;
            }

            if (this.BackBuffer != null)
            {
                this.Canvas.Dispose();
                this.BackBuffer.Dispose();
            }

            this.BackBuffer = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
            this.Canvas = System.Drawing.Graphics.FromImage(this.BackBuffer);
            this.Canvas.InterpolationMode = InterpolationMode.NearestNeighbor;
            this.PresentationParameters.BackBufferWidth = width;
            this.PresentationParameters.BackBufferHeight = height;
            this.Viewport = new Viewport { Width = width, Height = height, MaxDepth = 1 };
        }

        public void Clear(Color color) { this.Canvas.Clear(System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B)); }

        /// <summary>Draws the current effect's texture over the projected bounds of the vertices.</summary>
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount)
        {
            // The primitive type, startVertex and primitiveCount are ignored, and every vertex in
            // the stream counts. The whole texture is stretched over the axis-aligned box around
            // the projected vertices, so texture coordinates and any rotation or skew are lost,
            // where XNA rasterizes the given primitives.
            var effect = this.CurrentEffect as BasicEffect;
            var vertices = this.Vertices[0].Source.Data as VertexPositionTexture[];
            if (effect == null || effect.Texture == null || vertices == null)
            {
                return;
            }

            var points = vertices.Select(v => this.Viewport.Project(v.Position, effect.Projection, effect.View, effect.World)).ToArray();
            float left = points.Min(p => p.X), top = points.Min(p => p.Y);
            this.Paint(effect.Texture, new RectangleF(left, top, points.Max(p => p.X) - left, points.Max(p => p.Y) - top),
                       new Rectangle(0, 0, effect.Texture.Width, effect.Texture.Height), Color.White);
        }

        /// <summary>Draws part of a texture into a rectangle, its colours multiplied by the tint.</summary>
        internal void Paint(Texture2D texture, RectangleF destination, Rectangle source, Color tint)
        {
            var attributes = new ImageAttributes();
            if (tint.R + tint.G + tint.B + tint.A < 4 * 255)
            {
                attributes.SetColorMatrix(new ColorMatrix { Matrix00 = tint.R / 255f, Matrix11 = tint.G / 255f, Matrix22 = tint.B / 255f, Matrix33 = tint.A / 255f });
            }

            this.Canvas.DrawImage(texture.Bitmap, System.Drawing.Rectangle.Round(destination), source.X, source.Y, source.Width, source.Height, GraphicsUnit.Pixel, attributes);
            attributes.Dispose();
        }
    }

    public class Texture2D
    {
        internal readonly Bitmap Bitmap;

        internal Texture2D(Bitmap bitmap) { this.Bitmap = bitmap; }

        /// <summary>
        /// The level count, usage and format are ignored; every texture is a 32-bit ARGB bitmap.
        /// </summary>
        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, TextureUsage usage, SurfaceFormat format)
            : this(new Bitmap(width, height, PixelFormat.Format32bppArgb)) { }

        public int Width { get { return this.Bitmap.Width; } }
        public int Height { get { return this.Bitmap.Height; } }

        /// <summary>Copies colours, row by row, into the rectangle (the whole texture when null).</summary>
        public void SetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct
        {
            // The level and elementCount are ignored and each element is copied as four bytes.
            // Only 4-byte colour types fit, and the data must hold the whole rectangle from
            // startIndex on, where XNA uses the given count.
            var r = rect ?? new Rectangle(0, 0, this.Width, this.Height);
            var bits = this.Bitmap.LockBits(new System.Drawing.Rectangle(r.X, r.Y, r.Width, r.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                var row = new byte[r.Width * 4];
                for (var y = 0; y < r.Height; y++)
                {
                    Marshal.Copy(handle.AddrOfPinnedObject() + (startIndex + y * r.Width) * 4, row, 0, row.Length);
                    Marshal.Copy(row, 0, bits.Scan0 + y * bits.Stride, row.Length);
                }
            }
            finally
            {
                handle.Free();
                this.Bitmap.UnlockBits(bits);
            }
        }
    }

    public class SpriteBatch
    {
        private readonly GraphicsDevice device;

        public SpriteBatch(GraphicsDevice graphicsDevice) { this.device = graphicsDevice; }

        /// <summary>
        /// Begin and End do nothing here. Each Draw paints at once and blend, sort and state modes
        /// are ignored, where XNA queues sprites until End and applies the blend mode.
        /// </summary>
        public void Begin() { }
        public void Begin(SpriteBlendMode blendMode) { }
        public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode) { }
        public void End() { }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color)
        {
            var d = destinationRectangle;
            this.device.Paint(texture, new RectangleF(d.X, d.Y, d.Width, d.Height),
                              sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height), color);
        }

        /// <summary>Draws at the position, less the origin, scaled; rotation and effects are not drawn.</summary>
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation,
                         Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            var source = sourceRectangle ?? new Rectangle(0, 0, texture.Width, texture.Height);
            var corner = position - origin * scale;
            this.device.Paint(texture, new RectangleF(corner.X, corner.Y, source.Width * scale, source.Height * scale), source, color);
        }
    }

    public class EffectPool { }

    public class EffectPass
    {
        public void Begin() { }
        public void End() { }
    }

    public class EffectTechnique
    {
        public EffectPass[] Passes = { new EffectPass() };
    }

    public class Effect
    {
        public Effect(GraphicsDevice graphicsDevice)
        {
            this.GraphicsDevice = graphicsDevice;
            this.CurrentTechnique = new EffectTechnique();
        }

        public GraphicsDevice GraphicsDevice { get; private set; }
        public EffectTechnique CurrentTechnique { get; private set; }

        public void Begin(SaveStateMode saveStateMode) { this.GraphicsDevice.CurrentEffect = this; }
        public void End() { }
    }

    public class BasicEffect : Effect
    {
        public BasicEffect(GraphicsDevice device, EffectPool effectPool) : base(device)
        {
            this.World = this.View = this.Projection = Matrix.Identity;
            this.DiffuseColor = Vector3.One;
        }

        public Matrix World { get; set; }
        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public bool TextureEnabled { get; set; }
        public Texture2D Texture { get; set; }
        public Vector3 AmbientLightColor { get; set; }
        public Vector3 DiffuseColor { get; set; }
        public Vector3 SpecularColor { get; set; }

        /// <summary>
        /// Does nothing here, where XNA's sets up default lights; ModelMesh.Draw shades only from
        /// AmbientLightColor and DiffuseColor.
        /// </summary>
        public void EnableDefaultLighting() { }
    }

    public struct VertexElement { }

    public class VertexDeclaration
    {
        public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements) { }
    }

    public class VertexBuffer
    {
        internal Array Data;

        public VertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage) { }

        public void SetData<T>(T[] data) where T : struct { this.Data = (T[])data.Clone(); }
    }

    public struct VertexPositionTexture
    {
        public static readonly int SizeInBytes = 20;
        public static readonly VertexElement[] VertexElements = new VertexElement[2];

        public Vector3 Position;
        public Vector2 TextureCoordinate;

        public VertexPositionTexture(Vector3 position, Vector2 textureCoordinate)
        {
            this.Position = position;
            this.TextureCoordinate = textureCoordinate;
        }
    }

    public class ModelBone
    {
        public Matrix Transform { get; set; }
    }

    public class ModelMesh
    {
        private readonly Vector3[] vertices;
        private readonly int[] triangles;

        internal ModelMesh(Vector3[] vertices, int[] triangles, BasicEffect effect)
        {
            this.vertices = vertices;
            this.triangles = triangles;
            this.Effects = new ReadOnlyCollection<Effect>(new Effect[] { effect });
            this.ParentBone = new ModelBone { Transform = Matrix.Identity };
            var min = vertices.Aggregate(vertices[0].N, (m, v) => System.Numerics.Vector3.Min(m, v.N));
            var max = vertices.Aggregate(vertices[0].N, (m, v) => System.Numerics.Vector3.Max(m, v.N));
            var center = new Vector3((min + max) / 2);
            this.BoundingSphere = new BoundingSphere(center, vertices.Max(v => Vector3.Distance(v, center)));
        }

        public ReadOnlyCollection<Effect> Effects { get; private set; }
        public ModelBone ParentBone { get; private set; }
        public BoundingSphere BoundingSphere { get; private set; }

        /// <summary>Fills the triangles, farthest first, in the diffuse colour shaded by how much each faces the viewer.</summary>
        public void Draw()
        {
            var effect = (BasicEffect)this.Effects[0];
            var device = effect.GraphicsDevice;
            var worldView = effect.World * effect.View;
            var seen = this.vertices.Select(v => Vector3.Transform(v, worldView)).ToArray();
            var screen = seen.Select(v => device.Viewport.Project(v, effect.Projection, Matrix.Identity, Matrix.Identity)).ToArray();
            var order = Enumerable.Range(0, this.triangles.Length / 3).OrderByDescending(t => screen[this.triangles[3 * t]].Z + screen[this.triangles[3 * t + 1]].Z + screen[this.triangles[3 * t + 2]].Z);
            foreach (var t in order)
            {
                int a = this.triangles[3 * t], b = this.triangles[3 * t + 1], c = this.triangles[3 * t + 2];
                var normal = System.Numerics.Vector3.Normalize(Vector3.Cross(seen[b] - seen[a], seen[c] - seen[a]).N);
                var shade = effect.AmbientLightColor + effect.DiffuseColor * Math.Abs(normal.Z);
                using (var brush = new SolidBrush(System.Drawing.Color.FromArgb(Level(shade.X), Level(shade.Y), Level(shade.Z))))
                {
                    device.Canvas.FillPolygon(brush, new[] { a, b, c }.Select(i => new PointF(screen[i].X, screen[i].Y)).ToArray());
                }
            }
        }

        private static int Level(float value) { return (int)(255 * Math.Max(0, Math.Min(1, value))); }
    }

    public class Model
    {
        internal Model(ModelMesh mesh) { this.Meshes = new ReadOnlyCollection<ModelMesh>(new[] { mesh }); }

        public ReadOnlyCollection<ModelMesh> Meshes { get; private set; }
    }
}
