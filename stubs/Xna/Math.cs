// Stand-in for the XNA Framework 4.0 math types (Microsoft.Xna.Framework): the members the
// project calls, computing for real. Matrices use XNA's row-vector, right-handed convention,
// which System.Numerics shares, so the heavier operations hand on to it.
using System;
using SN = System.Numerics;

namespace Microsoft.Xna.Framework
{
    public static class MathHelper
    {
        public const float Pi = (float)Math.PI;
        public const float TwoPi = (float)(Math.PI * 2);
        public const float PiOver2 = (float)(Math.PI / 2);
        public const float PiOver4 = (float)(Math.PI / 4);

        public static float ToRadians(float degrees) { return degrees * (Pi / 180f); }
        public static float ToDegrees(float radians) { return radians * (180f / Pi); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
        public static float Lerp(float a, float b, float amount) { return a + (b - a) * amount; }
    }

    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float X, Y;
        public Vector2(float value) { X = Y = value; }
        public Vector2(float x, float y) { X = x; Y = y; }
        public static Vector2 Zero { get { return new Vector2(); } }
        public static Vector2 One { get { return new Vector2(1f); } }
        public float Length() { return (float)Math.Sqrt(X * X + Y * Y); }
        public float LengthSquared() { return X * X + Y * Y; }
        public void Normalize() { float l = Length(); X /= l; Y /= l; }
        public static Vector2 Normalize(Vector2 v) { v.Normalize(); return v; }
        public static float Distance(Vector2 a, Vector2 b) { return (a - b).Length(); }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.X + b.X, a.Y + b.Y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.X - b.X, a.Y - b.Y); }
        public static Vector2 operator -(Vector2 a) { return new Vector2(-a.X, -a.Y); }
        public static Vector2 operator *(Vector2 a, float s) { return new Vector2(a.X * s, a.Y * s); }
        public static Vector2 operator *(float s, Vector2 a) { return a * s; }
        public static Vector2 operator /(Vector2 a, float s) { return new Vector2(a.X / s, a.Y / s); }
        public static bool operator ==(Vector2 a, Vector2 b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(Vector2 a, Vector2 b) { return !(a == b); }
        public bool Equals(Vector2 o) { return this == o; }
        public override bool Equals(object o) { return o is Vector2 && this == (Vector2)o; }
        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() << 2); }
        public override string ToString() { return "{X:" + X + " Y:" + Y + "}"; }
    }

    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float X, Y, Z;
        public Vector3(float value) { X = Y = Z = value; }
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vector3(Vector2 v, float z) { X = v.X; Y = v.Y; Z = z; }
        internal Vector3(SN.Vector3 v) { X = v.X; Y = v.Y; Z = v.Z; }
        internal SN.Vector3 N { get { return new SN.Vector3(X, Y, Z); } }

        public static Vector3 Zero { get { return new Vector3(); } }
        public static Vector3 One { get { return new Vector3(1f); } }
        public static Vector3 UnitX { get { return new Vector3(1, 0, 0); } }
        public static Vector3 UnitY { get { return new Vector3(0, 1, 0); } }
        public static Vector3 UnitZ { get { return new Vector3(0, 0, 1); } }
        public static Vector3 Up { get { return new Vector3(0, 1, 0); } }
        public static Vector3 Forward { get { return new Vector3(0, 0, -1); } }

        public float Length() { return (float)Math.Sqrt(X * X + Y * Y + Z * Z); }
        public float LengthSquared() { return X * X + Y * Y + Z * Z; }
        public void Normalize() { float l = Length(); X /= l; Y /= l; Z /= l; }
        public static Vector3 Normalize(Vector3 v) { v.Normalize(); return v; }
        public static float Dot(Vector3 a, Vector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }
        public static float Distance(Vector3 a, Vector3 b) { return (a - b).Length(); }
        public static Vector3 Multiply(Vector3 v, float s) { return v * s; }
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { return a + (b - a) * t; }
        public static Vector3 Transform(Vector3 v, Matrix m) { return new Vector3(SN.Vector3.Transform(v.N, m.N)); }
        public static Vector3 TransformNormal(Vector3 v, Matrix m) { return new Vector3(SN.Vector3.TransformNormal(v.N, m.N)); }
        public static Vector3 Transform(Vector3 v, Quaternion q) { return new Vector3(SN.Vector3.Transform(v.N, q.N)); }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static Vector3 operator -(Vector3 a) { return new Vector3(-a.X, -a.Y, -a.Z); }
        public static Vector3 operator *(Vector3 a, float s) { return new Vector3(a.X * s, a.Y * s, a.Z * s); }
        public static Vector3 operator *(float s, Vector3 a) { return a * s; }
        public static Vector3 operator *(Vector3 a, Vector3 b) { return new Vector3(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }
        public static Vector3 operator /(Vector3 a, float s) { return new Vector3(a.X / s, a.Y / s, a.Z / s); }
        public static bool operator ==(Vector3 a, Vector3 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public bool Equals(Vector3 o) { return this == o; }
        public override bool Equals(object o) { return o is Vector3 && this == (Vector3)o; }
        public override int GetHashCode() { return X.GetHashCode() ^ (Y.GetHashCode() << 2) ^ (Z.GetHashCode() >> 2); }
        public override string ToString() { return "{X:" + X + " Y:" + Y + " Z:" + Z + "}"; }
    }

    /// <summary>
    /// With no ToString override, a Vector4 prints as its full type name here, instead of its X, Y,
    /// Z and W values as in XNA.
    /// </summary>
    [Serializable]
    public struct Vector4 : IEquatable<Vector4>
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public Vector4(Vector3 v, float w) { X = v.X; Y = v.Y; Z = v.Z; W = w; }
        public static Vector4 Transform(Vector4 v, Matrix m)
        {
            SN.Vector4 r = SN.Vector4.Transform(new SN.Vector4(v.X, v.Y, v.Z, v.W), m.N);
            return new Vector4(r.X, r.Y, r.Z, r.W);
        }
        public static bool operator ==(Vector4 a, Vector4 b) { return a.X == b.X && a.Y == b.Y && a.Z == b.Z && a.W == b.W; }
        public static bool operator !=(Vector4 a, Vector4 b) { return !(a == b); }
        public bool Equals(Vector4 o) { return this == o; }
        public override bool Equals(object o) { return o is Vector4 && this == (Vector4)o; }
        public override int GetHashCode() { return X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode() ^ W.GetHashCode(); }
    }

    /// <summary>
    /// Quaternion has no ToString, Equals or equality operators in this stub. It prints as its full
    /// type name, and Equals falls back to the field-by-field ValueType comparison; XNA defines all
    /// of these itself.
    /// </summary>
    [Serializable]
    public struct Quaternion
    {
        public float X, Y, Z, W;
        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        internal Quaternion(SN.Quaternion q) { X = q.X; Y = q.Y; Z = q.Z; W = q.W; }
        internal SN.Quaternion N { get { return new SN.Quaternion(X, Y, Z, W); } }
        public static Quaternion Identity { get { return new Quaternion(0, 0, 0, 1); } }
        public static Quaternion CreateFromAxisAngle(Vector3 axis, float angle) { return new Quaternion(SN.Quaternion.CreateFromAxisAngle(axis.N, angle)); }
        public static Quaternion CreateFromYawPitchRoll(float yaw, float pitch, float roll) { return new Quaternion(SN.Quaternion.CreateFromYawPitchRoll(yaw, pitch, roll)); }
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) { return new Quaternion(SN.Quaternion.Slerp(a.N, b.N, t)); }
        public static Quaternion operator *(Quaternion a, Quaternion b) { return new Quaternion(a.N * b.N); }
    }

    [Serializable]
    public struct Matrix : IEquatable<Matrix>
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public Matrix(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
                      float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14;
            M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34;
            M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }

        internal Matrix(SN.Matrix4x4 m)
            : this(m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
                   m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44)
        {
        }

        internal SN.Matrix4x4 N
        {
            get
            {
                return new SN.Matrix4x4(M11, M12, M13, M14, M21, M22, M23, M24,
                                       M31, M32, M33, M34, M41, M42, M43, M44);
            }
        }

        public static Matrix Identity { get { return new Matrix(SN.Matrix4x4.Identity); } }

        public Vector3 Translation
        {
            get { return new Vector3(M41, M42, M43); }
            set { M41 = value.X; M42 = value.Y; M43 = value.Z; }
        }
        public Vector3 Up { get { return new Vector3(M21, M22, M23); } }
        public Vector3 Right { get { return new Vector3(M11, M12, M13); } }
        public Vector3 Forward { get { return new Vector3(-M31, -M32, -M33); } }

        public float Determinant() { return N.GetDeterminant(); }

        public static Matrix Invert(Matrix m)
        {
            SN.Matrix4x4 r;
            SN.Matrix4x4.Invert(m.N, out r);
            return new Matrix(r);
        }
        public static Matrix Transpose(Matrix m) { return new Matrix(SN.Matrix4x4.Transpose(m.N)); }
        public static Matrix CreateScale(float s) { return new Matrix(SN.Matrix4x4.CreateScale(s)); }
        public static Matrix CreateScale(float x, float y, float z) { return new Matrix(SN.Matrix4x4.CreateScale(x, y, z)); }
        public static Matrix CreateScale(Vector3 s) { return new Matrix(SN.Matrix4x4.CreateScale(s.N)); }
        public static Matrix CreateTranslation(Vector3 v) { return new Matrix(SN.Matrix4x4.CreateTranslation(v.N)); }
        public static Matrix CreateTranslation(float x, float y, float z) { return new Matrix(SN.Matrix4x4.CreateTranslation(x, y, z)); }
        public static Matrix CreateRotationX(float a) { return new Matrix(SN.Matrix4x4.CreateRotationX(a)); }
        public static Matrix CreateRotationY(float a) { return new Matrix(SN.Matrix4x4.CreateRotationY(a)); }
        public static Matrix CreateRotationZ(float a) { return new Matrix(SN.Matrix4x4.CreateRotationZ(a)); }
        public static Matrix CreateFromAxisAngle(Vector3 axis, float angle) { return new Matrix(SN.Matrix4x4.CreateFromAxisAngle(axis.N, angle)); }
        public static Matrix CreateFromQuaternion(Quaternion q) { return new Matrix(SN.Matrix4x4.CreateFromQuaternion(q.N)); }
        public static Matrix CreateFromYawPitchRoll(float yaw, float pitch, float roll) { return new Matrix(SN.Matrix4x4.CreateFromYawPitchRoll(yaw, pitch, roll)); }
        public static Matrix CreateLookAt(Vector3 eye, Vector3 target, Vector3 up) { return new Matrix(SN.Matrix4x4.CreateLookAt(eye.N, target.N, up.N)); }
        public static Matrix CreatePerspectiveFieldOfView(float fov, float aspect, float near, float far)
        {
            return new Matrix(SN.Matrix4x4.CreatePerspectiveFieldOfView(fov, aspect, near, far));
        }
        public static Matrix CreateOrthographicOffCenter(float left, float right, float bottom, float top, float near, float far)
        {
            return new Matrix(SN.Matrix4x4.CreateOrthographicOffCenter(left, right, bottom, top, near, far));
        }
        public static Matrix Multiply(Matrix a, Matrix b) { return a * b; }

        public static Matrix operator *(Matrix a, Matrix b) { return new Matrix(a.N * b.N); }
        public static Matrix operator *(Matrix a, float s) { return new Matrix(a.N * s); }
        public static Matrix operator +(Matrix a, Matrix b) { return new Matrix(a.N + b.N); }
        public static Matrix operator -(Matrix a, Matrix b) { return new Matrix(a.N - b.N); }
        public static bool operator ==(Matrix a, Matrix b) { return a.N == b.N; }
        public static bool operator !=(Matrix a, Matrix b) { return a.N != b.N; }
        public bool Equals(Matrix o) { return this == o; }
        public override bool Equals(object o) { return o is Matrix && this == (Matrix)o; }
        public override int GetHashCode() { return N.GetHashCode(); }
        public override string ToString() { return N.ToString(); }
    }

    /// <summary>
    /// Plane has no ToString override here, so it prints as its full type name, while XNA prints
    /// the normal and D.
    /// </summary>
    [Serializable]
    public struct Plane
    {
        public Vector3 Normal;
        public float D;
        public Plane(Vector3 normal, float d) { Normal = normal; D = d; }
        public Plane(Vector3 a, Vector3 b, Vector3 c)
        {
            Normal = Vector3.Normalize(Vector3.Cross(b - a, c - a));
            D = -Vector3.Dot(Normal, a);
        }
        public float DotCoordinate(Vector3 v) { return Vector3.Dot(Normal, v) + D; }
    }

    /// <summary>
    /// BoundingSphere prints as its full type name in this stub, where XNA prints the center and
    /// radius.
    /// </summary>
    [Serializable]
    public struct BoundingSphere
    {
        public Vector3 Center;
        public float Radius;
        public BoundingSphere(Vector3 center, float radius) { Center = center; Radius = radius; }
        public bool Intersects(BoundingSphere o) { return Vector3.Distance(Center, o.Center) <= Radius + o.Radius; }
    }

    /// <summary>
    /// BoundingBox prints as its full type name in this stub, where XNA prints Min and Max.
    /// </summary>
    [Serializable]
    public struct BoundingBox
    {
        public Vector3 Min, Max;
        public BoundingBox(Vector3 min, Vector3 max) { Min = min; Max = max; }
    }

    /// <summary>
    /// Ray has no ToString override here and prints as its full type name, while XNA prints the
    /// position and direction.
    /// </summary>
    [Serializable]
    public struct Ray
    {
        public Vector3 Position, Direction;
        public Ray(Vector3 position, Vector3 direction) { Position = position; Direction = direction; }

        // Distance along the ray to the sphere's surface (0 when the ray starts inside), or null.
        public float? Intersects(BoundingSphere sphere)
        {
            Vector3 toCenter = sphere.Center - Position;
            float dist2 = toCenter.LengthSquared();
            float r2 = sphere.Radius * sphere.Radius;
            if (dist2 < r2)
                return 0f;
            float along = Vector3.Dot(toCenter, Direction);
            if (along < 0)
                return null;
            float dirLen2 = Direction.LengthSquared();
            float perp2 = dist2 - along * along / dirLen2;
            if (perp2 > r2)
                return null;
            return (along - (float)Math.Sqrt((r2 - perp2) * dirLen2)) / dirLen2;
        }

        public float? Intersects(Plane plane)
        {
            float den = Vector3.Dot(plane.Normal, Direction);
            if (Math.Abs(den) < 1e-6f)
                return null;
            float t = -(Vector3.Dot(plane.Normal, Position) + plane.D) / den;
            return t < 0 ? (float?)null : t;
        }
    }

    [Serializable]
    public struct Point : IEquatable<Point>
    {
        public int X, Y;
        public Point(int x, int y) { X = x; Y = y; }
        public static Point Zero { get { return new Point(); } }
        public static bool operator ==(Point a, Point b) { return a.X == b.X && a.Y == b.Y; }
        public static bool operator !=(Point a, Point b) { return !(a == b); }
        public bool Equals(Point o) { return this == o; }
        public override bool Equals(object o) { return o is Point && this == (Point)o; }
        public override int GetHashCode() { return X ^ (Y << 16); }
        public override string ToString() { return "{X:" + X + " Y:" + Y + "}"; }
    }

    /// <summary>
    /// Rectangle has no ToString override in this stub, so it prints as its full type name. XNA
    /// prints X, Y, Width and Height.
    /// </summary>
    [Serializable]
    public struct Rectangle : IEquatable<Rectangle>
    {
        public int X, Y, Width, Height;
        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        public static Rectangle Empty { get { return new Rectangle(); } }
        public int Left { get { return X; } }
        public int Top { get { return Y; } }
        public int Right { get { return X + Width; } }
        public int Bottom { get { return Y + Height; } }
        public bool IsEmpty { get { return X == 0 && Y == 0 && Width == 0 && Height == 0; } }
        public Point Location
        {
            get { return new Point(X, Y); }
            set { X = value.X; Y = value.Y; }
        }
        public Point Center { get { return new Point(X + Width / 2, Y + Height / 2); } }
        public bool Contains(int x, int y) { return x >= X && x < X + Width && y >= Y && y < Y + Height; }
        public bool Contains(Point p) { return Contains(p.X, p.Y); }
        public bool Intersects(Rectangle r) { return r.Left < Right && Left < r.Right && r.Top < Bottom && Top < r.Bottom; }
        public void Offset(int dx, int dy) { X += dx; Y += dy; }
        public void Inflate(int h, int v) { X -= h; Y -= v; Width += 2 * h; Height += 2 * v; }
        public static bool operator ==(Rectangle a, Rectangle b) { return a.X == b.X && a.Y == b.Y && a.Width == b.Width && a.Height == b.Height; }
        public static bool operator !=(Rectangle a, Rectangle b) { return !(a == b); }
        public bool Equals(Rectangle o) { return this == o; }
        public override bool Equals(object o) { return o is Rectangle && this == (Rectangle)o; }
        public override int GetHashCode() { return X ^ (Y << 8) ^ (Width << 16) ^ (Height << 24); }
    }

    [Serializable]
    public struct Color : IEquatable<Color>
    {
        // Packed as XNA packs it: R in the low byte, then G, B, and A in the high byte.
        private uint m_packed;

        public Color(int r, int g, int b, int a)
        {
            m_packed = (uint)(Clamp(r) | (Clamp(g) << 8) | (Clamp(b) << 16) | (Clamp(a) << 24));
        }
        public Color(int r, int g, int b) : this(r, g, b, 255) { }
        public Color(float r, float g, float b, float a) : this((int)(r * 255 + 0.5f), (int)(g * 255 + 0.5f), (int)(b * 255 + 0.5f), (int)(a * 255 + 0.5f)) { }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(Vector3 v) : this(v.X, v.Y, v.Z) { }
        public Color(Vector4 v) : this(v.X, v.Y, v.Z, v.W) { }

        private static int Clamp(int v) { return v < 0 ? 0 : (v > 255 ? 255 : v); }

        public byte R { get { return (byte)m_packed; } set { m_packed = (m_packed & 0xFFFFFF00) | value; } }
        public byte G { get { return (byte)(m_packed >> 8); } set { m_packed = (m_packed & 0xFFFF00FF) | ((uint)value << 8); } }
        public byte B { get { return (byte)(m_packed >> 16); } set { m_packed = (m_packed & 0xFF00FFFF) | ((uint)value << 16); } }
        public byte A { get { return (byte)(m_packed >> 24); } set { m_packed = (m_packed & 0x00FFFFFF) | ((uint)value << 24); } }
        public uint PackedValue { get { return m_packed; } set { m_packed = value; } }

        public Vector3 ToVector3() { return new Vector3(R / 255f, G / 255f, B / 255f); }
        public Vector4 ToVector4() { return new Vector4(R / 255f, G / 255f, B / 255f, A / 255f); }
        public static Color Lerp(Color a, Color b, float t)
        {
            return new Color((int)MathHelper.Lerp(a.R, b.R, t), (int)MathHelper.Lerp(a.G, b.G, t),
                             (int)MathHelper.Lerp(a.B, b.B, t), (int)MathHelper.Lerp(a.A, b.A, t));
        }
        public static Color operator *(Color c, float s)
        {
            return new Color((int)(c.R * s), (int)(c.G * s), (int)(c.B * s), (int)(c.A * s));
        }

        public static Color Transparent { get { return new Color(0, 0, 0, 0); } }
        public static Color White { get { return new Color(255, 255, 255); } }
        public static Color Black { get { return new Color(0, 0, 0); } }
        public static Color Yellow { get { return new Color(255, 255, 0); } }
        public static Color Orange { get { return new Color(255, 165, 0); } }
        public static Color Red { get { return new Color(255, 0, 0); } }
        public static Color Green { get { return new Color(0, 128, 0); } }
        public static Color Blue { get { return new Color(0, 0, 255); } }
        public static Color Gray { get { return new Color(128, 128, 128); } }
        public static Color LightGray { get { return new Color(211, 211, 211); } }
        public static Color DarkGray { get { return new Color(169, 169, 169); } }

        public static bool operator ==(Color a, Color b) { return a.m_packed == b.m_packed; }
        public static bool operator !=(Color a, Color b) { return a.m_packed != b.m_packed; }
        public bool Equals(Color o) { return this == o; }
        public override bool Equals(object o) { return o is Color && this == (Color)o; }
        public override int GetHashCode() { return (int)m_packed; }
        public override string ToString() { return "{R:" + R + " G:" + G + " B:" + B + " A:" + A + "}"; }
    }
}
