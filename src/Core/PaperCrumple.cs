using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Text;

namespace BetterCoop.Core;

/// <summary>Crumples a sheet: ridged creases, the four edges and one corner folded over, then the
/// whole sheet pressed and rolled into a ball. Pure maths; the plugin draws it.</summary>
internal sealed class PaperCrumple
{
    // Where things happen, as a share of the roll.
    private const float FoldsFrom = 0.06f;
    private const float FoldsTo = 0.72f;
    private const float PressFrom = 0.5f;

    // How hard it squashes in the plane as it rounds off.
    private const float Pressed = 0.42f;

    private readonly Crease[] creases;
    private readonly Crease[] crinkles;
    private readonly Fold[] folds;
    private readonly float amplitudes;

    public PaperCrumple(float width, float height, int columns, int rows, int seed)
    {
        Width = width;
        Height = height;
        Columns = columns;
        Rows = rows;

        var side = Math.Min(width, height);
        // Every shape is drawn from this one generator in a fixed order (creases, crinkles, edges,
        // shuffle, corner). The same seed gives the same crumple only while that order holds.
        var hand = new Random(seed);
        creases = Creases(hand, 5, side, 0.18f, 0.36f, 0.018f, 0.04f);
        crinkles = Creases(hand, 6, side, 0.06f, 0.14f, 0.02f, 0.045f);

        foreach (var crease in creases) amplitudes += Math.Abs(crease.Amplitude);

        var foldOrder = new List<Fold>
        {
            Edge(hand, new Vector2(-1f, 0f), width / 2f, width),
            Edge(hand, new Vector2(1f, 0f), width / 2f, width),
            Edge(hand, new Vector2(0f, 1f), height / 2f, height),
            Edge(hand, new Vector2(0f, -1f), height / 2f, height),
        };

        // Shuffles the four edge folds, because fold order sets when each one starts in Shape. The
        // corner fold is added after the shuffle, so it always folds last.
        for (var i = foldOrder.Count - 1; i > 0; i--)
        {
            var j = hand.Next(i + 1);
            var swap = foldOrder[i];
            foldOrder[i] = foldOrder[j];
            foldOrder[j] = swap;
        }

        var diag = Vector2.Normalize(new Vector2(hand.Next(2) == 0 ? -width : width, hand.Next(2) == 0 ? -height : height));
        // The corner fold line sits at 55–70% of the way from the centre to the sheet corner,
        // measured along the diagonal.
        foldOrder.Add(new Fold(diag, Math.Abs(Vector2.Dot(new Vector2(width, height) / 2f, diag)) * Next(hand, 0.55f, 0.7f), Angle(hand), Toward(hand)));

        folds = foldOrder.ToArray();
    }

    public float Width { get; }
    public float Height { get; }

    /// <summary>Grid points across the sheet.</summary>
    public int Columns { get; }

    /// <summary>Grid points down the sheet.</summary>
    public int Rows { get; }

    /// <summary>Number of grid points.</summary>
    public int Count => Columns * Rows;

    /// <summary>Where this grid point lies on the flat sheet, centred on the origin.</summary>
    public Vector3 Rest(int column, int row)
    {
        // Needs Columns and Rows of at least 2, or the division by zero yields NaN positions.
        return new Vector3(((float)column / (Columns - 1) - 0.5f) * Width, ((float)row / (Rows - 1) - 0.5f) * Height, 0f);
    }

