/*
 * Holds the state of one screen-space particle, which Particles creates, moves, fades and draws;
 * it has no behaviour of its own. By default it fades from opaque white to transparent, shrinks
 * from scale 1 to 0.5, and never expires.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demos.Rocks
{
	public class Particle
	{
		private Vector2 position = Vector2.Zero;
		private Vector2 velocity = Vector2.Zero;
		private Vector4 startColor = Vector4.One;
		private Vector4 endColor = Vector4.Zero;
		private float startScale = 1f;
		private float endScale = 0.5f;
		/// <summary>
		/// Infinite by default, so Particles never removes it, and colour and scale stay at their
		/// start values unless a finite lifetime is set.
		/// </summary>
		private float lifetime = float.PositiveInfinity;
		private float ellapsed = 0f;
		/// <summary>
		/// A non-null value makes Particles draw the string from its font strip in place of the
		/// circle texture.
		/// </summary>
		private string text = null;
		/// <summary>
		/// Pivot as a fraction of the drawn size: (0.5, 0.5) centres the sprite or text on
		/// Position.
		/// </summary>
		private Vector2 origin = new Vector2(0.5f, 0.5f);
		
		public string Text
		{
			get { return text; }
			set { text = value; }
		}
		
		public Vector2 Position
		{
			get { return position; }
			set { position = value; }
		}
		
		public Vector2 Velocity
		{
			get { return velocity; }
			set { velocity = value; }
		}
		
		public Vector4 StartColor
		{
			get { return startColor; }
			set { startColor = value; }
		}
		
		public Vector4 EndColor
		{
			get { return endColor; }
			set { endColor = value; }
		}
		
		public float StartScale
		{
			get { return startScale; }
			set { startScale = value; }
		}
		
		public float EndScale
		{
			get { return endScale; }
			set { endScale = value; }
		}
		
		public float Lifetime
		{
			get { return lifetime; }
			set { lifetime = value; }
		}
		
		public float Ellapsed
		{
			get { return ellapsed; }
			set { ellapsed = value; }
		}
		
		public Vector2 Origin
		{
			get { return origin; }
			set { origin = value; }
		}
	}
}
