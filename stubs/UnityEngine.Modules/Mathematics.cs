// Stand-in for Unity.Mathematics: the math functions that the game calls.
#pragma warning disable CS8981 // the type is named math, as in Unity.Mathematics
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public static int min(int x, int y) => Math.Min(x, y);
        /// <summary>
        /// A NaN argument gives NaN here, while Unity.Mathematics returns the other argument.
        /// </summary>
        public static float min(float x, float y) => Math.Min(x, y);
        public static int max(int x, int y) => Math.Max(x, y);
        public static float max(float x, float y) => Math.Max(x, y);
        public static float abs(float x) => Math.Abs(x);
        public static float round(float x) => MathF.Round(x, MidpointRounding.ToEven);
    }
}