    /// <summary>The sheet at <paramref name="progress"/> (0 flat, 1 a ball), written into <paramref name="into"/> row by row.</summary>
    public void Shape(float progress, Vector3[] into)
    {
        progress = Math.Max(0f, Math.Min(1f, progress));
        var roll = Easing.Out(progress / 0.4f);
        var press = Easing.InOut((progress - PressFrom) / (1f - PressFrom));
        var side = Math.Min(Width, Height);
        // With five folds, bite is 0.132. Fold idx starts at 0.06 + idx·0.132 and takes bite·1.6 ≈
        // 0.211, so folds overlap. The last one starts at 0.588 and is done near 0.80.
        var bite = 0.66f / folds.Length;

        for (int row = 0; row < Rows; row++)
        {
            for (int column = 0; column < Columns; column++)
            {
                var rest = Rest(column, row);
                var flatPosition = new Vector2(rest.X, rest.Y);
                var point = new Vector3(rest.X, rest.Y, Ridge(creases, flatPosition) * roll);

                // Folds are applied in sequence to the already-turned point, so each later fold
                // acts on where earlier folds moved it.
                for (int idx = 0; idx < folds.Length; idx++)
                {
                    var fold = folds[idx];
                    var on = FoldsFrom + idx * bite;
                    var share = Easing.InOut((progress - on) / (bite * 1.6f));
                    if (share > 0f) point = fold.Turn(point, share);
                }

                var small = Ridge(crinkles, flatPosition);
                // At full press the plane shrinks to Pressed (0.42) of its size, while Z doubles
                // and the crinkles add relief.
                var squeeze = 1f - (1f - Pressed) * press;
                var spread = 1f + 0.35f * press * small / side * 8f;
                var flattened = new Vector3(point.X * squeeze * spread, point.Y * squeeze * spread, point.Z * (1f + press) + small * press * 1.8f);

                var range = 0.5f * Math.Max(Width, Height) * 0.75f;
                // Distance from the centre maps to the angle from the ball's pole, capped at 0.8π
                // for points at or beyond range (0.375 of the longer side). This leaves the ball
                // open at the far side.
                var polar = Math.Min(1f, new Vector2(point.X, point.Y).Length() / range) * (float)Math.PI * 0.8f;
                var azimuth = (float)Math.Atan2(point.Y, point.X);
                var radius = side * 0.2f * (1f + 0.25f * small / (side * 0.1f));
                var ball = new Vector3(
                    (float)(Math.Sin(polar) * Math.Cos(azimuth)) * radius,
                    (float)(Math.Sin(polar) * Math.Sin(azimuth)) * radius,
                    -(float)Math.Cos(polar) * radius + point.Z * 0.3f);

                // At full press the blend is only 0.6 toward the ball, so some of the pressed
                // sheet's shape always remains.
                into[row * Columns + column] = Vector3.Lerp(flattened, ball, 0.6f * press);
            }
        }

        var centre = Vector3.Zero;
        for (int i = 0; i < Count; i++) centre += into[i];
        // Only X and Y are re-centred. The shift ramps in over the first half of progress, so the
        // sheet slides under its own centre while the ball forms.
        centre = new Vector3(centre.X, centre.Y, 0f) / Count * Easing.InOut(progress / PressFrom);
        for (int i = 0; i < Count; i++) into[i] -= centre;
    }

    /// <summary>Turns and shifts the shape, then fills <paramref name="into"/> with its triangles, farthest first.</summary>
    public void Triangles(Vector3[] shape, Quaternion turn, Vector3 shift, float focal, Vector3 light, List<WadTriangle> into)
    {
        into.Clear();
        light = Vector3.Normalize(light);

        var placed = new Vector3[shape.Length];
        for (int index = 0; index < shape.Length; index++) placed[index] = Vector3.Transform(shape[index], turn) + shift;

        for (int row = 0; row < Rows - 1; row++)
        {
            for (int column = 0; column < Columns - 1; column++)
            {
                var corner = row * Columns + column;
                var right = corner + 1;
                var below = corner + Columns;
                var across = below + 1;
                into.Add(Triangle(placed, corner, right, below, focal, light));
                into.Add(Triangle(placed, right, across, below, focal, light));
            }
        }

        // A larger Z projects smaller, so it lies farther off. Largest depth goes first for
        // painter's-order drawing.
        into.Sort((x, y) => y.Depth.CompareTo(x.Depth));
    }

    /// <summary>Pin-hole projection with the camera <paramref name="focal"/> in front of the origin.</summary>
    public static Vector2 Project(Vector3 point, float focal)
    {
        // The denominator stays at least 1, so points at or behind the camera plane don't divide
        // by zero or flip sign.
        var scale = focal / Math.Max(1f, focal + point.Z);
        return new Vector2(point.X * scale, point.Y * scale);
    }

    /// <summary>Projects and lights one triangle; a face seen from behind is marked and shaded darker.</summary>
    private static WadTriangle Triangle(Vector3[] placed, int a, int b, int c, float focal, Vector3 light)
    {
        // Winding c-a × b-a with Z > 0 counts as facing away. Degenerate triangles fall back to a
        // normal facing the camera.
        var normal = Vector3.Cross(placed[c] - placed[a], placed[b] - placed[a]);
        var extent = normal.Length();
        normal = extent > 1e-06f ? normal / extent : new Vector3(0f, 0f, -1f);
        var back = normal.Z > 0f;
        if (back) normal = -normal;

        // Light runs from 0.5 to 1, and back faces are scaled to 0.39–0.78.
        var lit = 0.5f + 0.5f * Math.Max(0f, Vector3.Dot(normal, light));
        return new WadTriangle(a, b, c, Project(placed[a], focal), Project(placed[b], focal), Project(placed[c], focal),
            (placed[a].Z + placed[b].Z + placed[c].Z) / 3f, back ? lit * 0.78f : lit, back);
    }

