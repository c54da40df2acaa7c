using System;

namespace BetterCoop.Core
{
    /// <summary>
    /// How far each place has dried by the time the reveal has swept past it. Noise is fixed to the place,
    /// and the sweep has a soft edge.
    /// </summary>
    internal static class InkDrying
    {
        /// <summary>The size of the patches, in pixels.</summary>
        public const float Patch = 13f;

        /// <summary>How far the middle dries behind the rims, in wetness.</summary>
        public const float RimBias = 0.3f;

        /// <summary>The softness of the sweep's edge, in wetness.</summary>
        public const float Soft = 0.05f;

        private const int Octaves = 3;

        /// <summary>Where a place sits: noise at the size patches are meant to be, held back toward the rims.</summary>
        public static float Wetness(float x, float y, float width, float height, int seed)
        {
            // Position is measured in patches, so x = 26 becomes lattice coordinate 2.
            float noise = Noise(x / Patch, y / Patch, seed);
            // nx and ny run from -1 at one edge to 1 at the other; a zero size counts as the
            // centre.
            float nx = width > 0f ? (x / width - 0.5f) * 2f : 0f;
            float ny = height > 0f ? (y / height - 0.5f) * 2f : 0f;
            // Capped at 1 so the corners, which sit at √2, count as rim.
            float radial = Math.Min(1f, (float)Math.Sqrt(nx * nx + ny * ny));
            // With noise 0.5, the centre gives 0.5 * 0.7 + 0.3 = 0.65 and the rim gives 0.35, so
            // the middle is wetter.
            return Clamp(noise * (1f - RimBias) + (1f - radial) * RimBias);
        }

        /// <summary>What is still matte: the line, which reaches a place only once it has dried past itself.</summary>
        public static float Left(float dried, float wetness)
        {
            // The front runs from -Soft to 1 + Soft. At dried 0 every wetness in [0,1] is still
            // left (1), and at dried 1 none is (0).
            float front = Clamp(dried) * (1f + 2f * Soft) - Soft;
            return SmoothStep(front - Soft, front + Soft, wetness);
        }

        /// <summary>Fractal value noise with a hashed lattice — smooth, and the same at the same place.</summary>
        public static float Noise(float x, float y, int seed)
        {
            float n = 0f;
            float norm = 0f;
            float amp = 1f;
            float freq = 1f;
            for (int i = 0; i < Octaves; i++)
            {
                // Each octave gets its own seed so it does not reuse the lattice values of the
                // octave before.
                n += Value(x * freq, y * freq, seed + i * 1013) * amp;
                norm += amp;
                amp *= 0.5f;
                // A ratio other than exactly 2 keeps an octave's lattice lines from falling on the
                // next octave's.
                freq *= 2.03f;
            }
            // Averaged octaves bunch near 0.5; stretching by 2.1 around 0.5 restores contrast, and
            // the clamp keeps [0,1].
            return Clamp((n / norm - 0.5f) * 2.1f + 0.5f);
        }

        private static float Value(float x, float y, int seed)
        {
            // Math.Floor sends negative coordinates to the lower cell; a plain cast would round
            // toward zero.
            int x0 = (int)Math.Floor(x);
            int y0 = (int)Math.Floor(y);
            float fx = Fade(x - x0);
            float fy = Fade(y - y0);
            float a = Hash(x0, y0, seed);
            float b = Hash(x0 + 1, y0, seed);
            float c = Hash(x0, y0 + 1, seed);
            float d = Hash(x0 + 1, y0 + 1, seed);
            float top = Lerp(a, b, fx);
            float bottom = Lerp(c, d, fx);
            return Lerp(top, bottom, fy);
        }

        internal static float Hash(int x, int y, int seed)
        {
            // The multiplications are meant to wrap. The low 24 bits convert to float exactly,
            // giving a value in [0,1].
            unchecked
            {
                uint h = (uint)seed * 0x9E3779B9u;
                h ^= (uint)x * 0x85EBCA6Bu;
                h = (h << 13) | (h >> 19);
                h ^= (uint)y * 0xC2B2AE35u;
                h ^= h >> 16;
                h *= 0x7FEB352Du;
                h ^= h >> 15;
                h *= 0x846CA68Bu;
                h ^= h >> 16;
                return (h & 0xFFFFFF) / 16777215f;
            }
        }

        private static float Fade(float t) => t * t * (3f - 2f * t);
        private static float Lerp(float a, float b, float t) => a + (b - a) * t;

        private static float SmoothStep(float from, float to, float value)
        {
            // Dividing by (to - from) needs from != to; Left always passes a width of 2 * Soft.
            float t = Clamp((value - from) / (to - from));
            return t * t * (3f - 2f * t);
        }

        private static float Clamp(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
