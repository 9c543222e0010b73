// Replacement for the FTIR input library's touch event (Equis.Xna.Input).
using System;
using Microsoft.Xna.Framework;

namespace Equis.Xna.Input
{
    /// <summary>One touch session in one frame: a press, a move or a release.</summary>
    public class FtirEvent
    {
        /// <summary>A press of session id if id is above 0, else a release of session -id.</summary>
        public FtirEvent(int id, float x, float y, float mass)
            : this(Math.Abs(id), new Vector2(x, y), mass, id > 0, id < 0, 0, 0)
        {
        }

        internal FtirEvent(int id, Vector2 position, float mass, bool press, bool release, int since, int frame)
        {
            this.SessionId = id;
            this.Position = position;
            this.Mass = mass;
            this.Press = press;
            this.Release = release;
            this.Since = since;
            this.Frame = frame;
        }

        public int SessionId { get; }

        /// <summary>Fractions (0..1) of the frame, after calibration.</summary>
        public Vector2 Position { get; }

        /// <summary>Summed filtered intensity of the blob.</summary>
        public float Mass { get; }

        /// <summary>True in the session's first frame.</summary>
        public bool Press { get; }

        /// <summary>True once the session's blob is gone.</summary>
        public bool Release { get; }

        /// <summary>Frame number in which the session began.</summary>
        public int Since { get; }

        public int Frame { get; }
    }
}