    /// <summary>A fold along one edge, its direction slightly tilted and its line somewhat inside the edge.</summary>
    private static Fold Edge(Random hand, Vector2 outward, float half, float across)
    {
        double tilt = Next(hand, -0.22f, 0.22f);
        return new Fold(new Vector2(
            (float)(outward.X * Math.Cos(tilt) - outward.Y * Math.Sin(tilt)),
            (float)(outward.X * Math.Sin(tilt) + outward.Y * Math.Cos(tilt))),
            half - across * Next(hand, 0.2f, 0.32f), Angle(hand), Toward(hand));
    }

    /// <summary>Mostly -1, sometimes +1.</summary>
    private static float Toward(Random hand) => hand.NextDouble() < 0.75 ? -1f : 1f;

    /// <summary>How far a fold turns over, in radians.</summary>
    private static float Angle(Random hand) => (float)Math.PI * Next(hand, FoldsTo, 0.9f);

    private static Crease[] Creases(Random hand, int count, float span, float spacingMin, float spacingMax, float heightMin, float heightMax)
    {
        var creases = new Crease[count];
        for (int i = 0; i < count; i++)
        {
            var angle = hand.NextDouble() * Math.PI;
            creases[i] = new Crease(new Vector2((float)Math.Cos(angle), (float)Math.Sin(angle)),
                span * Next(hand, spacingMin, spacingMax), Next(hand, 0f, 1f),
                span * Next(hand, heightMin, heightMax) * (hand.Next(2) == 0 ? -1f : 1f));
        }
        return creases;
    }

    /// <summary>The summed triangle waves of <paramref name="set"/> at <paramref name="point"/>.</summary>
    private static float Ridge(Crease[] set, Vector2 point)
    {
        float height = 0f;
        foreach (var crease in set)
        {
            float phase = Vector2.Dot(point, crease.Across) / crease.Spacing + crease.Phase;
            float fraction = phase - (float)Math.Floor(phase);
            // The wave runs from -0.5 to +0.5 times the amplitude and averages zero over a period.
            height += crease.Amplitude * (2f * Math.Abs(fraction - 0.5f) - 0.5f);
        }
        return height;
    }

    private static float Next(Random random, float min, float max)
    {
        return min + (float)random.NextDouble() * (max - min);
    }

    /// <summary>One triangle wave: direction <see cref="Across"/>, period <see cref="Spacing"/>, phase <see cref="Phase"/>, strength <see cref="Amplitude"/>.</summary>
    private readonly struct Crease
    {
        public Crease(Vector2 across, float spacing, float phase, float amplitude)
        {
            Across = across;
            Spacing = spacing;
            Phase = phase;
            Amplitude = amplitude;
        }

        public Vector2 Across { get; }
        public float Spacing { get; }
        public float Phase { get; }
        public float Amplitude { get; }
    }

