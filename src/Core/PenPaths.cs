/*
 * Builds point lists for strokes that look hand-drawn. Tick lays two cubic Bézier curves over the
 * check box placed by CheckBox. Ring traces a rippled, tilted, slightly spiralling loop inside a
 * width-by-height area. Every random offset comes from the caller's Random, so a seeded source
 * gives the same shape only while the calls draw their numbers in the same order. Length and
 * Distance measure a finished path.
 */
using System;
using System.Collections.Generic;

namespace BetterCoop.Core
{
    /// <summary>
    /// Pen strokes that look drawn by hand: a tick inside a check box and a loose ring
    /// around a box. Each call wobbles the shape with the given random source.
    /// </summary>
    internal static class PenPaths
    {
        /// <summary>
        /// Points per Bézier segment after the first; Tick yields 15 + 14 = 29 points.
        /// </summary>
        private const int CurveSteps = 14;
        /// <summary>
        /// Ring adds RingSteps + 1 = 65 points, so the last one lands exactly at the end of the
        /// sweep.
        /// </summary>
        private const int RingSteps = 64;

        public static List<(float, float)> Tick(float size, Random hand)
        {
            // Point maps unit coordinates inside the box to pixels, shifting each axis by up to 5%
            // of the box side; the order of the Point calls below decides which random numbers
            // each point takes.
            var box = CheckBox(size, out var x, out var y);
            (float, float) Point(float u, float v) =>
                (x + box * (u + Wobble(hand, 0.05f)), y + box * (v + Wobble(hand, 0.05f)));
            var path = new List<(float, float)>();
            var start = Point(0.12f, 0.52f);
            var corner = Point(0.4f, 0.92f);
            Curve(path, start, Point(0.25f, 0.62f), Point(0.33f, 0.78f), corner, true);
            // The stroke ends at u 1.12, v -0.22, past the box's right and top edges, so the tick
            // overshoots the box; passing false skips t = 0 so the shared corner is not added
            // twice.
            Curve(path, corner, Point(0.62f, 0.45f), Point(0.85f, 0.05f), Point(1.12f, -0.22f), false);
            return path;
        }

        public static List<(float, float)> Ring(float width, float height, float stroke, Random hand)
        {
            var radiusX = width / 2f - stroke;
            var radiusY = height / 2f - stroke;
            var centerX = width / 2f;
            var centerY = height / 2f;
            // The start falls between 1.05π and 1.25π and the sweep between 2.1π and 2.3π, so the
            // ring always goes more than once around and its ends overlap.
            var startAngle = Math.PI * (1.05 + 0.2 * hand.NextDouble());
            var sweep = Math.PI * (2.1 + 0.2 * hand.NextDouble());
            // The radius starts at 86% to 92% and grows linearly to full by the end, so the
            // overlapping ends sit apart like a loose spiral instead of closing.
            var inset = 0.86f + 0.06f * (float)hand.NextDouble();
            var tilt = (hand.NextDouble() - 0.5) * 0.12;
            var phase = hand.NextDouble() * Math.PI * 2d;
            var ripple = 0.025f + 0.02f * (float)hand.NextDouble();
            var points = new List<(float, float)>(RingSteps + 1);
            for (var i = 0; i <= RingSteps; i++)
            {
                var along = i / (float)RingSteps;
                var angle = startAngle + sweep * along;
                // The sine term adds three bumps per turn, 2.5% to 4.5% deep, at a random phase.
                var scale = (inset + (1f - inset) * along) * (1f + ripple * (float)Math.Sin(3d * angle + phase));
                var u = Math.Cos(angle) * radiusX * scale;
                // Y is negated so rising angles turn counter-clockwise on a y-down surface; the
                // point is then rotated by tilt, at most ±0.06 rad, about the centre.
                var v = -Math.Sin(angle) * radiusY * scale;
                points.Add((centerX + (float)(u * Math.Cos(tilt) - v * Math.Sin(tilt)),
                    centerY + (float)(u * Math.Sin(tilt) + v * Math.Cos(tilt))));
            }
            return points;
        }

        public static float Length(IReadOnlyList<(float, float)> points)
        {
            var total = 0f;
            // Fewer than two points give 0.
            for (var i = 1; i < points.Count; i++)
                total += Distance(points[i - 1], points[i]);
            return total;
        }

        public static float Distance((float, float) a, (float, float) b) =>
            (float)Math.Sqrt((b.Item1 - a.Item1) * (b.Item1 - a.Item1) + (b.Item2 - a.Item2) * (b.Item2 - a.Item2));

        /// <summary>The side of the check box and its top-left corner inside a square of the given size.</summary>
        public static float CheckBox(float size, out float x, out float y)
        {
            // For size 100: side 62, x 19, y 30, so the box spans 30 to 92 and the space above it
            // leaves room for the tick's overshoot.
            var side = size * 0.62f;
            x = (size - side) / 2f;
            y = size - side - size * 0.08f;
            return side;
        }

        private static void Curve(List<(float, float)> points, (float, float) start, (float, float) control1, (float, float) control2, (float, float) end, bool first)
        {
            for (var i = first ? 0 : 1; i <= CurveSteps; i++)
            {
                var t = i / (float)CurveSteps;
                var rest = 1f - t;
                // Bernstein weights of a cubic Bézier; they sum to 1 for every t.
                var w0 = rest * rest * rest;
                var w1 = 3f * rest * rest * t;
                var w2 = 3f * rest * t * t;
                var w3 = t * t * t;
                points.Add((w0 * start.Item1 + w1 * control1.Item1 + w2 * control2.Item1 + w3 * end.Item1,
                    w0 * start.Item2 + w1 * control1.Item2 + w2 * control2.Item2 + w3 * end.Item2));
            }
        }

        private static float Wobble(Random hand, float amount) => ((float)hand.NextDouble() * 2f - 1f) * amount;
    }
}
