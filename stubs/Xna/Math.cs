// Stand-in for XNA 3.1: the math types the demos use, with XNA's results (System.Numerics does the work).
using System;
using Num = System.Numerics;

namespace Microsoft.Xna.Framework
{
    public static class MathHelper
    {
        public const float Pi = (float)Math.PI;
        public const float TwoPi = (float)(2 * Math.PI);

        public static float ToRadians(float degrees) { return degrees * Pi / 180f; }

        public static float Lerp(float value1, float value2, float amount) { return value1 + (value2 - value1) * amount; }
    }

    public struct Vector2
    {
        public float X, Y;

        public Vector2(float x, float y) { this.X = x; this.Y = y; }

        public static Vector2 Zero { get { return new Vector2(); } }

        public float Length() { return (float)Math.Sqrt(this.X * this.X + this.Y * this.Y); }

        public static float Distance(Vector2 value1, Vector2 value2) { return (value1 - value2).Length(); }

        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
        public static Vector2 operator *(Vector2 a, Vector2 b) { return new Vector2(a.X * b.X, a.Y * b.Y); }
        public static Vector2 operator *(Vector2 a, float s) { return new Vector2(a.X * s, a.Y * s); }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;

        public Vector3(float x, float y, float z) { this.X = x; this.Y = y; this.Z = z; }
        public Vector3(Vector2 value, float z) : this(value.X, value.Y, z) { }
        internal Vector3(Num.Vector3 v) : this(v.X, v.Y, v.Z) { }

        internal Num.Vector3 N { get { return new Num.Vector3(this.X, this.Y, this.Z); } }

        public static Vector3 Zero { get { return new Vector3(); } }
        public static Vector3 One { get { return new Vector3(1, 1, 1); } }
        public static Vector3 UnitZ { get { return new Vector3(0, 0, 1); } }
        public static Vector3 Up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 Down { get { return new Vector3(0, -1, 0); } }
        public static Vector3 Left { get { return new Vector3(-1, 0, 0); } }
        public static Vector3 Backward { get { return new Vector3(0, 0, 1); } }

        public float Length() { return this.N.Length(); }