    /// <summary>Folds the part of the sheet beyond <see cref="Line"/> along <see cref="Out"/> over by up to <see cref="Most"/>, bending through a hinge.</summary>
    private readonly struct Fold
    {
        private const float Hinge = 80f;

        public Fold(Vector2 outward, float line, float most, float side)
        {
            Out = outward;
            Line = line;
            Most = most;
            Side = side;
        }

        public Vector2 Out { get; }

        /// <summary>Distance from the sheet's centre to the fold line.</summary>
        public float Line { get; }

        /// <summary>The full turn of the fold, in radians.</summary>
        public float Most { get; }

        /// <summary>Which way the fold lifts.</summary>
        public float Side { get; }

        public Vector3 Turn(Vector3 point, float share)
        {
            var aside = new Vector2(-Out.Y, Out.X);
            var position = new Vector2(point.X, point.Y);
            var across = Vector2.Dot(position, aside);
            var reach = Vector2.Dot(position, Out) - Line;
            var angle = Most * Math.Min(1f, share);
            // Points on or inside the fold line stay put. The tiny-angle cut-off keeps Hinge/angle
            // from blowing up.
            if (reach <= 0f || angle <= 0.0001f) return point;

            // The hinge is an arc of fixed length Hinge whose radius is Hinge/angle, so across
            // those 80 units it turns through exactly angle. With angle π/2 the radius is about
            // 50.9, and a point 80 past the line lands 50.9 along and 50.9 up.
            var radius = Hinge / angle;
            var bent = Math.Min(reach, Hinge) / radius;
            var along = radius * (float)Math.Sin(bent);
            var lift = Side * radius * (1f - (float)Math.Cos(bent));
            if (reach > Hinge)
            {
                along += (reach - Hinge) * (float)Math.Cos(angle);
                lift += Side * (reach - Hinge) * (float)Math.Sin(angle);
            }

            // The point's existing Z relief is turned with the local slope (the arc's bend, or the
            // full angle past the hinge), so creases stay at right angles to the folded surface.
            var tilt = reach > Hinge ? angle : bent;
            along += -Side * (float)Math.Sin(tilt) * point.Z;
            lift += (float)Math.Cos(tilt) * point.Z;
            var flat = aside * across + Out * (Line + along);
            return new Vector3(flat.X, flat.Y, lift);
        }
    }
}

/// <summary>One face of the sheet as seen. <see cref="A"/>/<see cref="B"/>/<see cref="C"/> index the grid (row*Columns+column), <see cref="SeenA"/>–<see cref="SeenC"/> are its projected corners, <see cref="Depth"/> the mean of the corners' Z.</summary>
internal readonly struct WadTriangle
{
    public WadTriangle(int a, int b, int c, Vector2 seenA, Vector2 seenB, Vector2 seenC, float depth, float light, bool back)
    {
        A = a;
        B = b;
        C = c;
        SeenA = seenA;
        SeenB = seenB;
        SeenC = seenC;
        Depth = depth;
        Light = light;
        Back = back;
    }

    public int A { get; }
    public int B { get; }
    public int C { get; }
    public Vector2 SeenA { get; }
    public Vector2 SeenB { get; }
    public Vector2 SeenC { get; }
    public float Depth { get; }

    /// <summary>How lit it is, 0–1.</summary>
    public float Light { get; }

    /// <summary>Facing away from the camera.</summary>
    public bool Back { get; }
}

/// <summary>A colour with channels from 0 to 1; <see cref="Mix"/> blends toward another.</summary>
internal readonly struct Ink
{
    public Ink(float r, float g, float b, float a = 1f)
    {
        R = r;
        G = g;
        B = b;
        A = a;
    }

    public float R { get; }
    public float G { get; }
    public float B { get; }
    public float A { get; }

    public Ink Mix(Ink other, float amount) =>
        new Ink(R + (other.R - R) * amount, G + (other.G - G) * amount, B + (other.B - B) * amount, 1f);

    /// <summary>
    /// Channels are clamped to 0–1, and alpha is not written.
    /// </summary>
    public string Hex => FormattableString.Invariant($"#{Byte(R):x2}{Byte(G):x2}{Byte(B):x2}");

    private static int Byte(float value) => (int)Math.Round(Math.Max(0f, Math.Min(1f, value)) * 255f);
}

/// <summary>Draws paper sheets as SVG: rounded corners, notches at the tear lines, blotches, fibres and dashed perforations.</summary>
internal static class PaperDrawing
{
    /// <summary>Space around the sheet on the canvas.</summary>
    public const float Margin = 16f;

    /// <summary>Corner radius.</summary>
    public const float Radius = 26f;

    /// <summary>Inset of the paper fill inside the dark outline.</summary>
    public const float Outline = 4.5f;

    /// <summary>Radius of the notches at a tear line.</summary>
    public const float Notch = 15f;

    /// <summary>Inset of the printed rule.</summary>
    public const float RuleInset = 15f;

    /// <summary>How far the shadow drops, and its darkness.</summary>
    public const float ShadowDrop = 8f, ShadowOpacity = 0.27f;

    /// <summary>How far a rough outline reaches outside the edge, and in how many layers.</summary>
    public const float RoughOutside = 4f;
    public const int RoughLayers = 8;

    private const float Dash = 11f, Gap = 9f, DashThickness = 2.6f;

    public static (float Width, float Height) Canvas(float width, float height) =>
        (width + 2f * Margin, height + 2f * Margin);

