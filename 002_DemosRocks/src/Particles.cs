/*
 * Keeps a list of 2D particles drawn in screen space over the 3D scene. The Add methods project
 * world positions to the screen with the game's view and projection, then append particles with
 * preset colours, scales and lifetimes. Update moves each particle by its own velocity plus the
 * shared drift, and drops those whose elapsed time has passed their lifetime. Draw interpolates
 * colour and scale by the fraction of life used, and draws either the circle texture or digits cut
 * from a font texture. Setup must run before Draw, because the batch and textures are only created
 * there.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;

namespace Demos.Rocks
{
	public class Particles : Shape
	{
		private SpriteBatch batch = null;
		private Texture2D texture;
		private Vector2 textureSize;
		/// <summary>
		/// Screen velocity added to every particle on each update, on top of its own velocity.
		/// </summary>
		private Vector2 drift;
		private Texture2D font;
		private List<Particle> particles;
		
		public Particles(RocksGame game) : base(game)
		{
			// Stays null until Setup creates it.
			batch = null;
			particles = new List<Particle>();
		}
		
		public Vector2 Drift
		{
			get { return drift; }
			set { drift = value; }
		}
		
		public void AddFtirEvent(Vector2 position, float mass, Vector4 color)
		{
			Particle particle = new Particle();
			particle.Position = position;
			particle.StartColor = color;
			particle.EndColor = new Vector4(color.X, color.Y, color.Z, 0);
			// Size grows with the square root of the absolute mass: a mass of 16384 gives 128 /
			// 128 = 1. Over the one-second life it shrinks to 0.25 as alpha falls to 0.
			particle.StartScale = (float) System.Math.Sqrt(System.Math.Abs(mass)) / 128f;
			particle.EndScale = particle.StartScale / 4f;
			particle.Lifetime = 1;
			particles.Add(particle);
		}
		
		public void AddExplosion(Vector3 position, float radius)
		{
			Vector3 projection = Game.GraphicsManager.GraphicsDevice.Viewport.Project(position, Game.Projection, Game.View, Matrix.Identity);
			Vector2 screenPosition = new Vector2(projection.X, projection.Y);
			// Half the radius spreads the start positions and the other half caps the speed:
			// radius 40 gives offsets up to 20 pixels and speeds up to 20 pixels per second.
			float explosionRadius = radius * 0.5f;
			float velocityRadius = radius - explosionRadius;
			for (int i = 0; i < 100; ++i)
			{
				Vector2 explosionDirection = GameTools.RandomVector2(0, explosionRadius);
				Vector2 velocity = GameTools.RandomVector2(0, velocityRadius);

				Particle particle = new Particle();
				particle.Position = screenPosition + explosionDirection;
				particle.Velocity = velocity;
				// Green falls with distance from the centre, so centre particles start yellow and
				// edge particles start red. All start half transparent and fade to transparent
				// grey.
				particle.StartColor = new Vector4(1, 1 - explosionDirection.Length() / explosionRadius, 0, 0.5f);
				particle.EndColor = new Vector4(0.25f, 0.25f, 0.25f, 0);
				particle.StartScale = radius * 0.015f;
				particle.EndScale = radius * 0.04f;
				particle.Lifetime = GameTools.RandomFloat(0.5f, 1f);
				particles.Add(particle);
			}
		}
		
		public void AddDust(Vector3 position, float radius)
		{
			Vector3 projection = Game.GraphicsManager.GraphicsDevice.Viewport.Project(position, Game.Projection, Game.View, Matrix.Identity);
			Vector2 screenPosition = new Vector2(projection.X, projection.Y);
			// Dust spreads less than an explosion: a fifth of the radius goes to offset and four
			// fifths to speed, with half as many particles.
			float explosionRadius = radius * 0.2f;
			float velocityRadius = radius - explosionRadius;
			for (int i = 0; i < 50; ++i)
			{
				Vector2 explosionDirection = GameTools.RandomVector2(0, explosionRadius);
				Vector2 velocity = GameTools.RandomVector2(0, velocityRadius);

				Particle particle = new Particle();
				particle.Position = screenPosition + explosionDirection;
				particle.Velocity = velocity;
				particle.StartColor = new Vector4(0.8f, 0.6f, 0.4f, 1.0f);
				particle.EndColor = new Vector4(0.4f, 0.3f, 0.2f, 0);
				particle.StartScale = radius * 0.015f;
				particle.EndScale = radius * 0.04f;
				particle.Lifetime = GameTools.RandomFloat(0.5f, 1f);
				particles.Add(particle);
			}
		}
		
		public Particle AddText(string text, Vector3 position)
		{
			Vector3 projection = Game.GraphicsManager.GraphicsDevice.Viewport.Project(position, Game.Projection, Game.View, Matrix.Identity);
			Vector2 screenPosition = new Vector2(projection.X, projection.Y);
			return AddText(text, screenPosition);
		}
		
		/// <summary>
		/// The returned particle lets the caller change it later, for example give it a finite
		/// Lifetime so that Update removes it.
		/// </summary>
		public Particle AddText(string text, Vector2 screenPosition)
		{
			Particle particle = new Particle();
			particle.Text = text;
			particle.Position = screenPosition;
			particle.StartColor = Vector4.One;
			particle.EndColor = Vector4.One;
			particle.StartScale = 1f;
			particle.EndScale = 1f;
			// With an infinite lifetime the life fraction stays 0, so the text keeps its start
			// colour and scale.
			particle.Lifetime = float.PositiveInfinity;
			particles.Add(particle);
			return particle;
		}
		
		public override void Setup()
		{
			batch = new SpriteBatch(Game.GraphicsManager.GraphicsDevice);
			texture = Game.ContentManager.Load<Texture2D>(@"Textures\circle");
			// Kept so Draw can turn the fractional Origin into a pivot in texture pixels.
			textureSize = new Vector2(texture.Width, texture.Height);
			font = Game.ContentManager.Load<Texture2D>(@"Fonts\in-game_score");
			base.Setup();
		}

		public override void Update(GameTime gameTime)
		{
			float seconds = (float)gameTime.ElapsedGameTime.TotalSeconds;
			foreach (Particle particle in particles)
			{
				// Velocities are in pixels per second, scaled by the frame's seconds.
				particle.Position += (particle.Velocity + drift) * seconds;
				particle.Ellapsed += seconds;
			}
			// Removal runs after the move loop because a List cannot be changed while foreach
			// enumerates it.
			particles.RemoveAll(delegate(Particle particle)
			{
				return particle.Ellapsed > particle.Lifetime;
			});
		}
		
		public override void Draw(GameTime gameTime)
		{
			GraphicsDevice device = Game.GraphicsManager.GraphicsDevice;
			batch.Begin(SpriteBlendMode.AlphaBlend);
			device.RenderState.DepthBufferWriteEnable = false;
			
			const int charWidth = 60;
			const int charHeight = 100;
			const int charOffset = 58;
			const int charBase = 48;
			
			foreach (Particle particle in particles)
			{
				// The life fraction is Ellapsed / Lifetime: 0.25 s into a 0.5 s life gives 0.5,
				// halfway between the start and end values.
				Color color = new Color(Vector4.Lerp(particle.StartColor, particle.EndColor, particle.Ellapsed / particle.Lifetime));
				float scale = MathHelper.Lerp(particle.StartScale, particle.EndScale, particle.Ellapsed / particle.Lifetime);
				
				if (particle.Text == null)
				{
					batch.Draw(texture, particle.Position, null, color, 0, textureSize * particle.Origin, scale, SpriteEffects.None, 0);
				}
				else
				{
					// The pivot within each glyph cell uses charOffset as the width, so Origin
					// (0.5, 0.5) gives (29, 50).
					Vector2 fontTexturePosition = new Vector2(charOffset, charHeight) * particle.Origin;
					
					string text = particle.Text;
					// The whole string is charOffset wide per character, times scale. It is
					// shifted back by Origin and down one scaled glyph height to cancel the pivot.
					Vector2 textSize = new Vector2(charOffset * text.Length, charHeight) * scale;
					Vector2 textStart = particle.Position - textSize * particle.Origin;
					textStart.Y += charHeight * scale;
					
					for (int i = 0; i < text.Length; ++i)
					{
						// X advances before each draw, so the first glyph lands one scaled advance
						// right of textStart.
						textStart.X += charOffset * scale;
						// Glyphs are 60x100 cells in one row, chosen by character code minus
						// charBase: a code two above charBase selects column 2, at x = 120.
						Rectangle rect = new Rectangle(charWidth * (text[i] - charBase), 0, charWidth, charHeight);
						batch.Draw(font, textStart, rect, color, 0, fontTexturePosition, scale, SpriteEffects.None, 0);
					}
				}
			}
			
			device.RenderState.DepthBufferWriteEnable = true;
			batch.End();
			
			base.Draw(gameTime);
		}
	}
}
