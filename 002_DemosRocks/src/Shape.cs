/*
 * Base for 3D scene objects: it holds position, velocity, acceleration, rotation, angular velocity
 * and scale, optionally loads a model and texture, and raises Expired when its lifespan runs out.
 * Setup loads content and copies the light colours and texture into each mesh effect, so those
 * properties must be set before it is called. Update integrates motion per frame and counts down
 * the lifespan. Draw builds the world matrix and renders each mesh with the game's view and
 * projection.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demos.Rocks
{
	public class Shape : System.IDisposable
	{
		public delegate void ExpiredDelegate(Shape shape);
		public event ExpiredDelegate Expired;
		
		private readonly RocksGame game;
		
		private Vector3 position = Vector3.Zero;
		private Vector3 velocity = Vector3.Zero;
		private Vector3 acceleration = Vector3.Zero;
		private Quaternion rotation = Quaternion.Identity;
		/// <summary>
		/// Rotation per second: Update slerps from identity toward it by the frame's seconds, so
		/// 0.1 s applies a tenth of this rotation.
		/// </summary>
		private Quaternion angularVelocity = Quaternion.Identity;
		private Vector3 scale = Vector3.One;
		
		private string modelPath = null;
		private Model model = null;
		private string texturePath = null;
		private Texture2D texture = null;
		
		private Vector3 ambientLightColor = Vector3.One;
		private Vector3 diffuseLightColor = Vector3.One;
		private Vector3 specularLightColor = Vector3.One;
		
		/// <summary>
		/// Counted down by Update and infinite by default, so subtracting seconds leaves it
		/// infinite.
		/// </summary>
		private float lifespan = float.PositiveInfinity;
		
		/// <summary>
		/// Update only sets this flag; nothing in this class acts on it.
		/// </summary>
		private bool deleted = false;
		
		public Shape(RocksGame game)
		{
			this.game = game;
		}
		
		public RocksGame Game
		{
			get { return this.game; }
		}
		
		public Vector3 Position
		{
			get { return position; }
			set { position = value; }
		}
		
		public Vector3 Velocity
		{
			get { return velocity; }
			set { velocity = value; }
		}
		
		public Vector3 Acceleration
		{
			get { return acceleration; }
			set { acceleration = value; }
		}
		
		public Quaternion Rotation
		{
			get { return rotation; }
			set { rotation = value; }
		}
		
		public Quaternion AngularVelocity
		{
			get { return angularVelocity; }
			set { angularVelocity = value; }
		}
		
		public Vector3 Scale
		{
			get { return scale; }
			set { scale = value; }
		}
		
		public string ModelPath
		{
			get { return modelPath; }
			set { modelPath = value; }
		}
		
		public Model Model
		{
			get { return model; }
		}
		
		public string TexturePath
		{
			get { return texturePath; }
			set { texturePath = value; }
		}
		
		public Texture2D Texture
		{
			get { return texture; }
		}
		
		public Vector3 AmbientLightColor
		{
			get { return ambientLightColor; }
			set { ambientLightColor = value; }
		}
		
		public Vector3 DiffuseLightColor
		{
			get { return diffuseLightColor; }
			set { diffuseLightColor = value; }
		}
		
		public Vector3 SpecularLightColor
		{
			get { return specularLightColor; }
			set { specularLightColor = value; }
		}

		public float Lifespan
		{
			get { return lifespan; }
			set { lifespan = value; }
		}
		
		public bool Deleted
		{
			get { return deleted; }
			set { deleted = value; }
		}
		
		public virtual void Setup()
		{
			if (TexturePath != null)
			{
				texture = Game.ContentManager.Load<Texture2D>(TexturePath);
			}
			else
			{
				texture = null;
			}
			
			// ContentManager returns the same Model for the same path, so shapes that share a path
			// also share these effects, and the last Setup's colours and texture apply to all of
			// them.
			if (modelPath != null)
			{
				model = game.ContentManager.Load<Model>(modelPath);
				
				foreach (ModelMesh mesh in model.Meshes)
				{
					// The foreach casts each effect to BasicEffect, so a model using another
					// effect type throws here.
					foreach (BasicEffect effect in mesh.Effects)
					{
						effect.EnableDefaultLighting();
						effect.AmbientLightColor = ambientLightColor;
						effect.DiffuseColor = diffuseLightColor;
						effect.SpecularColor = specularLightColor;
						if (texture != null)
						{
							effect.TextureEnabled = true;
							effect.Texture = texture;
						}
					}
				}
			}
			else
			{
				model = null;
			}
		}
		
		public virtual void Update(GameTime gameTime)
		{
			float seconds = (float) gameTime.ElapsedGameTime.TotalSeconds;
			
			// A value of -1 turns off the countdown. Otherwise, when a frame's seconds exceed what
			// is left, lifespan is zeroed, Deleted is set and Expired fires. For example, 0.05
			// left with a 0.016 s frame leaves 0.034.
			if (lifespan != -1)
			{
				if (seconds > lifespan)
				{
					this.Lifespan = 0;
					Deleted = true;
					if (this.Expired != null)
					{
						Expired(this);
					}
				}
				else
				{
					this.Lifespan -= seconds;
				}
			}
			
			// Position uses the velocity from before this frame's acceleration is added: velocity
			// 2, acceleration 10 and 0.1 s move it 0.2, then velocity becomes 3.
			this.position += this.velocity * seconds;
			this.velocity += this.acceleration * seconds;
			this.rotation *= Quaternion.Slerp(Quaternion.Identity, this.angularVelocity, seconds);
		}
		
		public virtual void Draw(GameTime gameTime)
		{
			if (model != null)
			{
				// XNA multiplies row vectors from the left, so this scales, then rotates, then
				// translates.
				Matrix world =
					Matrix.CreateScale(scale) *
					Matrix.CreateFromQuaternion(rotation) *
					Matrix.CreateTranslation(position);
				
				GraphicsDevice device = Game.GraphicsManager.GraphicsDevice;
				// Set on every draw because other drawing, such as the sprite batch in Particles,
				// changes blend and depth state.
				device.RenderState.AlphaTestEnable = false;
				device.RenderState.AlphaBlendEnable = false;
				device.RenderState.DepthBufferEnable = true;
				device.RenderState.DepthBufferFunction = CompareFunction.LessEqual;
				device.RenderState.DepthBufferWriteEnable = true;
				
				foreach (ModelMesh mesh in model.Meshes)
				{
					foreach (BasicEffect effect in mesh.Effects)
					{
						// The bone transform places each mesh within the model before the shape's
						// world matrix is applied.
						effect.World = mesh.ParentBone.Transform * world;
						effect.Projection = game.Projection;
						effect.View = game.View;
					}
					mesh.Draw();
				}
			}
		}
		
		public virtual void Dispose()
		{
			// Only drops the reference; the model was loaded through the ContentManager, which
			// still holds it.
			model = null;
		}
	}
}