    /// <summary>The full sheet with both tear lines perforated.</summary>
    public static string Svg(float width, float height, float topTear, float bottomTear,
        int seed = 7, bool rough = false)
    {
        // bottomTear is measured up from the bottom edge and becomes a Y here. A NaN stays NaN and
        // means no bottom notch.
        var sheet = new Sheet(width, height, topTear, height - bottomTear);
        var svg = new StringBuilder();
        AppendStart(svg, width, height);
        AppendOutline(svg, sheet, rough);
        // The fill is inset by Outline, so the black outline drawn first shows as a 4.5 border.
        svg.Append(F($"<path d=\"{sheet.Edge(Outline)}\" fill=\"{Paper.Hex}\"/>"));
        var random = new Random(seed);
        // Blotches and fibres share one generator in this order. Swapping them changes the picture
        // for a given seed.
        AppendBlotches(svg, random, width, height, Paper);
        AppendFibres(svg, random, width, height, Paper);
        svg.Append(F($"<path d=\"{sheet.Edge(RuleInset)}\" fill=\"none\" stroke=\"{Paper.Mix(PassportBlue, 0.5f).Hex}\" stroke-width=\"1.6\"/>"));
        AppendPerforation(svg, width, sheet.TopTear);
        AppendPerforation(svg, width, sheet.BottomTear);
        svg.Append("</g></svg>");
        return svg.ToString();
    }

    /// <summary>A slip with one tear line.</summary>
    public static string Slip(float width, float height, float tear, int seed = 5,
        Ink? paper = null, bool rough = false)
    {
        var sheet = new Sheet(width, height, tear, float.NaN);
        var ink = paper ?? Paper;
        var svg = new StringBuilder();
        AppendStart(svg, width, height);
        AppendOutline(svg, sheet, rough);
        svg.Append(F($"<path d=\"{sheet.Edge(Outline)}\" fill=\"{ink.Hex}\"/>"));
        var random = new Random(seed);
        AppendBlotches(svg, random, width, height, ink);
        AppendFibres(svg, random, width, height, ink);
        svg.Append(F($"<path d=\"{sheet.Edge(RuleInset)}\" fill=\"none\" stroke=\"{ink.Mix(PassportBlue, 0.5f).Hex}\" stroke-width=\"1.6\"/>"));
        AppendPerforation(svg, width, tear);
        svg.Append("</g></svg>");
        return svg.ToString();
    }

    /// <summary>The sheet's drop shadow.</summary>
    public static string Shadow(float width, float height, float topTear, float bottomTear = float.NaN)
    {
        var sheet = new Sheet(width, height, topTear, height - bottomTear);
        var svg = new StringBuilder();
        AppendStart(svg, width, height);
        svg.Append(F($"<path d=\"{sheet.Edge(0f)}\" transform=\"translate(0 {ShadowDrop})\" fill=\"#000000\" fill-opacity=\"{ShadowOpacity}\"/>"));
        svg.Append("</g></svg>");
        return svg.ToString();
    }

    /// <summary>Middle between the top notch and a tear line.</summary>
    public static float HeadMiddle(float tear) => (Notch + tear) / 2f;

    /// <summary>The dash ink.</summary>
    public static Ink DashInk => Paper.Mix(PassportBlue, 0.7f);

    /// <summary>A standalone dashed rule, centred vertically.</summary>
    public static string DashedRule(float width, float height)
    {
        var svg = new StringBuilder();
        svg.Append(F($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">"));
        AppendDashes(svg, 0f, width, height / 2f);
        svg.Append("</svg>");
        return svg.ToString();
    }

    /// <summary>Whole dashes that fit in a length.</summary>
    public static int DashCount(float length) =>
        Math.Max(0, (int)Math.Floor((length + Gap) / (Dash + Gap)));

    private static void AppendStart(StringBuilder svg, float width, float height)
    {
        var (canvasWidth, canvasHeight) = Canvas(width, height);
        svg.Append(F($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{canvasWidth}\" height=\"{canvasHeight}\" viewBox=\"0 0 {canvasWidth} {canvasHeight}\">"));
        svg.Append(F($"<g transform=\"translate({Margin} {Margin})\">"));
    }

