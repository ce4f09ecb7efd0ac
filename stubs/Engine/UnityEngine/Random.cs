// Stand-in of the Unity engine: Random (the engine's shared random numbers; xorshift128).
using System;

namespace UnityEngine
{
    public static class Random
    {
        private static readonly object Gate = new object();
        private static uint s0;
        private static uint s1;
        private static uint s2;
        private static uint s3;

        static Random()
        {
            Seed(Environment.TickCount ^ Guid.NewGuid().GetHashCode());
        }

        private static void Seed(int seed)
        {
            // Spreads the seed over the four state words.
            s0 = (uint)seed;
            s1 = s0 * 1812433253u + 1u;
            s2 = s1 * 1812433253u + 1u;
            s3 = s2 * 1812433253u + 1u;
        }

        private static uint NextUInt()
        {
            lock (Gate)
            {
                uint t = s0 ^ (s0 << 11);
                s0 = s1;
                s1 = s2;
                s2 = s3;
                s3 = s3 ^ (s3 >> 19) ^ t ^ (t >> 8);
                return s3;
            }
        }

        // A float in 0..1, both ends included.
        private static float NextFloat()
        {
            return (NextUInt() & 0x007FFFFFu) / 8388607f;
        }

        public static float value => NextFloat();

        // min and max are both included.
        public static float Range(float minInclusive, float maxInclusive)
        {
            float t = NextFloat();
            return (1f - t) * minInclusive + t * maxInclusive;
        }

        // max is excluded; when max is below min the result is in (max, min]; when they are equal, min.
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive < maxExclusive)
            {
                uint span = (uint)(maxExclusive - minInclusive);
                return (int)(minInclusive + NextUInt() % span);
            }
            if (minInclusive > maxExclusive)
            {
                uint span = (uint)(minInclusive - maxExclusive);
                return (int)(minInclusive - NextUInt() % span);
            }
            return minInclusive;
        }

        // A point spread evenly over the disc of radius 1.
        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = NextFloat() * 2f * Mathf.PI;
                float radius = (float)Math.Sqrt(NextFloat());
                return new Vector2((float)Math.Cos(angle) * radius, (float)Math.Sin(angle) * radius);
            }
        }
    }
}
