using UnityEngine;
using Kickback.Core;

namespace Kickback
{
    internal static class Frames
    {
        // Unity-local is +X right, +Y up, +Z forward; the simulation frame is
        // +X muzzle, +Y up, +Z left.
        public static Vec3 ToCore(Vector3 u) => new Vec3(u.z, u.y, -u.x);
        /// <summary>
        /// ToUnity is the inverse of ToCore: Unity right (1,0,0) becomes (0,0,-1) in the core frame
        /// and maps back.
        /// </summary>
        public static Vector3 ToUnity(Vec3 s) => new Vector3((float)-s.Z, (float)s.Y, (float)s.X);

        public static Quaternion RotationToUnity(Vec3 rotationVector)
        {
            var u = ToUnity(rotationVector);
            float a = u.magnitude;
            // The vector's length is the angle in radians. Near zero there is no usable axis, so
            // identity is returned.
            return a < 1e-7f ? Quaternion.identity : Quaternion.AngleAxis(a * Mathf.Rad2Deg, u / a);
        }
    }
}