    private static void AppendOutline(StringBuilder svg, Sheet sheet, bool rough)
    {
        if (!rough)
        {
            svg.Append(F($"<path d=\"{sheet.Edge(0f)}\" fill=\"{InkBlack.Hex}\"/>"));
            return;
        }

        for (int layer = 1; layer <= RoughLayers; layer++)
        {
            // Layers step from 4 outside the edge to about 3.4 inside. Opacity runs 1/8, 1/7, … 1,
            // so the innermost layer is solid and the edge fades outward.
            float inset = -RoughOutside + 8.5f * (layer - 1) / RoughLayers;
            float opacity = 1f / (RoughLayers - layer + 1);
            svg.Append(F($"<path d=\"{sheet.Edge(inset)}\" fill=\"{InkBlack.Hex}\" fill-opacity=\"{opacity}\"/>"));
        }
    }

    /// <summary>A row of dashes across the sheet at <paramref name="y"/>.</summary>
    private static void AppendPerforation(StringBuilder svg, float width, float y) =>
        AppendDashes(svg, 29f, width - 15f - 14f, y);

    /// <summary>Dashes from <paramref name="start"/> to <paramref name="end"/>, centred in that span, at <paramref name="y"/>.</summary>
    private static void AppendDashes(StringBuilder svg, float start, float end, float y)
    {
        int count = DashCount(end - start);
        float span = count * (Dash + Gap) - Gap;
        // Splits the leftover evenly. For length 100, the span is 91, leaving 4.5 at each end.
        float x = start + (end - start - span) / 2f;
        string ink = DashInk.Hex;

        for (int i = 0; i < count; i++)
        {
            svg.Append(F($"<rect x=\"{x}\" y=\"{y - 1.3f}\" width=\"{Dash}\" height=\"{DashThickness}\" rx=\"{1.3f}\" fill=\"{ink}\"/>"));
            x += Dash + Gap;
        }
    }

    /// <summary>Soft light or dark blotches, each in three shrinking layers.</summary>
    private static void AppendBlotches(StringBuilder svg, Random random, float width, float height, Ink paper)
    {
        Ink light = paper.Mix(new Ink(1f, 1f, 1f, 1f), 0.6f);
        // At least five blotches, then one per 80,000 square units.
        int count = Math.Max(5, (int)(width * height / 80000f));
        for (int i = 0; i < count; i++)
        {
            float size = Math.Min(Next(random, 80f, 170f), Math.Min(width, height) * 0.3f);
            float cx = Next(random, 50f + size * 0.6f, width - 50f - size * 0.6f);
            float cy = Next(random, 50f + size * 0.6f, height - 50f - size * 0.6f);
            bool dark = random.NextDouble() < 0.55;
            float tone = dark ? Next(random, 0.02f, 0.035f) : Next(random, 0.1f, 0.18f);
            for (int j = 1; j <= 3; j++)
            {
                Ink shade = paper.Mix(dark ? InkBlack : light, tone * j / 3f);
                // The three layers shrink to 1, 0.76 and 0.52 of the size and build toward the
                // full tone, so a blotch is strongest at its middle.
                float scale = 1f - 0.24f * (j - 1);
                svg.Append(F($"<path d=\"{Blob(random, cx, cy, size * scale)}\" fill=\"{shade.Hex}\"/>"));
            }
        }
    }

    /// <summary>Fine, low-contrast paper fibres.</summary>
    private static void AppendFibres(StringBuilder svg, Random random, float width, float height, Ink paper)
    {
        // One fibre per 7,000 square units. 700 × 1000 gives 100.
        int count = (int)(width * height / 7000f);
        for (int i = 0; i < count; i++)
        {
            float x = Next(random, 30f, width - 30f);
            float y = Next(random, 30f, height - 30f);
            float length = Next(random, 2f, 7f);
            double angle = random.NextDouble() * Math.PI;
            float dx = (float)Math.Cos(angle) * length / 2f;
            float dy = (float)Math.Sin(angle) * length / 2f;
            string ink = paper.Mix(InkBlack, Next(random, 0.07f, 0.16f)).Hex;
            svg.Append(F($"<path d=\"M{x - dx} {y - dy}L{x + dx} {y + dy}\" stroke=\"{ink}\" stroke-width=\"{Next(random, 0.6f, 1.1f)}\" stroke-linecap=\"round\" fill=\"none\"/>"));
        }
    }