        public static float Distance(Vector3 value1, Vector3 value2) { return (value1 - value2).Length(); }
        public static float Dot(Vector3 a, Vector3 b) { return Num.Vector3.Dot(a.N, b.N); }
        public static Vector3 Cross(Vector3 a, Vector3 b) { return new Vector3(Num.Vector3.Cross(a.N, b.N)); }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float amount) { return new Vector3(Num.Vector3.Lerp(a.N, b.N, amount)); }
        public static Vector3 Transform(Vector3 position, Matrix matrix) { return new Vector3(Num.Vector3.Transform(position.N, matrix.M)); }
        public static Vector3 Transform(Vector3 value, Quaternion rotation) { return new Vector3(Num.Vector3.Transform(value.N, rotation.Q)); }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.N + b.N); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.N - b.N); }
        public static Vector3 operator *(Vector3 a, float s) { return new Vector3(a.N * s); }
        public static bool operator ==(Vector3 a, Vector3 b) { return a.Equals(b); }
        public static bool operator !=(Vector3 a, Vector3 b) { return !a.Equals(b); }

        public bool Equals(Vector3 other) { return this.X == other.X && this.Y == other.Y && this.Z == other.Z; }
        public override bool Equals(object obj) { return obj is Vector3 && this.Equals((Vector3)obj); }
        public override int GetHashCode() { return this.N.GetHashCode(); }
    }

    public struct Vector4
    {
        public float X, Y, Z, W;

        public Vector4(float x, float y, float z, float w) { this.X = x; this.Y = y; this.Z = z; this.W = w; }

        public static Vector4 Zero { get { return new Vector4(); } }
        public static Vector4 One { get { return new Vector4(1, 1, 1, 1); } }

        public static Vector4 Lerp(Vector4 a, Vector4 b, float t)
        {
            return new Vector4(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t, a.W + (b.W - a.W) * t);
        }
    }

    public struct Quaternion
    {
        internal Num.Quaternion Q;

        internal Quaternion(Num.Quaternion q) { this.Q = q; }
        public Quaternion(Vector3 vectorPart, float scalarPart) { this.Q = new Num.Quaternion(vectorPart.N, scalarPart); }

        public static Quaternion Identity { get { return new Quaternion(Num.Quaternion.Identity); } }

        public static Quaternion Normalize(Quaternion q) { return new Quaternion(Num.Quaternion.Normalize(q.Q)); }
        public static float Dot(Quaternion a, Quaternion b) { return Num.Quaternion.Dot(a.Q, b.Q); }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float amount) { return new Quaternion(Num.Quaternion.Slerp(a.Q, b.Q, amount)); }
        public static Quaternion CreateFromAxisAngle(Vector3 axis, float angle) { return new Quaternion(Num.Quaternion.CreateFromAxisAngle(axis.N, angle)); }
        public static Quaternion CreateFromYawPitchRoll(float yaw, float pitch, float roll) { return new Quaternion(Num.Quaternion.CreateFromYawPitchRoll(yaw, pitch, roll)); }

        public static Quaternion operator *(Quaternion a, Quaternion b) { return new Quaternion(a.Q * b.Q); }
    }

    public struct Matrix
    {
        internal Num.Matrix4x4 M;

        internal Matrix(Num.Matrix4x4 m) { this.M = m; }

        public static Matrix Identity { get { return new Matrix(Num.Matrix4x4.Identity); } }

        public static Matrix CreateScale(Vector3 scales) { return new Matrix(Num.Matrix4x4.CreateScale(scales.N)); }
        public static Matrix CreateTranslation(Vector3 position) { return new Matrix(Num.Matrix4x4.CreateTranslation(position.N)); }
        public static Matrix CreateFromQuaternion(Quaternion q) { return new Matrix(Num.Matrix4x4.CreateFromQuaternion(q.Q)); }
        public static Matrix CreateLookAt(Vector3 position, Vector3 target, Vector3 up) { return new Matrix(Num.Matrix4x4.CreateLookAt(position.N, target.N, up.N)); }
        public static Matrix CreateOrthographic(float width, float height, float near, float far) { return new Matrix(Num.Matrix4x4.CreateOrthographic(width, height, near, far)); }

        public static Matrix operator *(Matrix a, Matrix b) { return new Matrix(a.M * b.M); }
    }

    public enum ContainmentType { Disjoint, Contains, Intersects }

    public struct BoundingSphere
    {
        public Vector3 Center;
        public float Radius;

        public BoundingSphere(Vector3 center, float radius) { this.Center = center; this.Radius = radius; }

        public ContainmentType Contains(Vector3 point)
        {
            return Vector3.Distance(point, this.Center) <= this.Radius ? ContainmentType.Contains : ContainmentType.Disjoint;
        }
    }

    public struct Rectangle
    {
        public int X, Y, Width, Height;

        public Rectangle(int x, int y, int width, int height) { this.X = x; this.Y = y; this.Width = width; this.Height = height; }
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    /// <summary>A colour packed as in XNA 3.1: blue, green, red, alpha in memory, the layout of a 32bpp ARGB bitmap.</summary>
    public struct Color
    {
        public byte B, G, R, A;

        public Color(byte r, byte g, byte b) : this(r, g, b, 255) { }
        public Color(byte r, byte g, byte b, byte a) { this.R = r; this.G = g; this.B = b; this.A = a; }
        public Color(float r, float g, float b, float a) : this(Byte(r), Byte(g), Byte(b), Byte(a)) { }
        public Color(Vector4 v) : this(v.X, v.Y, v.Z, v.W) { }
        public Color(Color rgb, float a) : this(rgb.R, rgb.G, rgb.B, Byte(a)) { }

        public static Color Black { get { return new Color(0, 0, 0); } }
        public static Color White { get { return new Color(255, 255, 255); } }

        public static Color Lerp(Color a, Color b, float amount)
        {
            return new Color(Mix(a.R, b.R, amount), Mix(a.G, b.G, amount), Mix(a.B, b.B, amount), Mix(a.A, b.A, amount));
        }

        private static byte Byte(float value) { return (byte)Math.Round(255 * Math.Max(0, Math.Min(1, value))); }

        private static byte Mix(byte a, byte b, float amount) { return (byte)Math.Max(0, Math.Min(255, a + (b - a) * amount)); }
    }
}
