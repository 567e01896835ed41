// Stand-in for ScriptHookVDotNet and the game: GTA.Math.Vector3, with real vector math.
namespace GTA.Math
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static Vector3 Zero => new Vector3(0, 0, 0);

        public float LengthSquared() => X * X + Y * Y + Z * Z;

        public float DistanceTo(Vector3 other) => (float)System.Math.Sqrt((this - other).LengthSquared());

        public float DistanceTo2D(Vector3 other) => (float)System.Math.Sqrt((X - other.X) * (X - other.X) + (Y - other.Y) * (Y - other.Y));

        /// <summary>
        /// A zero vector gives NaN components here, where ScriptHookVDotNet's Normalize leaves a
        /// zero-length vector unchanged.
        /// </summary>
        public void Normalize()
        {
            float length = (float)System.Math.Sqrt(LengthSquared());
            X /= length;
            Y /= length;
            Z /= length;
        }

        public static Vector3 operator +(Vector3 left, Vector3 right) => new Vector3(left.X + right.X, left.Y + right.Y, left.Z + right.Z);

        public static Vector3 operator -(Vector3 left, Vector3 right) => new Vector3(left.X - right.X, left.Y - right.Y, left.Z - right.Z);

        public static Vector3 operator *(Vector3 vector, float scale) => new Vector3(vector.X * scale, vector.Y * scale, vector.Z * scale);

        public static bool operator ==(Vector3 left, Vector3 right) => left.X == right.X && left.Y == right.Y && left.Z == right.Z;

        public static bool operator !=(Vector3 left, Vector3 right) => !(left == right);

        public override bool Equals(object obj) => obj is Vector3 other && this == other;

        public override int GetHashCode() => X.GetHashCode() ^ Y.GetHashCode() ^ Z.GetHashCode();
    }
}