    /// <summary>A closed smooth blob through seven jittered points around (<paramref name="cx"/>, <paramref name="cy"/>).</summary>
    private static string Blob(Random random, float cx, float cy, float size)
    {
        const int corners = 7;
        float[] xs = new float[corners], ys = new float[corners];
        for (int i = 0; i < corners; i++)
        {
            double angle = 2d * Math.PI * i / corners + Next(random, -0.25f, 0.25f);
            float radius = size * Next(random, 0.55f, 1f);
            xs[i] = cx + (float)Math.Cos(angle) * radius;
            // Blobs are squashed to 0.75 in height.
            ys[i] = cy + (float)Math.Sin(angle) * radius * 0.75f;
        }

        var builder = new StringBuilder(F($"M{xs[0]} {ys[0]}"));
        for (int p = 0; p < corners; p++)
        {
            int prev = (p + corners - 1) % corners;
            int next = (p + 1) % corners;
            int after = (p + 2) % corners;
            // Control points at a sixth of the neighbours' difference give a smooth closed curve
            // through every jittered point.
            builder.Append(F($"C{xs[p] + (xs[next] - xs[prev]) / 6f} {ys[p] + (ys[next] - ys[prev]) / 6f} {xs[next] - (xs[after] - xs[p]) / 6f} {ys[next] - (ys[after] - ys[p]) / 6f} {xs[next]} {ys[next]}"));
        }
        return builder.Append('Z').ToString();
    }

    private static float Next(Random random, float min, float max) => min + (float)random.NextDouble() * (max - min);

    /// <summary>Formats with the invariant culture, so numbers always use a decimal point.</summary>
    private static string F(FormattableString text)
    {
        return text.ToString(CultureInfo.InvariantCulture);
    }

    public static readonly Ink Paper = new Ink(0.953f, 0.918f, 0.827f, 1f);
    public static readonly Ink InkBlack = new Ink(0.141f, 0.122f, 0.11f, 1f);
    public static readonly Ink PassportBlue = new Ink(0.118f, 0.255f, 0.812f, 1f);

    /// <summary>A sheet outline with notches at the tear lines.</summary>
    private readonly struct Sheet
    {
        private readonly float width;
        private readonly float height;

        public Sheet(float width, float height, float topTear, float bottomTear)
        {
            this.width = width;
            this.height = height;
            TopTear = topTear;
            BottomTear = bottomTear;
        }

        public float TopTear { get; }

        /// <summary>Where the bottom tear lies, or NaN where there is none.</summary>
        public float BottomTear { get; }

        public string Edge(float inset)
        {
            float a = inset;
            float notch = Notch + a;
            // The notch circle stays centred on the sheet's true edge at the tear while its radius
            // grows by the inset, so every inset outline bites round the same centre. Inset 0
            // gives half 15. Inset -4 gives radius 11 and half √105 ≈ 10.25.
            float half = (float)Math.Sqrt(notch * notch - a * a);
            float room = TopTear - half - a;
            if (!float.IsNaN(BottomTear))
            {
                room = Math.Min(room, height - a - (BottomTear + half));
            }

            // The corner radius is capped so a corner arc never runs into a notch, and it never
            // drops below 1.
            float corner = Math.Max(1f, Math.Min(Radius - a, room));
            float left = a;
            float right = width - a;
            float top = a;
            float bottom = height - a;
            var path = new StringBuilder();
            path.Append(F($"M{left + corner} {top}H{right - corner}A{corner} {corner} 0 0 1 {right} {top + corner}"));
            path.Append(F($"V{TopTear - half}A{notch} {notch} 0 0 0 {right} {TopTear + half}"));
            if (!float.IsNaN(BottomTear))
            {
                path.Append(F($"V{BottomTear - half}A{notch} {notch} 0 0 0 {right} {BottomTear + half}"));
            }
            path.Append(F($"V{bottom - corner}A{corner} {corner} 0 0 1 {right - corner} {bottom}"));
            path.Append(F($"H{left + corner}A{corner} {corner} 0 0 1 {left} {bottom - corner}"));
            if (!float.IsNaN(BottomTear))
            {
                path.Append(F($"V{BottomTear + half}A{notch} {notch} 0 0 0 {left} {BottomTear - half}"));
            }
            path.Append(F($"V{TopTear + half}A{notch} {notch} 0 0 0 {left} {TopTear - half}"));
            path.Append(F($"V{top + corner}A{corner} {corner} 0 0 1 {left + corner} {top}Z"));
            return path.ToString();
        }
    }
}

/// <summary>Remembered pairs of players by id, carrier and rider, at most 512.</summary>
internal sealed class PartedPairs
{
    private readonly List<(string Carrier, string Rider)> entries;

    private PartedPairs(List<(string Carrier, string Rider)> entries) =>
        this.entries = entries;

