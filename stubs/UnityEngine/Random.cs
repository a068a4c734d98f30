// Stand-in for the engine's Random: int Range excludes its upper bound, float Range includes it.
using System;

namespace UnityEngine
{
	public static class Random
	{
		static System.Random s_Rng = new System.Random();

		// A float in [0, 1], both ends included.
		public static float value { get { return s_Rng.Next(0, int.MaxValue) / (float)(int.MaxValue - 1); } }

		public static int Range(int min, int max) { return max > min ? s_Rng.Next(min, max) : min; }
		public static float Range(float min, float max) { return min + (max - min) * value; }

		// Uniform in the ball: a uniform direction, and a radius with the cube-root law.
		public static Vector3 insideUnitSphere
		{
			get
			{
				float z = Range(-1f, 1f), a = value * 2f * Mathf.PI, r = Mathf.Sqrt(1f - z * z);
				return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z) * (float)Math.Pow(value, 1.0 / 3.0);
			}
		}
	}
}
