using System;

namespace Kickback.Core
{
    /// <summary>Unit quaternion for rotations in the core frame; the constructor takes w first.</summary>
    public struct Quat
    {
        public double W;
        public double X;
        public double Y;
        public double Z;

        public Quat(double w, double x, double y, double z)
        {
            W = w;
            X = x;
            Y = y;
            Z = z;
        }

        public static readonly Quat Identity = new Quat(1, 0, 0, 0);

        /// <summary>The inverse rotation of a unit quaternion.</summary>
        public Quat Conjugate { get { return new Quat(W, -X, -Y, -Z); } }

        /// <summary>a * b applies b first, then a.</summary>
        public static Quat operator *(Quat a, Quat b)
        {
            return new Quat(
                a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z,
                a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
                a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
                a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W);
        }

        public Vec3 Rotate(Vec3 v)
        {
            // v + 2w (u × v) + 2 u × (u × v), with u the vector part.
            var u = new Vec3(X, Y, Z);
            Vec3 t = Vec3.Cross(u, v) * 2;
            return v + t * W + Vec3.Cross(u, t);
        }

        /// <summary>Rotation about the vector's direction by its length in radians.</summary>
        public static Quat FromRotationVector(Vec3 r)
        {
            double angle = r.Length;
            if (angle < 1e-12) return new Quat(1, r.X * 0.5, r.Y * 0.5, r.Z * 0.5).Normalized();
            double s = Math.Sin(angle * 0.5) / angle;
            return new Quat(Math.Cos(angle * 0.5), r.X * s, r.Y * s, r.Z * s);
        }

        /// <summary>Axis times angle in radians, taking the shorter way round (angle up to π).</summary>
        public Vec3 ToRotationVector()
        {
            double w = W, x = X, y = Y, z = Z;
            if (w < 0)
            {
                w = -w; x = -x; y = -y; z = -z;
            }
            double s = Math.Sqrt(x * x + y * y + z * z);
            if (s < 1e-12) return new Vec3(2 * x, 2 * y, 2 * z);
            double angle = 2 * Math.Atan2(s, w);
            return new Vec3(x, y, z) * (angle / s);
        }

        /// <summary>This rotation turned on by a world-frame angular velocity over dt.</summary>
        public Quat Integrate(Vec3 worldOmega, double dt)
        {
            return (FromRotationVector(worldOmega * dt) * this).Normalized();
        }

        Quat Normalized()
        {
            double n = Math.Sqrt(W * W + X * X + Y * Y + Z * Z);
            return new Quat(W / n, X / n, Y / n, Z / n);
        }
    }
}