    /// <summary>An empty set of pairs.</summary>
    public static PartedPairs Empty => new PartedPairs(new List<(string Carrier, string Rider)>());

    public IReadOnlyList<(string Carrier, string Rider)> Entries => entries;

    /// <summary>Adds a pair, dropping any pair either player was in.</summary>
    public void Add(string carrier, string rider)
    {
        // Each player sits in at most one pair, in either role. Re-adding a pair moves it to the
        // end.
        entries.RemoveAll(e => e.Carrier == carrier || e.Rider == carrier || e.Carrier == rider || e.Rider == rider);
        entries.Add((carrier, rider));
        if (entries.Count > 512)
        {
            // Over the cap, the oldest pairs at the front are dropped.
            entries.RemoveRange(0, entries.Count - 512);
        }
    }

    /// <summary>Removes the pair of these two players in either order; true if one was there.</summary>
    public bool Remove(string one, string other) =>
        entries.RemoveAll(e => e.Carrier == one && e.Rider == other || e.Carrier == other && e.Rider == one) > 0;

    /// <summary>Turns each pair into actor numbers, skipping pairs whose players are not present or map to one actor.</summary>
    public IReadOnlyList<Pair> Resolve(Func<string, int?> actorOf)
    {
        var pairs = new List<Pair>();
        foreach (var entry in entries)
        {
            // The rider is looked up only when the carrier resolves. A pair whose players map to
            // one actor is skipped.
            int? carrier = actorOf(entry.Carrier);
            if (carrier.HasValue)
            {
                int? rider = actorOf(entry.Rider);
                if (rider.HasValue && carrier.Value != rider.Value)
                {
                    pairs.Add(new Pair(carrier.Value, rider.Value));
                }
            }
        }
        return pairs;
    }

    /// <summary>Flattens the pairs into carrier, rider, carrier, rider…</summary>
    public string[] Encode() =>
        entries.SelectMany(e => new string[] { e.Carrier, e.Rider }).ToArray();

    /// <summary>Restores pairs from <see cref="Encode"/>'s form; malformed input gives an empty set and invalid ids are skipped.</summary>
    public static PartedPairs Decode(object value)
    {
        var list = new List<(string Carrier, string Rider)>();
        // 1024 strings is two per pair at the 512 cap. An odd length or anything longer gives an
        // empty set. Decoded pairs bypass Add, so a player may appear in more than one of them.
        if (value is string[] items && items.Length % 2 == 0 && items.Length <= 1024)
        {
            for (int i = 0; i < items.Length; i += 2)
            {
                if (WireLimits.IsId(items[i]) && WireLimits.IsId(items[i + 1]))
                {
                    list.Add((items[i], items[i + 1]));
                }
            }
        }
        return new PartedPairs(list);
    }
}

/// <summary>One party member as the gate sees it: name and whether they can pair.</summary>
internal sealed class PartyMember
{
    public PartyMember(string name, bool canPair)
    {
        Name = name;
        CanPair = canPair;
    }

    public string Name { get; }

    public bool CanPair { get; }
}

/// <summary>Whether the party may depart.</summary>
internal sealed class PartyGateVerdict
{
    public PartyGateVerdict(int pairableCount, bool oddCountBlocked, IReadOnlyList<string> unmodded)
    {
        PairableCount = pairableCount;
        OddCountBlocked = oddCountBlocked;
        Unmodded = unmodded;
    }

    /// <summary>Members who can pair.</summary>
    public int PairableCount { get; }

    /// <summary>The pairable count was odd and odd counts are not allowed.</summary>
    public bool OddCountBlocked { get; }

    /// <summary>Names of the members who cannot pair.</summary>
    public IReadOnlyList<string> Unmodded { get; }

    /// <summary>
    /// Zero pairable members never departs, even though zero is even.
    /// </summary>
    public bool CanDepart => PairableCount > 0 && !OddCountBlocked;
}

internal static class PartyGateRules
{
    public static PartyGateVerdict Evaluate(IReadOnlyList<PartyMember> members, bool allowOddPlayerCount)
    {
        var pairableCount = members.Count(m => m.CanPair);
        // For example, three pairable members with odd counts disallowed are blocked.
        var oddBlocked = pairableCount % 2 != 0 && !allowOddPlayerCount;
        return new PartyGateVerdict(pairableCount, oddBlocked,
            members.Where(m => !m.CanPair).Select(m => m.Name).ToList());
    }
}
