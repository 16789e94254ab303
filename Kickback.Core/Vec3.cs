using System;

namespace Kickback.Core
{
    /// <summary>
    /// Vector in the core frame: +X muzzle, +Y up, +Z left. Fields are mutable so a single
    /// component can be set in place.
    /// </summary>
    public struct Vec3
    {
        public double X;
        public double Y;
        public double Z;

        public Vec3(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static readonly Vec3 Zero = new Vec3(0, 0, 0);

        public double Length { get { return Math.Sqrt(X * X + Y * Y + Z * Z); } }

        public static double Dot(Vec3 a, Vec3 b)
        {
            return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        }

        public static Vec3 Cross(Vec3 a, Vec3 b)
        {
            return new Vec3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        }

        /// <summary>Component-wise product, e.g. a diagonal stiffness times a displacement.</summary>
        public static Vec3 Scale(Vec3 a, Vec3 b)
        {
            return new Vec3(a.X * b.X, a.Y * b.Y, a.Z * b.Z);
        }

        public static Vec3 operator +(Vec3 a, Vec3 b)
        {
            return new Vec3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vec3 operator -(Vec3 a, Vec3 b)
        {
            return new Vec3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vec3 operator -(Vec3 a)
        {
            return new Vec3(-a.X, -a.Y, -a.Z);
        }

        public static Vec3 operator *(Vec3 a, double s)
        {
            return new Vec3(a.X * s, a.Y * s, a.Z * s);
        }

        public static Vec3 operator /(Vec3 a, double s)
        {
            return new Vec3(a.X / s, a.Y / s, a.Z / s);
        }

        /// <summary>Metres to the millimetre, as the driver's log prints points.</summary>
        public override string ToString()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return "(" + X.ToString("0.000", inv) + ", " + Y.ToString("0.000", inv) + ", " + Z.ToString("0.000", inv) + ")";
        }
    }
}
