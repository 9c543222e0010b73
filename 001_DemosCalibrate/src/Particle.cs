/*
 * Holds one bubble's state, which Draw interpolates from start to end values over LifeTime seconds
 * after StartTime.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace Demos.Calibrate
{
    public class Particle
    {
        public Vector2 Position;
        public Vector2 Velocity;

        public Color StartColor;
        public Color EndColor;

        public float StartRadius;
        public float EndRadius;

        public float StartTime;
        public float LifeTime;
    }
}
