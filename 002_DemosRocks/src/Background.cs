using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demos.Rocks {
    /// <summary>
    /// A background scene in which shapes move.
    /// </summary>
    public class Background : Shape {
        private BasicEffect effect;
        private VertexBuffer vertexBuffer;
        private VertexDeclaration vertexDeclaration;
        /// <summary>
        /// The four corners are listed in triangle-fan order. X and Y are only used for their
        /// signs, because Draw overwrites them every frame, while Z keeps the plane far behind the
        /// scene.
        /// </summary>
        private readonly VertexPositionTexture[] planeVertices = new[] {
            new VertexPositionTexture(new Vector3(-2000, -2000, -10000), new Vector2(0,1)),
            new VertexPositionTexture(new Vector3(-2000, 2000, -10000), new Vector2(0,0)),
            new VertexPositionTexture(new Vector3(2000,  2000, -10000), new Vector2(1,0)),
            new VertexPositionTexture(new Vector3(2000,  -2000, -10000), new Vector2(1,1)),
        };

        /// <summary>
        /// Constructs the background.
        /// </summary>
        /// <param name="game">The owning game.</param>
        public Background(RocksGame game) : base(game) {
        }

        /// <summary>
        /// Initializes the background plane geometry and texture.
        /// </summary>
        public override void Setup() {
            var device = Game.GraphicsManager.GraphicsDevice;

            effect = new BasicEffect(device, null);

            // The buffer holds exactly the four quad vertices. It is refilled with SetData on
            // every draw.
            vertexBuffer = new VertexBuffer(device, VertexPositionTexture.SizeInBytes * planeVertices.Length, BufferUsage.None);

            vertexDeclaration = new VertexDeclaration(device, VertexPositionTexture.VertexElements);

            base.Setup();
        }

        /// <summary>
        /// Gets or sets the current movie frame to be displayed.
        /// </summary>
        public Texture2D VideoFrame {
            get;
            set;
        }

        /// <summary>
        /// Updates the background.
        /// </summary>
        /// <param name="gameTime">The game time.</param>
        public override void Update(GameTime gameTime) {
            base.Update(gameTime);
        }

        /// <summary>
        /// Draws the background.
        /// </summary>
        /// <param name="gameTime">The game time.</param>
        public override void Draw(GameTime gameTime) {

            // The camera matrices come from the game and the world matrix stays identity, so the
            // plane stays fixed in world space.
            effect.Projection = this.Game.Projection;
            effect.View = this.Game.View;

            // The background moves with the camera, but nothing else does.  Not
            // even rotation, since the perceived horizon is already known to the user.
            effect.World = Matrix.Identity;
            effect.TextureEnabled = true;

            // If there's a video frame, replace anything with that.
            if (this.VideoFrame != null) {
                effect.Texture = this.VideoFrame;
            }
            else if (this.Texture != null) {
                effect.Texture = this.Texture;
            }
            else {
                // If we alaso don't have a texure, don't apply anything.
                effect.Texture = null;
            }

            // Update the geometry with graphics card.
            var device = Game.GraphicsManager.GraphicsDevice;

            // Get the aspect ratio.
            float aspectRatio = (float)device.Viewport.Width / device.Viewport.Height ;

            // Adjust the plane's vertices.
            // Make the horizon be the same number of pixels above the horizon
            // every time the camera is placed.
            for (int i = 0; i < this.planeVertices.Length; ++i) {
               // The signs are read back from the previous frame's values. These remain nonzero,
               // so each corner keeps its quadrant on every call.
               int signX = Math.Sign(planeVertices[i].Position.X);
                int signY = Math.Sign(planeVertices[i].Position.Y);

                // Stretch by width since we're going beyond the default display area.
                planeVertices[i].Position.X = signX * 10000;
                planeVertices[i].Position.Y = signY * 10000.0f / aspectRatio;
            }

            // SaveState restores the device's render state when End is called, so later draws are
            // unaffected.
            this.effect.Begin(SaveStateMode.SaveState);

            device.VertexDeclaration = vertexDeclaration;
            // The resized vertices must be uploaded before the buffer is bound as the stream
            // source.
            this.vertexBuffer.SetData(this.planeVertices);
            device.Vertices[0].SetSource(this.vertexBuffer, 0, VertexPositionTexture.SizeInBytes);

            foreach (var pass in this.effect.CurrentTechnique.Passes) {
                pass.Begin();
                // A fan of n vertices draws n minus 2 triangles, so the quad draws as two
                // triangles.
                device.DrawPrimitives(PrimitiveType.TriangleFan, 0, this.planeVertices.Length - 2);
                pass.End();
            }

            effect.End();

            base.Draw(gameTime);
        }
    }
}
