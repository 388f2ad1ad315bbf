// Stand-in of the game engine's UnityEngine types that the mod calls (see README.md): plain math, no rendering.
using System;

namespace UnityEngine
{
	public static class Mathf
	{
		public static float Clamp01(float v) => v < 0f ? 0f : (v > 1f ? 1f : v);
		public static float Max(float a, float b) => Math.Max(a, b);
		public static int CeilToInt(float f) => (int)Math.Ceiling(f);
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
		public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
	}
}
