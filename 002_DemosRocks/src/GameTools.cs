using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Demos.Rocks
{
	public static class GameTools
	{
		static System.Random random = new System.Random();
		
		public static float Cos(float th)
		{
			return (float) System.Math.Cos(th);
		}
		
		public static float Sin(float th)
		{
			return (float) System.Math.Sin(th);
		}
		
		public static int Square(int x)
		{
			return x * x;
		}
		
		public static float Square(float x)
		{
			return x * x;
		}
		
		public static int RandomInt(int min, int max)
		{
			// Random.Next returns a value below its argument, so max itself is never returned; if
			// max is not above min, the result is always min.
			return random.Next(System.Math.Max(0, max - min)) + min;
		}
		
		public static float RandomFloat(float min, float max)
		{
			return (float) random.NextDouble() * (max - min) + min;
		}
		
		public static Vector2 RandomVector2(float minLength, float maxLength)
		{
			float length = RandomFloat(minLength, maxLength);
			float th = RandomFloat(0, 2 * MathHelper.Pi);
			return new Vector2(length * Cos(th), length * Sin(th));
		}
		
		public static Vector3 RandomVector3()
		{
			return RandomVector3(1, 1);
		}
		
		public static Vector3 RandomVector3(float minLength, float maxLength)
		{
			float length = RandomFloat(minLength, maxLength);
			// The elevation angle runs from -pi/2 to pi/2, so Cos(th) is never negative and Sin(th)
			// takes either sign: results fall on the whole sphere.
			float th = RandomFloat(-MathHelper.Pi / 2, MathHelper.Pi / 2);
			float ph = RandomFloat(0, 2 * MathHelper.Pi);
			return new Vector3(length * Cos(ph) * Cos(th), length * Sin(ph) * Cos(th), length * Sin(th));
		}
		
		// Unproject a point from screen-space to 3d space, assuming the point lies on the Z=0 plane.
		public static Vector3 UnprojectToZeroPlane(RocksGame game, Vector2 point)
		{
			Viewport viewport = game.GraphicsManager.GraphicsDevice.Viewport;
			Vector3 pointNear = viewport.Unproject(new Vector3(point, viewport.MinDepth), game.Projection, game.View, Matrix.Identity);
			Vector3 pointFar = viewport.Unproject(new Vector3(point, viewport.MaxDepth), game.Projection, game.View, Matrix.Identity);
			// The near and far points straddle the Z=0 plane, so alpha is the fraction of the way
			// from near to far where Z reaches zero; for example, near Z=10 and far Z=-30 give
			// alpha 0.25.
			float alpha = pointNear.Z / (pointNear.Z - pointFar.Z);
			return Vector3.Lerp(pointNear, pointFar, alpha);
		}
	}
}
