/*
 * Converts between quaternions and XYZ-order Euler angles with half-angle and atan2/asin formulas;
 * ToEulerAngles returns X and Z in [−π, π] and Y in [−π/2, π/2].
 */
using System;
using OpenTK;

namespace Toolbox.Library
{
    /// <summary>
    /// Euler angles are in radians and rotate about X first, then Y, then Z (FBX's XYZ order).
    /// </summary>
    public static class STMath
    {
        public static Vector3 ToEulerAngles(Quaternion q)
        {
            // Rounding can push sinY just past ±1 near a 90° turn about Y, where Asin would give
            // NaN, so it is clamped first.
            double sinY = 2 * (q.W * q.Y - q.X * q.Z);
            return new Vector3(
                (float)Math.Atan2(2 * (q.W * q.X + q.Y * q.Z), 1 - 2 * (q.X * q.X + q.Y * q.Y)),
                (float)Math.Asin(Math.Max(-1, Math.Min(1, sinY))),
                (float)Math.Atan2(2 * (q.W * q.Z + q.X * q.Y), 1 - 2 * (q.Y * q.Y + q.Z * q.Z)));
        }

        public static Quaternion FromEulerAngles(Vector3 euler)
        {
            double cx = Math.Cos(euler.X / 2), sx = Math.Sin(euler.X / 2);
            double cy = Math.Cos(euler.Y / 2), sy = Math.Sin(euler.Y / 2);
            double cz = Math.Cos(euler.Z / 2), sz = Math.Sin(euler.Z / 2);
            // For (0, 0, π/2), sx and sy are 0 and cz = sz = √½, giving (0, 0, 0.707, 0.707).
            return new Quaternion(
                (float)(sx * cy * cz - cx * sy * sz),
                (float)(cx * sy * cz + sx * cy * sz),
                (float)(cx * cy * sz - sx * sy * cz),
                (float)(cx * cy * cz + sx * sy * sz));
        }
    }
}
