using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Threading;
using System.Runtime.CompilerServices;

namespace Demos.Rocks {
    /// <summary>
    /// A guided shape.
    /// </summary>
    public class GuidedShape : Shape {
        /// <summary>
        /// A count of the number of GuidedShapes in existence.
        /// </summary>
        private static int guidedShapeCount = 0;

        // The multicast delegate for arrived event handling
        private ArrivedDelegate arrivedHandlers = null;

        /// <summary>
        /// Raised when the shape reaches its target.
        /// </summary>
        public event ArrivedDelegate Arrived {
            // Synchronized instance accessors lock on this object, so concurrent add and remove
            // calls cannot lose a handler from the multicast delegate.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add { arrivedHandlers += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove { arrivedHandlers -= value; }
        }

        /// <summary>
        /// A delegate that takes a GuidedShape as a parameter and performs
        /// arbitrary behavior.
        /// </summary>
        public delegate void ArrivedDelegate (GameTime time, GuidedShape shape);

        /// <summary>
        /// Constructs the shape.
        /// </summary>
        /// <param name="game">The owning game.</param>
        public GuidedShape(RocksGame game) : base(game) {
            // We have another shape.
            Interlocked.Increment(ref guidedShapeCount);
        }

        private Vector3 target;

        /// <summary>
        /// Gets and sets the location where this shape is heading.
        /// </summary>
        public Vector3 Target
        {
            get { return this.target; }
            set { this.target = value; }
        }

        private float targetRadius;

        /// <summary>
        /// Gets the radius in which the target is considered to have been reached.
        /// </summary>
        public float TargetRadius
        {
            get { return this.targetRadius; }
            set { this.targetRadius = value; }
        }

        private float maxAcceleration;

        /// <summary>
        /// The maximum velocity change allowed in seconds.
        /// </summary>
        public float MaxAcceleration
        {
            get { return this.maxAcceleration; }
            set { this.maxAcceleration = value; }
        }

        private float maxAngularVelocity;

        /// <summary>
        /// Gets or sets the maximum radians per second that the model will rotate.
        /// </summary>
        public float MaxAngularVelocity
        {
            get { return this.maxAngularVelocity; }
            set { this.maxAngularVelocity = value; }
        }

        /// <summary>
        /// Builds the rotation that turns +Z onto the given direction. It uses the half-angle form
        /// (cross, |v| + dot), which needs no trigonometry. The vector need not be unit length
        /// because the result is normalized.
        /// </summary>
        private static Quaternion CreateFromVector(Vector3 vector)
        {
            Vector3 cross = Vector3.Cross(Vector3.UnitZ, vector);
            float dot = Vector3.Dot(Vector3.UnitZ, vector);
            // A zero cross product means the vector lies along the Z axis or is zero, so there is
            // no rotation axis and identity is returned.
            if (cross == Vector3.Zero)
            {
                return Quaternion.Identity;
            }
            return Quaternion.Normalize(new Quaternion(cross, vector.Length() + dot));
        }

        // The amount of time that has passed since the last rotation update.
        private float rotationTimeStep;

        /// <summary>
        /// Updates the state of this shape.  If the shape has reached its target, notifies event subscribers.
        /// </summary>
        /// <param name="gameTime"></param>
        public override void Update(GameTime gameTime)
        {
            // This is the shape's offset from the target. It is tested as a point against each
            // mesh bounding sphere.
            Vector3 difference = this.Position - this.Target;
            bool arrived = false;

            // Without a model nothing can contain the point, so a model-less shape never arrives
            // and keeps steering.
            if (this.Model != null) {
                foreach (ModelMesh mesh in this.Model.Meshes) {
                    // Reaching any single mesh sphere is enough to count as arrived.
                    arrived |= (mesh.BoundingSphere.Contains(difference) != ContainmentType.Disjoint);
                }
            }

            // If the target lies within the model's bounds, we've arrived.
            if (arrived == true) {
                // We've arrived.  Alert event subscribers.
                if (this.arrivedHandlers != null)
                    this.arrivedHandlers(gameTime, this);
            }
            else {
                // Elapsed time is accumulated so that a skipped steering step is fully paid out on
                // the next one.
                rotationTimeStep += (float)gameTime.ElapsedGameTime.TotalSeconds;

                // The steering interval grows with the number of live guided shapes. For example,
                // 60 shapes steer every 0.1 s, which spreads the cost as the count rises.
                if (rotationTimeStep >= guidedShapeCount / 600f)
                {
                    Quaternion normalizedQuaternion = CreateFromVector(this.Target - this.Position);
                    // The acos of a quaternion dot product gives half the rotation angle between
                    // the two orientations, so it is doubled.
                    float angle = (float)Math.Acos(Quaternion.Dot(this.Rotation, normalizedQuaternion)) * 2.0f;
                    // This folds the angle into the range 0 to pi. For example, 300 degrees
                    // becomes 60 degrees, the shorter way round.
                    angle = Math.Min(angle, MathHelper.TwoPi - angle);

                    if (angle > 0.0f)
                    {
                        // This is the turn allowed for the whole accumulated interval, not for a
                        // single frame.
                        float angularSpeedChange = this.MaxAngularVelocity * rotationTimeStep;

                        // if we're making a tiny correction, but it's a big mistake don't overshoot
                        float amount = Math.Min(1.0f, angularSpeedChange / angle);

                        // An amount of 1 lands exactly on the target orientation.
                        this.Rotation = Quaternion.Slerp(this.Rotation, normalizedQuaternion, amount);
                    }

                    // amount to boost is a function of how far off we are pointing (bigger for further off)
                    float speedBoost = 0;

                    // But only if we are pointing toward the target.
                    if (angle < MathHelper.ToRadians(90)) {
                        // A cos squared falloff gives the full boost when facing the target. At 60
                        // degrees the boost is 0.25, and beyond 90 degrees it is none.
                        speedBoost = (float)(Math.Cos(angle));
                        speedBoost *= speedBoost;
                        speedBoost *= this.MaxAcceleration * rotationTimeStep;
                    }

                    // The current speed is kept and redirected along the new facing (+Z rotated).
                    // Because the boost is never negative, speed never drops here.
                    this.Velocity = Vector3.Transform(Vector3.UnitZ, this.Rotation) * (this.Velocity.Length() + speedBoost);

                    // The reset must come after the boost, because the boost also scales by the
                    // accumulated interval.
                    rotationTimeStep = 0;
                }

                // Update the remainder of the shape's state.
                base.Update(gameTime);
            }
        }

        /// <summary>
        /// Disposes of the shape.
        /// </summary>
        public override void Dispose()
        {
            // The count drops only after the base dispose has run.
            base.Dispose();

            // We have one fewer shape.
            Interlocked.Decrement(ref guidedShapeCount);
        }
   }
}
