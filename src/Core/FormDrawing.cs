/*
 * Produces standalone SVG documents, returned as strings, for paper-themed interface art: form
 * widgets, rubber stamps and postmarks, tape, photo mounts, and hand-drawn pencil or crayon
 * sketches. Each public drawing method opens a buffer with Open, appends elements and finishes
 * with Close, and all numbers pass through F so they print with invariant-culture dots. Hand-drawn
 * looks come from Pencil and Crayon, which jitter point lists built by Round, Curve and Polar.
 * Stamp wear comes from Blot, called through Pressure, Wear and the Fray family. Every Random is
 * seeded from arguments, so equal arguments reproduce the same random choices, and a frame number
 * only shifts the jitter seed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BetterCoop.Core;

/// <summary>
/// Holds no mutable state: only colour constants and fields, with each call building and returning
/// a fresh string, so calls can be made in any order.
/// </summary>
internal static class FormDrawing
{
	public const float PrintBorder = 5f;

	public const float CornerReach = 4f;

	public static readonly Ink Pen = new Ink(0.11f, 0.2f, 0.58f, 1f);

	public static readonly Ink StampRed = new Ink(0.76f, 0.16f, 0.18f, 1f);

	public static readonly Ink PostmarkInk = new Ink(0.12f, 0.125f, 0.18f, 1f);

	public static readonly Ink Lead = new Ink(0.36f, 0.36f, 0.4f, 1f);

	public static readonly Ink Backdrop = new Ink(0.8f, 0.86f, 0.9f, 1f);

	/// <summary>
	/// Expression-bodied, so it reads PaperDrawing.Paper on every use and follows whatever that
	/// returns at call time.
	/// </summary>
	private static Ink Paper => PaperDrawing.Paper;

	/// <summary>
	/// DoodleFor maps a name hash to 0, 1 or 2 here; Doodle reaches Peak through its switch's
	/// default branch.
	/// </summary>
	public enum DoodleKind
	{
		Sun,
		AngryFace,
		Peak
	}

	/// <summary>
	/// Takes the square's side and origin from PenPaths.CheckBox, so the outline shares that
	/// helper's geometry; the corner radius is 8% of the side and the stroke 5% of size.
	/// </summary>
	public static string CheckBox(float size)
	{
		StringBuilder svg = Open(size, size);
		float side = PenPaths.CheckBox(size, out var x, out var y);
		svg.Append(F($"<rect x=\"{x}\" y=\"{y}\" width=\"{side}\" height=\"{side}\" rx=\"{side * 0.08f}\" fill=\"none\" stroke=\"{PaperDrawing.InkBlack.Hex}\" stroke-width=\"{size * 0.05f}\"/>"));
		return Close(svg);
	}

	/// <summary>
	/// Only a 1.6-unit bar along the bottom edge is drawn; height just sets how much blank space
	/// sits above it.
	/// </summary>
	public static string Line(float width, float height)
	{
		StringBuilder svg = Open(width, height);
		svg.Append(F($"<rect x=\"0\" y=\"{height - 1.6f}\" width=\"{width}\" height=\"1.6\" fill=\"{PaperDrawing.InkBlack.Hex}\"/>"));
		return Close(svg);
	}

	/// <summary>
	/// Chevron between 32% and 68% of the width; back swaps tip and tail so the point faces left.
	/// For width 20 the tip is at x 13.6 (6.4 when back) and the stroke is max(1.6, 2.8) = 2.8.
	/// </summary>
	public static string Arrow(float width, float height, bool back)
	{
		StringBuilder svg = Open(width, height);
		float stroke = Math.Max(1.6f, width * 0.14f);
		float near = width * 0.32f;
		float far = width * 0.68f;
		float tip = (back ? near : far);
		float tail = (back ? far : near);
		svg.Append(F($"<path d=\"M{tail} {height * 0.25f}L{tip} {height * 0.5f}L{tail} {height * 0.75f}\" fill=\"none\" stroke=\"{Pen.Hex}\" stroke-width=\"{stroke}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>"));
		return Close(svg);
	}

	/// <summary>
	/// Uninked rectangular stamp: an outer and an inner rounded frame, paper-coloured chips knocked
	/// out of the outer stroke, then frayed edges. colour defaults to StampRed, and Seal passes its
	/// own ink through it for the Bandeau shape.
	/// </summary>
	public static string Stamp(float width, float height, int seed = 3, Ink? colour = null)
	{
		StringBuilder svg = Open(width, height);
		string ink = (colour ?? StampRed).Hex;
		// Stroke is 7% of height but never below 2; the inner frame uses 45% of it.
		float stroke = Math.Max(2f, height * 0.07f);
		float innerStroke = stroke * 0.45f;
		float radius = height * 0.18f;
		svg.Append(F($"<rect x=\"{stroke / 2f}\" y=\"{stroke / 2f}\" width=\"{width - stroke}\" height=\"{height - stroke}\" rx=\"{radius}\" fill=\"none\" stroke=\"{ink}\" stroke-width=\"{stroke}\"/>"));
		// The inner frame is inset by 2.2 strokes, and its radius shrinks by half the inset with a
		// floor of 1 so small stamps still get a positive rx.
		float inset = stroke * 2.2f;
		svg.Append(F($"<rect x=\"{inset}\" y=\"{inset}\" width=\"{width - 2f * inset}\" height=\"{height - 2f * inset}\" rx=\"{Math.Max(1f, radius - inset / 2f)}\" fill=\"none\" stroke=\"{ink}\" stroke-width=\"{innerStroke}\"/>"));
		Random random = new Random(seed);
		string paper = Paper.Hex;
		// About one chip per 9 units of half-perimeter: 120 by 40 gives 160/9 truncated to 17
		// chips.
		int chips = (int)((width + height) / 9f);
		for (int i = 0; i < chips; i++)
		{
			// A chip lands on the top or bottom edge with probability width/(width+height),
			// otherwise on a side, so chips spread roughly by edge length; 120 by 40 puts 75% on
			// the horizontal edges.
			bool alongTop = random.NextDouble() < width / (width + height);
			// On the chosen pair of edges the coordinate snaps to the outer stroke's centre line
			// (stroke/2 from the edge) and is uniform along the other axis.
			float x = (alongTop ? Next(random, 0f, width) : ((random.NextDouble() < 0.5) ? (stroke / 2f) : (width - stroke / 2f)));
			float y = (alongTop ? ((random.NextDouble() < 0.5) ? (stroke / 2f) : (height - stroke / 2f)) : Next(random, 0f, height));
			float chip = Next(random, stroke * 0.3f, stroke * 0.9f);
			svg.Append(F($"<rect x=\"{x - chip / 2f}\" y=\"{y - chip / 2f}\" width=\"{chip}\" height=\"{chip * 0.8f}\" fill=\"{paper}\"/>"));
		}
		// Fray follows the outer frame's centre line, whose corner radius is the rect radius plus
		// half the stroke.
		FrayBox(svg, width, height, radius + stroke / 2f, ink, seed);
		return Close(svg);
	}

	/// <summary>
	/// Round date ring on the left, five wavy cancel lines to its right, then 70 paper flecks over
	/// the whole image. ring is the width of the circle area; inked fills the disc solid and cuts
	/// the inner ring in paper colour instead of inking it.
	/// </summary>
	public static string Postmark(float width, float height, float ring, int seed = 11, Ink? colour = null, bool inked = false)
	{
		StringBuilder svg = Open(width, height);
		Random random = new Random(seed);
		string ink = (colour ?? PostmarkInk).Hex;
		// The circle sits ring/2 from the left and is centred vertically; ring 92 gives radius 44
		// at x 46, leaving 2 units for the stroke.
		float radius = ring / 2f - 2f;
		float cx = ring / 2f;
		float cy = height / 2f;
		if (inked)
		{
			svg.Append(F($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{radius + 1.3f}\" fill=\"{ink}\"/>"));
			svg.Append(F($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{radius - 5f}\" fill=\"none\" stroke=\"{Paper.Hex}\" stroke-width=\"1.2\"/>"));
		}
		else
		{
			svg.Append(F($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{radius}\" fill=\"none\" stroke=\"{ink}\" stroke-width=\"2.6\"/>"));
			svg.Append(F($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{radius - 5f}\" fill=\"none\" stroke=\"{ink}\" stroke-width=\"1.2\"/>"));
		}
		// The fray radius matches the inked disc's outer edge, radius + 1.3, in both modes.
		FrayCircle(svg, cx, cy, radius + 1.3f, ink, seed);
		// Rows start 3 units right of the circle and stop 3 from the right edge, spaced 11% of
		// height around the centre, so they sit at cy − 2gap through cy + 2gap.
		float gap = height * 0.11f;
		float left = cx + radius + 3f;
		float wave = gap * 0.42f;
		float span = width - left - 3f;
		for (int i = 0; i < 5; i++)
		{
			float row = cy + (i - 2) * gap;
			StringBuilder path = new StringBuilder(F($"M{left} {row}"));
			for (int j = 1; j <= 24; j++)
			{
				float t = j / 24f;
				// 24 straight segments trace sin(4πt), so each row holds two full waves with
				// amplitude 42% of the row gap.
				path.Append(F($"L{left + span * t} {row + (float)Math.Sin(t * Math.PI * 4.0) * wave}"));
			}
			svg.Append(F($"<path d=\"{path}\" fill=\"none\" stroke=\"{ink}\" stroke-width=\"2.2\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>"));
		}
		string paper = Paper.Hex;
		// Flecks use the same seeded Random and fall over the ring and lines alike, leaving a
		// patchy impression.
		for (int k = 0; k < 70; k++)
		{
			float x = Next(random, 0f, width);
			float y = Next(random, 0f, height);
			float fleck = Next(random, 0.8f, 2.4f);
			svg.Append(F($"<rect x=\"{x}\" y=\"{y}\" width=\"{fleck}\" height=\"{fleck * 0.6f}\" fill=\"{paper}\"/>"));
		}
		return Close(svg);
	}

	/// <summary>
	/// A disc one unit inside half the size, with a rim from Mix toward black, and a black hole 42%
	/// of that half-size.
	/// </summary>
	public static string TagHole(float size)
	{
		StringBuilder svg = Open(size, size);
		float centre = size / 2f;
		Ink brass = new Ink(0.8f, 0.66f, 0.42f, 1f);
		svg.Append(F($"<circle cx=\"{centre}\" cy=\"{centre}\" r=\"{centre - 1f}\" fill=\"{brass.Hex}\" stroke=\"{brass.Mix(PaperDrawing.InkBlack, 0.35f).Hex}\" stroke-width=\"1.4\"/>"));
		svg.Append(F($"<circle cx=\"{centre}\" cy=\"{centre}\" r=\"{centre * 0.42f}\" fill=\"{PaperDrawing.InkBlack.Hex}\"/>"));
		return Close(svg);
	}

	/// <summary>
	/// Alternating red and blue parallelograms: each is 1.4×height wide, leans by 0.8×height and
	/// repeats every 1.6 stripe widths, leaving a 0.6-width gap. Starting at −slant puts the first
	/// stripe's top edge at x 0.
	/// </summary>
	public static string Airmail(float width, float height)
	{
		StringBuilder svg = Open(width, height);
		Ink red = new Ink(0.78f, 0.17f, 0.18f, 1f);
		Ink blue = new Ink(0.13f, 0.25f, 0.62f, 1f);
		float stripe = height * 1.4f;
		float slant = height * 0.8f;
		int index = 0;
		for (float x = 0f - slant; x < width; x += stripe * 1.6f)
		{
			// Even indices are red and odd ones blue, so colours alternate from left to right.
			string hex = ((index % 2 == 0) ? red : blue).Hex;
			svg.Append(F($"<path d=\"M{x + slant} 0H{x + slant + stripe}L{x + stripe} {height}H{x}Z\" fill=\"{hex}\"/>"));
			index++;
		}
		return Close(svg);
	}

	/// <summary>
	/// Recomputed on every read from the current paper colour mixed with white.
	/// </summary>
	public static Ink TapeWhite => Paper.Mix(new Ink(1f, 1f, 1f, 1f), 0.86f);

	/// <summary>
	/// Strip with a square left end at x 1.5, wobbly top and bottom edges, a torn right end whose
	/// width is 10% of the strip capped at 7, a 10% black shadow copy 1.2 lower, and three faint
	/// streaks.
	/// </summary>
	public static string CorrectionTape(float width, float height, int seed = 0)
	{
		StringBuilder svg = Open(width, height);
		// hand is seeded from seed*31+7 and consumed in turn by both band calls and then the
		// streak loop, so the order of those calls fixes which random values each part gets.
		Random hand = new Random(seed * 31 + 7);
		float top = height * 0.14f;
		float bottom = height * 0.86f;
		float tear = Math.Min(7f, width * 0.1f);
		// One edge sample per 9 units with a floor of 4: width 90 gives 10 steps, i.e. 11 points
		// per edge.
		int steps = Math.Max(4, (int)(width / 9f));
		// Traces one horizontal edge from x 1.5 to where the tear begins, left to right or, with
		// back, right to left so the outline can close. Jitter comes from InkDrying.Noise keyed by
		// x, salt and seed rather than from hand.
		Func<float, float, int, bool, string> edge = delegate(float y, float shift, int salt, bool back)
		{
			StringBuilder path = new StringBuilder();
			for (int i = 0; i <= steps; i++)
			{
				int index = (back ? (steps - i) : i);
				float x = 1.5f + (width - 1.5f - tear) * index / steps;
				float jitter = (InkDrying.Noise(x / 14f, salt, seed + salt) - 0.5f) * 1.6f;
				path.Append(F($"L{x} {y + jitter + shift} "));
			}
			return path.ToString();
		};
		// Builds the closed outline shifted down by shift: top edge rightward, three jagged points
		// down the torn end, bottom edge leftward, then back to x 1.5.
		Func<float, string> band = delegate(float shift)
		{
			StringBuilder path = new StringBuilder();
			path.Append(F($"M1.5 {top + shift} "));
			path.Append(edge(top, shift, 1, false));
			int bands = 4;
			for (int i = 1; i < bands; i++)
			{
				float y = top + (bottom - top) * i / bands;
				// Odd bands reach 55–100% of the tear width past width − tear and even ones only
				// 0–35%, so the torn edge alternates in and out.
				float x = width - tear + ((i % 2 == 1) ? (tear * Next(hand, 0.55f, 1f)) : (tear * Next(hand, 0f, 0.35f)));
				path.Append(F($"L{x} {y + shift} "));
			}
			path.Append(edge(bottom, shift, 2, true));
			path.Append(F($"L1.5 {bottom + shift} Z"));
			return path.ToString();
		};
		// The shadow goes first so the tape fill covers all of it but a fringe along the lower
		// side.
		svg.Append(F($"<path d=\"{band(1.2f)}\" fill=\"#000000\" fill-opacity=\"0.10\"/>"));
		svg.Append(F($"<path d=\"{band(0f)}\" fill=\"{TapeWhite.Hex}\"/>"));
		string hex = TapeWhite.Mix(PaperDrawing.InkBlack, 0.07f).Hex;
		// Three streaks in a tone 7% toward black: each starts in the left 30%, ends between 55%
		// of the width and just before the tear, and tilts by at most 0.6.
		for (int i = 0; i < 3; i++)
		{
			float y = top + (bottom - top) * Next(hand, 0.15f, 0.85f);
			float x = Next(hand, 2f, width * 0.3f);
			float end = Next(hand, width * 0.55f, width - tear - 2f);
			svg.Append(F($"<path d=\"M{x} {y}L{end} {y + Next(hand, -0.6f, 0.6f)}\" stroke=\"{hex}\" stroke-width=\"0.6\" fill=\"none\"/>"));
		}
		return Close(svg);
	}

	/// <summary>
	/// Inset by half the 1.4 stroke, so the whole border stays inside the view box.
	/// </summary>
	public static string PhotoEdge(float width, float height)
	{
		StringBuilder svg = Open(width, height);
		svg.Append(F($"<rect x=\"0.7\" y=\"0.7\" width=\"{width - 1.4f}\" height=\"{height - 1.4f}\" fill=\"none\" stroke=\"{Paper.Mix(PaperDrawing.InkBlack, 0.7f).Hex}\" stroke-width=\"1.4\"/>"));
		return Close(svg);
	}

	/// <summary>
	/// lifted widens the drop shadow from 2.5 to 6 and raises its opacity from 12% to 22%. Both
	/// rects end one unit short of their side: the shadow ends at width − 1, the face at width −
	/// shadow − 1, so face and offset shadow fit the box together.
	/// </summary>
	public static string Card(float width, float height, bool lifted)
	{
		StringBuilder svg = Open(width, height);
		float shadow = (lifted ? 6f : 2.5f);
		float corner = 8f;
		string face = Paper.Mix(new Ink(1f, 1f, 1f, 1f), 0.45f).Hex;
		svg.Append(F($"<rect x=\"{shadow}\" y=\"{shadow}\" width=\"{width - shadow - 1f}\" height=\"{height - shadow - 1f}\" rx=\"{corner}\" fill=\"#000000\" fill-opacity=\"{(lifted ? 0.22f : 0.12f)}\"/>"));
		svg.Append(F($"<rect x=\"1\" y=\"1\" width=\"{width - shadow - 2f}\" height=\"{height - shadow - 2f}\" rx=\"{corner}\" fill=\"{face}\" stroke=\"{PaperDrawing.InkBlack.Hex}\" stroke-width=\"2\"/>"));
		return Close(svg);
	}

	/// <summary>
	/// Dashed outline; marked adds a light pen-tinted fill, switches dashes to Pen and thickens
	/// them from 1.6 to 2.4.
	/// </summary>
	public static string Slot(float width, float height, bool marked)
	{
		StringBuilder svg = Open(width, height);
		string dash = ((!marked) ? Paper.Mix(PaperDrawing.InkBlack, 0.4f).Hex : Pen.Hex);
		if (marked)
		{
			svg.Append(F($"<rect x=\"2\" y=\"2\" width=\"{width - 4f}\" height=\"{height - 4f}\" rx=\"8\" fill=\"{Paper.Mix(Pen, 0.1f).Hex}\"/>"));
		}
		float thickness = (marked ? 2.4f : 1.6f);
		// Dashes are 9 long every 15, starting 10 in, and only while a whole dash fits before the
		// last 10 units: width 60 fits dashes at x 10, 25 and 40.
		for (float x = 10f; x + 9f <= width - 10f; x += 15f)
		{
			svg.Append(F($"<rect x=\"{x}\" y=\"2\" width=\"{9f}\" height=\"{thickness}\" fill=\"{dash}\"/>"));
			svg.Append(F($"<rect x=\"{x}\" y=\"{height - 2f - thickness}\" width=\"{9f}\" height=\"{thickness}\" fill=\"{dash}\"/>"));
		}
		for (float y = 10f; y + 9f <= height - 10f; y += 15f)
		{
			svg.Append(F($"<rect x=\"2\" y=\"{y}\" width=\"{thickness}\" height=\"{9f}\" fill=\"{dash}\"/>"));
			svg.Append(F($"<rect x=\"{width - 2f - thickness}\" y=\"{y}\" width=\"{thickness}\" height=\"{9f}\" fill=\"{dash}\"/>"));
		}
		return Close(svg);
	}

	/// <summary>
	/// Portrait placeholder on a backdrop rect: shoulders, scarf, head and a hat with brim and
	/// bobble, then eyes or, with mystery, a question mark, with every part recoloured in greys.
	/// Layers are painted back to front, so the head covers the top of the scarf and the hat covers
	/// the top of the head.
	/// </summary>
	public static string Silhouette(float width, float height, Ink skin, bool mystery = false)
	{
		StringBuilder svg = Open(width, height);
		string outline = PaperDrawing.InkBlack.Hex;
		// Outline width is 2.6% of width but at least 2; the head radius is a third of the width.
		float stroke = Math.Max(2f, width * 0.026f);
		Ink grey = new Ink(0.6f, 0.62f, 0.66f, 1f);
		Ink coat = (mystery ? grey.Mix(PaperDrawing.InkBlack, 0.1f) : new Ink(0.55f, 0.5f, 0.36f, 1f));
		Ink scarf = (mystery ? grey.Mix(new Ink(1f, 1f, 1f, 1f), 0.2f) : new Ink(0.8f, 0.24f, 0.2f, 1f));
		Ink hat = (mystery ? grey.Mix(PaperDrawing.InkBlack, 0.3f) : new Ink(0.3f, 0.4f, 0.29f, 1f));
		Ink face = (mystery ? grey.Mix(new Ink(1f, 1f, 1f, 1f), 0.25f) : skin);
		svg.Append(F($"<rect width=\"{width}\" height=\"{height}\" fill=\"{Backdrop.Hex}\"/>"));
		float cx = width / 2f;
		float r = width * 0.33f;
		float cy = height * 0.47f;
		float shoulder = height * 0.8f;
		// The shoulder path starts and ends one stroke below the bottom edge, so no outline shows
		// along the base.
		svg.Append(F($"<path d=\"M{width * 0.04f} {height + stroke}C{width * 0.05f} {shoulder} {width * 0.24f} {height * 0.74f} {cx} {height * 0.74f}C{width * 0.76f} {height * 0.74f} {width * 0.95f} {shoulder} {width * 0.96f} {height + stroke}Z\" fill=\"{coat.Hex}\" stroke=\"{outline}\" stroke-width=\"{stroke}\" stroke-linejoin=\"round\"/>"));
		svg.Append(F($"<path d=\"M{cx - r * 0.62f} {cy + r * 0.86f}L{cx + r * 0.62f} {cy + r * 0.86f}L{cx} {height * 0.97f}Z\" fill=\"{scarf.Hex}\" stroke=\"{outline}\" stroke-width=\"{stroke}\" stroke-linejoin=\"round\"/>"));
		svg.Append(F($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r}\" fill=\"{face.Hex}\" stroke=\"{outline}\" stroke-width=\"{stroke}\"/>"));
		svg.Append(F($"<ellipse cx=\"{cx - r * 0.42f}\" cy=\"{cy - r * 0.05f}\" rx=\"{r * 0.16f}\" ry=\"{r * 0.26f}\" fill=\"#ffffff\" fill-opacity=\"0.28\"/>"));
		float brim = cy - r * 0.48f;
		svg.Append(F($"<path d=\"M{cx - r * 0.98f} {brim}C{cx - r * 0.98f} {cy - r * 1.42f} {cx + r * 0.98f} {cy - r * 1.42f} {cx + r * 0.98f} {brim}Z\" fill=\"{hat.Hex}\" stroke=\"{outline}\" stroke-width=\"{stroke}\" stroke-linejoin=\"round\"/>"));
		svg.Append(F($"<rect x=\"{cx - r * 1.04f}\" y=\"{brim - r * 0.2f}\" width=\"{r * 2.08f}\" height=\"{r * 0.3f}\" rx=\"{r * 0.14f}\" fill=\"{hat.Mix(PaperDrawing.InkBlack, 0.18f).Hex}\" stroke=\"{outline}\" stroke-width=\"{stroke}\"/>"));
		svg.Append(F($"<circle cx=\"{cx}\" cy=\"{cy - r * 1.18f}\" r=\"{r * 0.17f}\" fill=\"{hat.Mix(new Ink(1f, 1f, 1f, 1f), 0.25f).Hex}\" stroke=\"{outline}\" stroke-width=\"{stroke}\"/>"));
		if (mystery)
		{
			float top = cy - r * 0.34f;
			// The mark and its dot are each drawn twice, thick in outline colour and then half as
			// wide in paper colour, which leaves a hollow outlined glyph.
			string mark = F($"M{cx - r * 0.34f} {top}C{cx - r * 0.34f} {top - r * 0.5f} {cx + r * 0.42f} {top - r * 0.5f} {cx + r * 0.38f} {top + r * 0.02f}C{cx + r * 0.35f} {top + r * 0.32f} {cx} {top + r * 0.3f} {cx} {top + r * 0.62f}");
			float dotY = top + r * 0.98f;
			svg.Append(F($"<path d=\"{mark}\" fill=\"none\" stroke=\"{outline}\" stroke-width=\"{r * 0.3f}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>"));
			svg.Append(F($"<circle cx=\"{cx}\" cy=\"{dotY}\" r=\"{r * 0.15f}\" fill=\"{outline}\"/>"));
			svg.Append(F($"<path d=\"{mark}\" fill=\"none\" stroke=\"{Paper.Hex}\" stroke-width=\"{r * 0.15f}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>"));
			svg.Append(F($"<circle cx=\"{cx}\" cy=\"{dotY}\" r=\"{r * 0.075f}\" fill=\"{Paper.Hex}\"/>"));
		}
		else
		{
			// Eyes mirror around the centre at ±0.3r, each with a small white catch-light up and
			// to the left.
			float[] sides = new float[2] { -1f, 1f };
			for (int i = 0; i < sides.Length; i++)
			{
				float side = sides[i];
				float eyeX = cx + side * r * 0.3f;
				float eyeY = cy + r * 0.02f;
				svg.Append(F($"<ellipse cx=\"{eyeX}\" cy=\"{eyeY}\" rx=\"{r * 0.11f}\" ry=\"{r * 0.19f}\" fill=\"{outline}\"/>"));
				svg.Append(F($"<circle cx=\"{eyeX - r * 0.03f}\" cy=\"{eyeY - r * 0.08f}\" r=\"{r * 0.04f}\" fill=\"#ffffff\"/>"));
			}
		}
		return Close(svg);
	}

	/// <summary>
	/// Sleeve entering from above the top edge, a crease line, a thumb ellipse tilted −28° on the
	/// left, the palm, three finger creases, and the cuff drawn last so it covers the sleeve's
	/// lower edge and the top of the palm.
	/// </summary>
	public static string Hand(float width, float height, Ink skin)
	{
		StringBuilder svg = Open(width, height);
		string outline = PaperDrawing.InkBlack.Hex;
		float stroke = Math.Max(2.5f, width * 0.03f);
		Ink sleeve = new Ink(0.55f, 0.5f, 0.36f, 1f);
		float cx = width / 2f;
		float half = width * 0.34f;
		float wrist = height * 0.62f;
		svg.Append(F($"<path d=\"M{cx - half} {-stroke}L{cx - half * 0.9f} {wrist}L{cx + half * 0.9f} {wrist}L{cx + half} {-stroke}Z\" fill=\"{sleeve.Hex}\" stroke=\"{outline}\" stroke-width=\"{stroke}\" stroke-linejoin=\"round\"/>"));
		svg.Append(F($"<path d=\"M{cx + half * 0.25f} {height * 0.1f}C{cx + half * 0.1f} {height * 0.3f} {cx + half * 0.35f} {height * 0.42f} {cx + half * 0.2f} {wrist - stroke * 2f}\" fill=\"none\" stroke=\"{sleeve.Mix(PaperDrawing.InkBlack, 0.35f).Hex}\" stroke-width=\"{stroke * 0.6f}\" stroke-linecap=\"round\"/>"));
		float palm = width * 0.36f;
		float palmY = wrist + palm * 0.85f;
		string skinHex = skin.Hex;
		svg.Append(F($"<ellipse cx=\"{cx - palm * 0.95f}\" cy=\"{palmY - palm * 0.35f}\" rx=\"{palm * 0.32f}\" ry=\"{palm * 0.5f}\" transform=\"rotate(-28 {cx - palm * 0.95f} {palmY - palm * 0.35f})\" fill=\"{skinHex}\" stroke=\"{outline}\" stroke-width=\"{stroke}\"/>"));
		svg.Append(F($"<ellipse cx=\"{cx}\" cy=\"{palmY}\" rx=\"{palm}\" ry=\"{palm * 1.08f}\" fill=\"{skinHex}\" stroke=\"{outline}\" stroke-width=\"{stroke}\"/>"));
		for (int i = -1; i <= 1; i++)
		{
			float x = cx + i * palm * 0.42f;
			svg.Append(F($"<path d=\"M{x} {palmY + palm * 0.35f}L{x} {palmY + palm * 0.85f}\" stroke=\"{skin.Mix(PaperDrawing.InkBlack, 0.4f).Hex}\" stroke-width=\"{stroke * 0.6f}\" stroke-linecap=\"round\" fill=\"none\"/>"));
		}
		svg.Append(F($"<rect x=\"{cx - half * 0.98f}\" y=\"{wrist - height * 0.05f}\" width=\"{half * 1.96f}\" height=\"{height * 0.07f}\" rx=\"{height * 0.02f}\" fill=\"{sleeve.Mix(PaperDrawing.InkBlack, 0.15f).Hex}\" stroke=\"{outline}\" stroke-width=\"{stroke}\"/>"));
		return Close(svg);
	}

	/// <summary>
	/// Hash modulo 3 gives 0, 1 or 2, so the same signer always gets the same kind.
	/// </summary>
	public static DoodleKind DoodleFor(string signer)
	{
		return (DoodleKind)(Hash(signer) % 3u);
	}

	public static string Doodle(float width, float height, string signer, int frame = 0)
	{
		StringBuilder svg = Open(width, height);
		// The hash is masked to 31 bits before the int cast so the seed is non-negative, then
		// XORed with frame×7919 so each frame re-jitters the strokes while the kind stays fixed.
		Random hand = new Random((int)(Hash(signer) & 0x7FFFFFFF) ^ (frame * 7919));
		float w = width;
		float h = height;
		switch (DoodleFor(signer))
		{
		case DoodleKind.Sun:
		{
			Ink orange = new Ink(0.95f, 0.52f, 0.12f, 1f);
			Ink yellow = new Ink(0.98f, 0.76f, 0.16f, 1f);
			Ink brown = new Ink(0.45f, 0.24f, 0.1f, 1f);
			float radius = h * 0.24f;
			var centre = (w * 0.5f, h * 0.5f);
			// The outline sweeps 2.1π so the crayon loop overlaps its start; the nine rays run
			// from 1.35 radii to about 1.85, each outer end nudged by up to 3.
			Crayon(svg, hand, Round(centre, radius, radius, 0.0, 2.1, 30), orange, h);
			for (int j = 0; j < 9; j++)
			{
				double angle = Math.PI * 2.0 * j / 9.0 + 0.2;
				Crayon(svg, hand, new (float, float)[2]
				{
					Polar(centre, radius * 1.35f, angle),
					Polar(centre, radius * 1.85f + Next(hand, -3f, 3f), angle)
				}, yellow, h);
			}
			Crayon(svg, hand, new (float, float)[2]
			{
				(w * 0.44f, h * 0.44f),
				(w * 0.44f, h * 0.49f)
			}, brown, h);
			Crayon(svg, hand, new (float, float)[2]
			{
				(w * 0.56f, h * 0.44f),
				(w * 0.56f, h * 0.49f)
			}, brown, h);
			// Arc from 0.15π to 0.85π, the lower part of a small ellipse because SVG y grows
			// downward.
			Crayon(svg, hand, Round((w * 0.5f, h * 0.5f), radius * 0.45f, radius * 0.3f, 0.15, 0.7, 9), brown, h);
			break;
		}
		case DoodleKind.AngryFace:
		{
			Ink red = new Ink(0.84f, 0.18f, 0.16f, 1f);
			Ink dark = new Ink(0.3f, 0.1f, 0.1f, 1f);
			float radius = h * 0.34f;
			var face = (w * 0.46f, h * 0.56f);
			// The outline sweeps 2.08π from 0.3π so it closes with a little overlap; the two brows
			// slope down toward the middle.
			Crayon(svg, hand, Round(face, radius * 1.05f, radius, 0.3, 2.08, 32), red, h);
			Crayon(svg, hand, new (float, float)[2]
			{
				(w * 0.3f, h * 0.42f),
				(w * 0.42f, h * 0.5f)
			}, dark, h);
			Crayon(svg, hand, new (float, float)[2]
			{
				(w * 0.62f, h * 0.42f),
				(w * 0.5f, h * 0.5f)
			}, dark, h);
			Crayon(svg, hand, new (float, float)[2]
			{
				(w * 0.38f, h * 0.55f),
				(w * 0.39f, h * 0.58f)
			}, dark, h);
			Crayon(svg, hand, new (float, float)[2]
			{
				(w * 0.54f, h * 0.55f),
				(w * 0.53f, h * 0.58f)
			}, dark, h);
			// Arc from 1.15π to 1.85π, the upper part of a small ellipse low on the face.
			Crayon(svg, hand, Round((w * 0.46f, h * 0.84f), radius * 0.42f, radius * 0.22f, 1.15, 0.7, 9), dark, h);
			// Four L-shaped strokes around this point, one per quadrant, each with its corner 0.3
			// arm from the centre on both axes.
			var mark = (w * 0.8f, h * 0.2f);
			float arm = h * 0.07f;
			Crayon(svg, hand, new (float, float)[3]
			{
				(mark.Item1 - arm, mark.Item2 - arm * 0.3f),
				(mark.Item1 - arm * 0.3f, mark.Item2 - arm * 0.3f),
				(mark.Item1 - arm * 0.3f, mark.Item2 - arm)
			}, red, h);
			Crayon(svg, hand, new (float, float)[3]
			{
				(mark.Item1 + arm, mark.Item2 - arm * 0.3f),
				(mark.Item1 + arm * 0.3f, mark.Item2 - arm * 0.3f),
				(mark.Item1 + arm * 0.3f, mark.Item2 - arm)
			}, red, h);
			Crayon(svg, hand, new (float, float)[3]
			{
				(mark.Item1 - arm, mark.Item2 + arm * 0.3f),
				(mark.Item1 - arm * 0.3f, mark.Item2 + arm * 0.3f),
				(mark.Item1 - arm * 0.3f, mark.Item2 + arm)
			}, red, h);
			Crayon(svg, hand, new (float, float)[3]
			{
				(mark.Item1 + arm, mark.Item2 + arm * 0.3f),
				(mark.Item1 + arm * 0.3f, mark.Item2 + arm * 0.3f),
				(mark.Item1 + arm * 0.3f, mark.Item2 + arm)
			}, red, h);
			break;
		}
		default:
		{
			Ink green = new Ink(0.33f, 0.5f, 0.24f, 1f);
			Ink blue = new Ink(0.42f, 0.62f, 0.86f, 1f);
			Ink pole = new Ink(0.25f, 0.2f, 0.18f, 1f);
			Ink flag = new Ink(0.88f, 0.22f, 0.18f, 1f);
			// Every kind other than Sun and AngryFace lands here: a green outline with two
			// summits, a blue zigzag, a pole on the taller summit and a triangular flag.
			Crayon(svg, hand, new (float, float)[5]
			{
				(w * 0.06f, h * 0.92f),
				(w * 0.34f, h * 0.36f),
				(w * 0.47f, h * 0.56f),
				(w * 0.64f, h * 0.24f),
				(w * 0.94f, h * 0.92f)
			}, green, h);
			Crayon(svg, hand, new (float, float)[5]
			{
				(w * 0.52f, h * 0.46f),
				(w * 0.57f, h * 0.4f),
				(w * 0.61f, h * 0.45f),
				(w * 0.66f, h * 0.38f),
				(w * 0.72f, h * 0.44f)
			}, blue, h);
			Crayon(svg, hand, new (float, float)[2]
			{
				(w * 0.64f, h * 0.25f),
				(w * 0.645f, h * 0.04f)
			}, pole, h);
			Crayon(svg, hand, new (float, float)[3]
			{
				(w * 0.645f, h * 0.05f),
				(w * 0.8f, h * 0.1f),
				(w * 0.645f, h * 0.16f)
			}, flag, h);
			break;
		}
		}
		return Close(svg);
	}

	/// <summary>
	/// Pencil sketch with two posts, a rim ellipse, a sand line, seven tentacles with round tips
	/// and a face. shape, fixed at seed 7, chooses tentacle lengths and phases so the form is the
	/// same every frame, while hand, shifted by frame×7919, only changes the wobble.
	/// </summary>
	public static string Anemone(float width, float height, int frame = 0)
	{
		StringBuilder svg = Open(width, height);
		Random shape = new Random(7);
		Random hand = new Random(7 + frame * 7919);
		float w = width;
		float h = height;
		float left = w * 0.32f;
		float right = w * 0.68f;
		float rim = h * 0.5f;
		float ground = h * 0.93f;
		Pencil(svg, hand, new (float, float)[3]
		{
			(left + w * 0.03f, ground),
			(left - w * 0.02f, h * 0.72f),
			(left, rim)
		}, Lead, h);
		Pencil(svg, hand, new (float, float)[3]
		{
			(right - w * 0.03f, ground),
			(right + w * 0.02f, h * 0.72f),
			(right, rim)
		}, Lead, h);
		Pencil(svg, hand, Round((w * 0.5f, rim), (right - left) / 2f, h * 0.05f, 0.0, 2.0, 20), Lead, h);
		List<(float, float)> sand = new List<(float, float)>();
		for (int i = 0; i <= 12; i++)
		{
			float t = i / 12f;
			// Thirteen points spanning 6% of the width beyond each post, following two sine
			// periods with an amplitude of 2% of height.
			sand.Add((left - w * 0.06f + (right - left + w * 0.12f) * t, ground + (float)Math.Sin(t * Math.PI * 4.0) * h * 0.02f));
		}
		Pencil(svg, hand, sand, Lead, h);
		for (int j = 0; j < 7; j++)
		{
			// Roots spread evenly along the rim and angles fan from 1.22π to 1.78π; since SVG y
			// points down, the middle tentacle at 1.5π points straight up.
			float t = j / 6f;
			(float, float) root = (left + (right - left) * t, rim - h * 0.02f);
			double angle = Math.PI * (1.22 + 0.56 * t);
			float length = h * Next(shape, 0.3f, 0.4f);
			double phase = Next(shape, 0f, 6.3f);
			List<(float, float)> tentacle = new List<(float, float)>();
			for (int k = 0; k <= 8; k++)
			{
				float reach = length * k / 8f;
				// The sideways wave grows linearly from zero at the root to 4% of height at the
				// tip, so each tentacle sways but stays anchored.
				float along = (float)Math.Sin(phase + k * 0.9) * h * 0.04f * k / 8f;
				// Point = root + reach along the angle's direction + along on the perpendicular
				// (−sin, cos).
				tentacle.Add((root.Item1 + (float)Math.Cos(angle) * reach - (float)Math.Sin(angle) * along, root.Item2 + (float)Math.Sin(angle) * reach + (float)Math.Cos(angle) * along));
			}
			Pencil(svg, hand, tentacle, Lead, h);
			Pencil(svg, hand, Round(tentacle[tentacle.Count - 1], h * 0.025f, h * 0.025f, 0.0, 2.0, 8), Lead, h);
		}
		(float, float) leftEye = (w * 0.43f, h * 0.63f);
		(float, float) rightEye = (w * 0.575f, h * 0.62f);
		Pencil(svg, hand, Round(leftEye, h * 0.045f, h * 0.045f, 0.0, 2.0, 12), Lead, h);
		Pencil(svg, hand, Round(rightEye, h * 0.065f, h * 0.065f, 0.0, 2.0, 14), Lead, h);
		string lead = Lead.Hex;
		svg.Append(F($"<circle cx=\"{leftEye.Item1 + h * 0.02f}\" cy=\"{leftEye.Item2 + h * 0.01f}\" r=\"{h * 0.02f}\" fill=\"{lead}\"/>"));
		svg.Append(F($"<circle cx=\"{rightEye.Item1 - h * 0.03f}\" cy=\"{rightEye.Item2 + h * 0.02f}\" r=\"{h * 0.022f}\" fill=\"{lead}\"/>"));
		Pencil(svg, hand, Round((w * 0.5f, h * 0.73f), w * 0.09f, h * 0.06f, 0.05, 0.9, 10), Lead, h);
		Pencil(svg, hand, Round((w * 0.53f, h * 0.8f), w * 0.025f, h * 0.03f, 0.0, 1.0, 6), Lead, h);
		return Close(svg);
	}

	/// <summary>
	/// Pencil sketch: body ellipse, four legs with a foot tick, three tail strands, a neck line
	/// with a jagged edge, a head with ear and forelock curves, two eyes with pupils and
	/// highlights, a mouth, and a small pot with two dots at lower right. All geometry is fixed;
	/// only hand, seeded 11 + frame×7919, varies.
	/// </summary>
	public static string Pony(float width, float height, int frame = 0)
	{
		StringBuilder svg = Open(width, height);
		Random hand = new Random(11 + frame * 7919);
		float w = width;
		float h = height;
		string lead = Lead.Hex;
		string paper = Paper.Hex;
		Pencil(svg, hand, Round((w * 0.4f, h * 0.68f), w * 0.18f, h * 0.12f, -0.12, 1.5, 24), Lead, h);
		foreach (float leg in new float[4] { 0.28f, 0.35f, 0.45f, 0.52f })
		{
			Pencil(svg, hand, new (float, float)[3]
			{
				(w * leg, h * 0.76f),
				(w * leg, h * 0.93f),
				(w * leg + h * 0.04f, h * 0.93f)
			}, Lead, h);
		}
		for (int i = 0; i < 3; i++)
		{
			List<(float, float)> strand = new List<(float, float)>();
			for (int j = 0; j <= 10; j++)
			{
				float t = j / 10f;
				// Each strand sweeps left from x 0.225w; strand i ends 0.02w further left and
				// 0.05h lower than the one before, and the sine ripple is offset by i so the
				// strands don't coincide.
				strand.Add((w * (0.225f - 0.19f * t - 0.02f * i * t), h * (0.64f + (0.16f + 0.05f * i) * (float)Math.Pow(t, 1.4) + 0.025f * (float)Math.Sin(t * Math.PI * 2.2 + i))));
			}
			Pencil(svg, hand, strand, Lead, h);
		}
		var lineStart = (w * 0.44f, h * 0.62f);
		var lineTip = (w * 0.17f, h * 0.3f);
		var lineEnd = (w * 0.31f, h * 0.62f);
		Pencil(svg, hand, new List<(float, float)> { lineStart, (w * 0.38f, h * 0.44f), (w * 0.28f, h * 0.33f), lineTip }, Lead, h);
		// The edge from lineTip to lineEnd is cut into four equal spans, each drawn as a sawtooth:
		// out 0.04h left, into a notch left of the span's midpoint, then on to the span's end.
		for (int k = 0; k < 4; k++)
		{
			var span = (k / 4f, (k + 1) / 4f);
			var from = (lineTip.Item1 + (lineEnd.Item1 - lineTip.Item1) * span.Item1, lineTip.Item2 + (lineEnd.Item2 - lineTip.Item2) * span.Item1);
			var to = (lineTip.Item1 + (lineEnd.Item1 - lineTip.Item1) * span.Item2, lineTip.Item2 + (lineEnd.Item2 - lineTip.Item2) * span.Item2);
			var notch = ((from.Item1 + to.Item1) / 2f - h * 0.05f, (from.Item2 + to.Item2) / 2f + h * 0.01f);
			Pencil(svg, hand, new List<(float, float)>
			{
				from,
				(from.Item1 - h * 0.04f, from.Item2 + h * 0.02f),
				notch,
				to
			}, Lead, h);
		}
		var head = (w * 0.62f, h * 0.37f);
		float r = h * 0.235f;
		// The head arc runs from 0.45π to 2.2π, leaving 0.2π–0.45π open on the lower right where
		// the mouth arc sits.
		Pencil(svg, hand, Round(head, r, r, 0.45, 1.75, 30), Lead, h);
		Pencil(svg, hand, Round((head.Item1 + r * 0.8f, head.Item2 + r * 0.5f), r * 0.36f, r * 0.36f, 1.4, 1.12, 14), Lead, h);
		svg.Append(F($"<circle cx=\"{head.Item1 + r * 1.02f}\" cy=\"{head.Item2 + r * 0.42f}\" r=\"{r * 0.045f}\" fill=\"{lead}\"/>"));
		foreach (List<(float, float)> points in new List<List<(float, float)>>
		{
			new List<(float, float)>
			{
				(head.Item1 - r * 0.3f, head.Item2 - r * 0.88f),
				(head.Item1 - r * 0.55f, head.Item2 - r * 1.38f),
				(head.Item1 - r * 0.02f, head.Item2 - r * 0.98f)
			},
			new List<(float, float)>
			{
				(head.Item1 - r * 0.3f, head.Item2 - r * 0.98f),
				(head.Item1 - r * 0.46f, head.Item2 - r * 1.24f)
			},
			new List<(float, float)>
			{
				(head.Item1 - r * 0.62f, head.Item2 - r * 0.72f),
				(head.Item1 - r * 0.88f, head.Item2 - r * 1.18f),
				(head.Item1 - r * 0.42f, head.Item2 - r * 0.86f)
			}
		})
		{
			Pencil(svg, hand, points, Lead, h);
		}
		Pencil(svg, hand, Curve((head.Item1 - r * 0.25f, head.Item2 - r), (head.Item1 + r * 0.62f, head.Item2 - r * 1.3f), (head.Item1 + r * 0.98f, head.Item2 - r * 0.36f)), Lead, h);
		Pencil(svg, hand, Curve((head.Item1 - r * 0.45f, head.Item2 - r * 0.92f), (head.Item1 + r * 0.3f, head.Item2 - r * 1.08f), (head.Item1 + r * 0.46f, head.Item2 - r * 0.36f)), Lead, h);
		Pencil(svg, hand, Curve((head.Item1 - r * 0.72f, head.Item2 - r * 0.72f), (head.Item1 - r * 0.1f, head.Item2 - r * 0.88f), (head.Item1 - r * 0.02f, head.Item2 - r * 0.4f)), Lead, h);
		Pencil(svg, hand, Curve((head.Item1 + r * 0.98f, head.Item2 - r * 0.36f), (head.Item1 + r * 0.72f, head.Item2 - r * 0.62f), (head.Item1 + r * 0.56f, head.Item2 - r * 0.62f)), Lead, h);
		Pencil(svg, hand, new List<(float, float)>
		{
			(head.Item1 - r, head.Item2),
			(head.Item1 - r * 1.12f, head.Item2 + r * 0.7f),
			(head.Item1 - r * 0.75f, head.Item2 + r * 1.25f)
		}, Lead, h);
		Pencil(svg, hand, new List<(float, float)>
		{
			(head.Item1 - r * 0.88f, head.Item2 + r * 0.3f),
			(head.Item1 - r * 0.92f, head.Item2 + r * 0.95f)
		}, Lead, h);
		var nearEye = (head.Item1 + r * 0.08f, head.Item2 + r * 0.05f);
		var farEye = (head.Item1 + r * 0.62f, head.Item2 + r * 0.02f);
		Pencil(svg, hand, Round(nearEye, r * 0.28f, r * 0.36f, 0.0, 2.0, 16), Lead, h);
		Pencil(svg, hand, Round(farEye, r * 0.2f, r * 0.32f, 0.0, 2.0, 14), Lead, h);
		var nearPupil = (nearEye.Item1 - r * 0.1f, nearEye.Item2 - r * 0.15f);
		var farPupil = (farEye.Item1 + r * 0.06f, farEye.Item2 + r * 0.15f);
		svg.Append(F($"<circle cx=\"{nearPupil.Item1}\" cy=\"{nearPupil.Item2}\" r=\"{r * 0.14f}\" fill=\"{lead}\"/>"));
		svg.Append(F($"<circle cx=\"{farPupil.Item1}\" cy=\"{farPupil.Item2}\" r=\"{r * 0.11f}\" fill=\"{lead}\"/>"));
		svg.Append(F($"<circle cx=\"{nearPupil.Item1 + r * 0.05f}\" cy=\"{nearPupil.Item2 - r * 0.05f}\" r=\"{r * 0.045f}\" fill=\"{paper}\"/>"));
		svg.Append(F($"<circle cx=\"{farPupil.Item1 + r * 0.04f}\" cy=\"{farPupil.Item2 - r * 0.04f}\" r=\"{r * 0.035f}\" fill=\"{paper}\"/>"));
		Pencil(svg, hand, new List<(float, float)>
		{
			(nearEye.Item1 - r * 0.22f, nearEye.Item2 - r * 0.25f),
			(nearEye.Item1 - r * 0.36f, nearEye.Item2 - r * 0.34f)
		}, Lead, h);
		Pencil(svg, hand, new List<(float, float)>
		{
			(nearEye.Item1 - r * 0.26f, nearEye.Item2 - r * 0.12f),
			(nearEye.Item1 - r * 0.4f, nearEye.Item2 - r * 0.16f)
		}, Lead, h);
		Pencil(svg, hand, new List<(float, float)>
		{
			(farEye.Item1 + r * 0.16f, farEye.Item2 - r * 0.24f),
			(farEye.Item1 + r * 0.27f, farEye.Item2 - r * 0.33f)
		}, Lead, h);
		var mouth = (head.Item1 + r * 0.72f, head.Item2 + r * 0.66f);
		Pencil(svg, hand, new List<(float, float)>
		{
			(mouth.Item1 - r * 0.3f, mouth.Item2 - r * 0.04f),
			(mouth.Item1 + r * 0.28f, mouth.Item2 - r * 0.02f)
		}, Lead, h);
		Pencil(svg, hand, Round((mouth.Item1, mouth.Item2 - r * 0.03f), r * 0.29f, r * 0.2f, 0.0, 1.0, 10), Lead, h);
		Pencil(svg, hand, Round((mouth.Item1 + r * 0.02f, mouth.Item2 + r * 0.12f), r * 0.12f, r * 0.06f, 1.0, 1.0, 6), Lead, h);
		var pot = (w * 0.89f, h * 0.85f);
		float size = h * 0.07f;
		Pencil(svg, hand, new List<(float, float)>
		{
			(pot.Item1 - size, pot.Item2 - size * 0.6f),
			(pot.Item1 - size * 0.7f, pot.Item2 + size),
			(pot.Item1 + size * 0.7f, pot.Item2 + size),
			(pot.Item1 + size, pot.Item2 - size * 0.6f)
		}, Lead, h);
		Pencil(svg, hand, new List<(float, float)>
		{
			(pot.Item1 - size * 0.3f, pot.Item2 - size * 0.5f),
			(pot.Item1 - size * 0.25f, pot.Item2 + size)
		}, Lead, h);
		Pencil(svg, hand, new List<(float, float)>
		{
			(pot.Item1 + size * 0.3f, pot.Item2 - size * 0.5f),
			(pot.Item1 + size * 0.25f, pot.Item2 + size)
		}, Lead, h);
		Pencil(svg, hand, Round((pot.Item1, pot.Item2 - size * 0.6f), size * 1.2f, size * 0.9f, 1.0, 1.0, 12), Lead, h);
		svg.Append(F($"<circle cx=\"{pot.Item1 - size * 0.4f}\" cy=\"{pot.Item2 - size}\" r=\"{size * 0.16f}\" fill=\"{lead}\"/>"));
		svg.Append(F($"<circle cx=\"{pot.Item1 + size * 0.3f}\" cy=\"{pot.Item2 - size * 1.2f}\" r=\"{size * 0.16f}\" fill=\"{lead}\"/>"));
		return Close(svg);
	}

	/// <summary>
	/// Pencil badge: two concentric circles, a ring of 20 dashes between them and an emblem per
	/// kind. The seed mixes kind and frame so each kind wobbles differently and each frame
	/// re-jitters. Sizes scale by s, the smaller side, so a non-square box still gets a round badge
	/// centred in it.
	/// </summary>
	public static string Badge(float width, float height, MeritBadgeKind kind, int frame = 0)
	{
		StringBuilder svg = Open(width, height);
		Random hand = new Random(23 + (int)kind * 31 + frame * 7919);
		float s = Math.Min(width, height);
		var c = (width / 2f, height / 2f);
		Pencil(svg, hand, Round(c, s * 0.46f, s * 0.46f, 0.0, 2.04, 36), Lead, s);
		Pencil(svg, hand, Round(c, s * 0.38f, s * 0.38f, 0.0, 2.04, 30), Lead, s);
		// Each dash covers the first half of its 18° slot (π/20 out of a 2π/20 step), leaving
		// equal gaps.
		for (int i = 0; i < 20; i++)
		{
			double angle = Math.PI * 2.0 * i / 20.0;
			Pencil(svg, hand, new (float, float)[2]
			{
				Polar(c, s * 0.42f, angle),
				Polar(c, s * 0.42f, angle + Math.PI / 20.0)
			}, Lead, s);
		}
		string ribbon = Lead.Hex;
		switch (kind)
		{
		// Any kind without its own case, including values not listed, gets this closed heart
		// outline.
		default:
			Pencil(svg, hand, new (float, float)[13]
			{
				P(0.5f, 0.7f),
				P(0.34f, 0.54f),
				P(0.31f, 0.44f),
				P(0.34f, 0.36f),
				P(0.41f, 0.33f),
				P(0.47f, 0.36f),
				P(0.5f, 0.42f),
				P(0.53f, 0.36f),
				P(0.59f, 0.33f),
				P(0.66f, 0.36f),
				P(0.69f, 0.44f),
				P(0.66f, 0.54f),
				P(0.5f, 0.7f)
			}, Lead, s);
			break;
		// Body outline closed on top by a Curve, then a lid curve, a pocket, two straps with
		// buckles and dots, a front patch holding a small heart, and two side bulges.
		case MeritBadgeKind.SteadyBack:
			Pencil(svg, hand, new (float, float)[8]
			{
				P(0.37f, 0.42f),
				P(0.36f, 0.56f),
				P(0.36f, 0.68f),
				P(0.39f, 0.72f),
				P(0.61f, 0.72f),
				P(0.64f, 0.68f),
				P(0.64f, 0.56f),
				P(0.63f, 0.42f)
			}, Lead, s);
			Pencil(svg, hand, Curve(P(0.63f, 0.42f), P(0.5f, 0.25f), P(0.37f, 0.42f), 10), Lead, s);
			Pencil(svg, hand, Curve(P(0.47f, 0.34f), P(0.5f, 0.255f), P(0.53f, 0.34f), 8), Lead, s);
			Pencil(svg, hand, new (float, float)[2]
			{
				P(0.375f, 0.43f),
				P(0.385f, 0.52f)
			}, Lead, s);
			Pencil(svg, hand, Curve(P(0.385f, 0.52f), P(0.5f, 0.56f), P(0.615f, 0.52f), 10), Lead, s);
			Pencil(svg, hand, new (float, float)[2]
			{
				P(0.615f, 0.52f),
				P(0.625f, 0.43f)
			}, Lead, s);
			foreach (float strap in new float[2] { 0.45f, 0.55f })
			{
				Pencil(svg, hand, new (float, float)[4]
				{
					P(strap - 0.012f, 0.36f),
					P(strap - 0.012f, 0.585f),
					P(strap + 0.012f, 0.585f),
					P(strap + 0.012f, 0.36f)
				}, Lead, s);
				Pencil(svg, hand, new (float, float)[5]
				{
					P(strap - 0.02f, 0.565f),
					P(strap - 0.02f, 0.6f),
					P(strap + 0.02f, 0.6f),
					P(strap + 0.02f, 0.565f),
					P(strap - 0.02f, 0.565f)
				}, Lead, s);
				// Uses the local Dot with its default radius of 0.7% of s, in the ribbon colour.
				Dot(P(strap, 0.5825f));
			}
			Pencil(svg, hand, new (float, float)[5]
			{
				P(0.41f, 0.61f),
				P(0.41f, 0.685f),
				P(0.59f, 0.685f),
				P(0.59f, 0.61f),
				P(0.41f, 0.61f)
			}, Lead, s);
			Pencil(svg, hand, new (float, float)[9]
			{
				P(0.5f, 0.675f),
				P(0.475f, 0.65f),
				P(0.472f, 0.635f),
				P(0.483f, 0.625f),
				P(0.5f, 0.635f),
				P(0.517f, 0.625f),
				P(0.528f, 0.635f),
				P(0.525f, 0.65f),
				P(0.5f, 0.675f)
			}, Lead, s);
			Pencil(svg, hand, Curve(P(0.365f, 0.45f), P(0.3f, 0.56f), P(0.36f, 0.67f), 10), Lead, s);
			Pencil(svg, hand, Curve(P(0.635f, 0.45f), P(0.7f, 0.56f), P(0.64f, 0.67f), 10), Lead, s);
			break;
		// Face with eyes, mouth and cheeks, hair curves with a small round end, a curved line
		// below, and two four-point zigzags to the right.
		case MeritBadgeKind.ComfyPassenger:
		{
			var face = P(0.46f, 0.55f);
			Pencil(svg, hand, Round(face, s * 0.14f, s * 0.13f, 0.0, 2.04, 24), Lead, s);
			Pencil(svg, hand, Round(P(0.405f, 0.54f), s * 0.03f, s * 0.02f, 0.0, 1.0, 6), Lead, s);
			Pencil(svg, hand, Round(P(0.515f, 0.54f), s * 0.03f, s * 0.02f, 0.0, 1.0, 6), Lead, s);
			Pencil(svg, hand, Round(P(0.46f, 0.615f), s * 0.03f, s * 0.022f, 0.0, 1.0, 6), Lead, s);
			Pencil(svg, hand, Round(P(0.375f, 0.59f), s * 0.018f, s * 0.01f, 0.0, 2.04, 6), Lead, s);
			Pencil(svg, hand, Round(P(0.545f, 0.59f), s * 0.018f, s * 0.01f, 0.0, 2.04, 6), Lead, s);
			Pencil(svg, hand, Curve(P(0.32f, 0.47f), P(0.46f, 0.36f), P(0.6f, 0.47f), 10), Lead, s);
			Pencil(svg, hand, Curve(P(0.33f, 0.45f), P(0.4f, 0.22f), P(0.64f, 0.27f), 10), Lead, s);
			Pencil(svg, hand, Curve(P(0.59f, 0.45f), P(0.6f, 0.34f), P(0.64f, 0.29f), 10), Lead, s);
			Pencil(svg, hand, Round(P(0.665f, 0.28f), s * 0.03f, s * 0.03f, 0.0, 2.04, 10), Lead, s);
			Pencil(svg, hand, Curve(P(0.24f, 0.8f), P(0.5f, 0.64f), P(0.8f, 0.74f), 10), Lead, s);
			Pencil(svg, hand, new (float, float)[4]
			{
				P(0.66f, 0.46f),
				P(0.73f, 0.46f),
				P(0.66f, 0.53f),
				P(0.73f, 0.53f)
			}, Lead, s);
			Pencil(svg, hand, new (float, float)[4]
			{
				P(0.74f, 0.36f),
				P(0.78f, 0.36f),
				P(0.74f, 0.4f),
				P(0.78f, 0.4f)
			}, Lead, s);
			break;
		}
		// Outer and inner circles joined by four pairs of slanted lines at 45°, 135°, 225° and
		// 315° (±0.22 rad at the inner circle, ±0.15 at the outer), with a loop of two Curve
		// halves above.
		case MeritBadgeKind.RescueRanger:
		{
			var wheel = P(0.5f, 0.56f);
			Pencil(svg, hand, Round(wheel, s * 0.17f, s * 0.17f, 0.0, 2.04, 28), Lead, s);
			Pencil(svg, hand, Round(wheel, s * 0.085f, s * 0.085f, 0.0, 2.04, 18), Lead, s);
			for (int j = 0; j < 4; j++)
			{
				double angle = Math.PI / 4.0 + Math.PI / 2.0 * j;
				Pencil(svg, hand, new (float, float)[2]
				{
					Polar(wheel, s * 0.085f, angle - 0.22),
					Polar(wheel, s * 0.17f, angle - 0.15)
				}, Lead, s);
				Pencil(svg, hand, new (float, float)[2]
				{
					Polar(wheel, s * 0.085f, angle + 0.22),
					Polar(wheel, s * 0.17f, angle + 0.15)
				}, Lead, s);
			}
			Pencil(svg, hand, Curve(P(0.5f, 0.39f), P(0.42f, 0.24f), P(0.56f, 0.22f)), Lead, s);
			Pencil(svg, hand, Curve(P(0.56f, 0.22f), P(0.64f, 0.27f), P(0.5f, 0.39f)), Lead, s);
			break;
		}
		}
		return Close(svg);
		(float, float) P(float x, float y)
		{
			return (c.Item1 + (x - 0.5f) * s, c.Item2 + (y - 0.5f) * s);
		}
		void Dot((float, float) at, float r = -1f)
		{
			svg.Append(F($"<circle cx=\"{at.Item1}\" cy=\"{at.Item2}\" r=\"{((r > 0f) ? r : (s * 0.007f))}\" fill=\"{ribbon}\"/>"));
		}
	}

	/// <summary>
	/// Two passes over separately wandered copies of the points: full width mixed 0.1 with paper,
	/// then 60% width mixed 0.35. Stroke is 0.76% of size clamped to 1.1–1.7.
	/// </summary>
	private static void Pencil(StringBuilder svg, Random hand, IReadOnlyList<(float, float)> points, Ink colour, float size)
	{
		float stroke = Math.Max(1.1f, Math.Min(1.7f, size * 0.0076f));
		float[] widths = new float[2] { 1f, 0.6f };
		float[] fades = new float[2] { 0.1f, 0.35f };
		for (int i = 0; i < widths.Length; i++)
		{
			List<(float, float)> wandered = Wander(points, hand, size);
			StringBuilder path = new StringBuilder();
			for (int j = 0; j < wandered.Count; j++)
			{
				// On top of Wander's smooth sway, each vertex gets an independent shake of up to
				// 20% of the stroke.
				float jitter = stroke * 0.2f;
				path.Append(F($"{((j == 0) ? 'M' : 'L')}{wandered[j].Item1 + Next(hand, -jitter, jitter)} {wandered[j].Item2 + Next(hand, -jitter, jitter)}"));
			}
			svg.Append(F($"<path d=\"{path}\" fill=\"none\" stroke=\"{colour.Mix(Paper, fades[i]).Hex}\" stroke-width=\"{stroke * widths[i]}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>"));
		}
	}

	/// <summary>
	/// Resamples a polyline into pieces no longer than step and pushes each sample along its
	/// segment's normal by a blend of two sines of cumulative distance, so the sway runs on
	/// smoothly across corners. The first point is kept exactly, and inputs with fewer than two
	/// points come back unchanged.
	/// </summary>
	private static List<(float X, float Y)> Wander(IReadOnlyList<(float, float)> points, Random hand, float size)
	{
		List<(float, float)> result = new List<(float, float)>();
		if (points.Count < 2)
		{
			result.AddRange(points);
			return result;
		}
		// step is 2.2% of size with a floor of 1.2 and the sway amplitude is 1.1% of size; phase,
		// wavelength (16–28% of size) and the second sine's ratio are drawn once per call.
		float step = Math.Max(1.2f, size * 0.022f);
		float sway = size * 0.011f;
		double phase = hand.NextDouble() * Math.PI * 2.0;
		double frequency = Math.PI * 2.0 / (size * Next(hand, 0.16f, 0.28f));
		double ratio = Next(hand, 0.4f, 0.8f);
		float travelled = 0f;
		result.Add(points[0]);
		for (int i = 1; i < points.Count; i++)
		{
			var (x0, y0) = points[i - 1];
			var (x1, y1) = points[i];
			float distance = PenPaths.Distance(points[i - 1], points[i]);
			// Segments shorter than 0.001 are skipped because the normal divides by their length;
			// travelled does not advance for them.
			if (!(distance < 0.001f))
			{
				(float, float) normal = (-(y1 - y0) / distance, (x1 - x0) / distance);
				// A 10-unit segment with step 2.2 gives ceil(4.55) = 5 samples at t 0.2, 0.4, 0.6,
				// 0.8 and 1.
				int count = Math.Max(1, (int)Math.Ceiling(distance / step));
				for (int j = 1; j <= count; j++)
				{
					float t = (float)j / count;
					double along = travelled + distance * t;
					float offset = sway * (float)(Math.Sin(phase + along * frequency) * 0.7 + Math.Sin(phase * 1.7 + along * frequency * 2.3 * ratio) * 0.3);
					// The very last sample keeps only 40% of its offset, so the stroke ends close
					// to the requested endpoint.
					if (i == points.Count - 1 && j == count)
					{
						offset *= 0.4f;
					}
					result.Add((x0 + (x1 - x0) * t + normal.Item1 * offset, y0 + (y1 - y0) * t + normal.Item2 * offset));
				}
				travelled += distance;
			}
		}
		return result;
	}

	/// <summary>
	/// Three overlaid strokes at 100%, 80% and 60% width, mixed with paper by 0, 0.22 and 0.1, each
	/// vertex jittered by up to 35% of the stroke; then paper flecks along each segment. Stroke is
	/// 5% of size but at least 3.6.
	/// </summary>
	private static void Crayon(StringBuilder svg, Random hand, IReadOnlyList<(float, float)> points, Ink colour, float size)
	{
		float stroke = Math.Max(3.6f, size * 0.05f);
		float[] widths = new float[3] { 1f, 0.8f, 0.6f };
		float[] fades = new float[3] { 0f, 0.22f, 0.1f };
		for (int i = 0; i < widths.Length; i++)
		{
			StringBuilder path = new StringBuilder();
			for (int j = 0; j < points.Count; j++)
			{
				float jitter = stroke * 0.35f;
				path.Append(F($"{((j == 0) ? 'M' : 'L')}{points[j].Item1 + Next(hand, -jitter, jitter)} {points[j].Item2 + Next(hand, -jitter, jitter)}"));
			}
			svg.Append(F($"<path d=\"{path}\" fill=\"none\" stroke=\"{colour.Mix(Paper, fades[i]).Hex}\" stroke-width=\"{stroke * widths[i]}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>"));
		}
		string paper = Paper.Hex;
		for (int k = 1; k < points.Count; k++)
		{
			float distance = PenPaths.Distance(points[k - 1], points[k]);
			// A fleck candidate falls every 0.9 strokes along a segment and is kept when
			// NextDouble is at most 0.45, scattered up to 0.4 stroke off the line. A zero-length
			// segment runs no iterations, so along/distance never divides by zero.
			for (float along = 0f; along < distance; along += stroke * 0.9f)
			{
				if (!(hand.NextDouble() > 0.45))
				{
					float t = along / distance;
					float fleck = Next(hand, 0.5f, 1.1f);
					float x = points[k - 1].Item1 + (points[k].Item1 - points[k - 1].Item1) * t + Next(hand, -stroke * 0.4f, stroke * 0.4f);
					float y = points[k - 1].Item2 + (points[k].Item2 - points[k - 1].Item2) * t + Next(hand, -stroke * 0.4f, stroke * 0.4f);
					svg.Append(F($"<rect x=\"{x}\" y=\"{y}\" width=\"{fleck}\" height=\"{fleck * 0.7f}\" fill=\"{paper}\"/>"));
				}
			}
		}
	}

	/// <summary>
	/// Samples an elliptical arc whose start and sweep are multiples of π, not radians. It returns
	/// steps + 1 points: start 0, sweep 2, steps 4 gives angles 0, π/2, π, 3π/2, 2π, the last
	/// repeating the first; sweeps a little over 2 make a loop overlap itself.
	/// </summary>
	private static List<(float X, float Y)> Round((float X, float Y) centre, float rx, float ry, double start, double sweep, int steps)
	{
		List<(float, float)> points = new List<(float, float)>(steps + 1);
		for (int i = 0; i <= steps; i++)
		{
			double angle = Math.PI * (start + sweep * i / steps);
			points.Add((centre.X + (float)Math.Cos(angle) * rx, centre.Y + (float)Math.Sin(angle) * ry));
		}
		return points;
	}

	/// <summary>
	/// Samples a quadratic Bézier from from to to, pulled toward toward; steps segments give steps
	/// + 1 points, and t 0.5 lands at a quarter of from plus half of toward plus a quarter of to.
	/// </summary>
	private static List<(float X, float Y)> Curve((float X, float Y) from, (float X, float Y) toward, (float X, float Y) to, int steps = 10)
	{
		List<(float, float)> points = new List<(float, float)>(steps + 1);
		for (int i = 0; i <= steps; i++)
		{
			float t = (float)i / steps;
			float rest = 1f - t;
			points.Add((rest * rest * from.X + 2f * rest * t * toward.X + t * t * to.X, rest * rest * from.Y + 2f * rest * t * toward.Y + t * t * to.Y));
		}
		return points;
	}

	/// <summary>
	/// angle is in radians, measured with y growing downward as in SVG.
	/// </summary>
	private static (float X, float Y) Polar((float X, float Y) centre, float radius, double angle)
	{
		return (centre.X + (float)Math.Cos(angle) * radius, centre.Y + (float)Math.Sin(angle) * radius);
	}

	/// <summary>
	/// 32-bit FNV-1a over UTF-16 code units: each char is XORed in, then the hash is multiplied by
	/// the FNV prime, wrapping modulo 2^32 in the default unchecked context. It feeds DoodleFor and
	/// Doodle's seed, so a given signer's doodle is stable.
	/// </summary>
	internal static uint Hash(string text)
	{
		uint hash = 2166136261u;
		foreach (char c in text)
		{
			hash = (hash ^ c) * 16777619u;
		}
		return hash;
	}

	/// <summary>
	/// The viewBox equals width and height, so user units match the requested size; every method
	/// that calls this must finish with Close to balance the root element.
	/// </summary>
	private static StringBuilder Open(float width, float height)
	{
		return new StringBuilder(F($"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\" viewBox=\"0 0 {width} {height}\">"));
	}

	private static string Close(StringBuilder svg)
	{
		// Appends the closing tag and returns the finished document; the builder is not reused
		// afterwards.
		return svg.Append("</svg>").ToString();
	}

	/// <summary>
	/// Uniform float in [min, max); reversed bounds still work and give a value in (max, min].
	/// </summary>
	private static float Next(Random random, float min, float max)
	{
		return min + (float)random.NextDouble() * (max - min);
	}

	/// <summary>
	/// Formats every interpolated number with the invariant culture so decimals use dots; under a
	/// comma-decimal locale the path and attribute values would otherwise be malformed.
	/// </summary>
	private static string F(FormattableString text)
	{
		return text.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Recomputed on every read from the current paper colour mixed with white.
	/// </summary>
	public static Ink PrintWhite => Paper.Mix(new Ink(1f, 1f, 1f, 1f), 0.78f);

	/// <summary>
	/// Print with a deckled edge: the outline drawn once offset 1.6 down-right in a darker paper
	/// tone as a shadow, then in PrintWhite with a thin stroke. The outline is 1.6 smaller than the
	/// box so the offset shadow still fits.
	/// </summary>
	public static string Print(float width, float height)
	{
		StringBuilder svg = Open(width, height);
		float innerWidth = width - 1.6f;
		float innerHeight = height - 1.6f;
		string edge = Deckle(0f, 0f, innerWidth, innerHeight);
		svg.Append(F($"<path transform=\"translate({1.6f} {1.6f})\" d=\"{edge}\" fill=\"{Paper.Mix(PaperDrawing.InkBlack, 0.22f).Hex}\"/>"));
		svg.Append(F($"<path d=\"{edge}\" fill=\"{PrintWhite.Hex}\" stroke=\"{Paper.Mix(PaperDrawing.InkBlack, 0.3f).Hex}\" stroke-width=\"0.8\"/>"));
		return Close(svg);
	}

	/// <summary>
	/// Four black right triangles with 19-unit legs, each with a lighter diagonal crease; dx and dy
	/// flip the legs inward from their corner.
	/// </summary>
	public static string PhotoCorners(float width, float height)
	{
		StringBuilder svg = Open(width, height);
		string ink = PaperDrawing.InkBlack.Hex;
		string crease = Paper.Mix(PaperDrawing.InkBlack, 0.55f).Hex;
		foreach (var corner in new List<(float, float, float, float)>
		{
			(0f, 0f, 1f, 1f),
			(width, 0f, -1f, 1f),
			(0f, height, 1f, -1f),
			(width, height, -1f, -1f)
		})
		{
			// Each tuple is a corner position followed by the inward direction on x and on y.
			var (x, y, dx, dy) = corner;
			svg.Append(F($"<path d=\"M{x} {y}L{x + dx * 19f} {y}L{x} {y + dy * 19f}Z\" fill=\"{ink}\" stroke=\"{ink}\" stroke-width=\"1\" stroke-linejoin=\"round\"/>"));
			svg.Append(F($"<path d=\"M{x + dx * 17.5f} {y + dy * 1.2f}L{x + dx * 1.2f} {y + dy * 17.5f}\" stroke=\"{crease}\" stroke-width=\"1.4\" stroke-linecap=\"round\"/>"));
		}
		return Close(svg);
	}

	/// <summary>
	/// The wire is one path: up the inner leg, a small arc, up the right side, a large arc across
	/// the top, then down the outer left. It is stroked twice, wide in black and then half as wide
	/// in light grey, giving an outlined wire.
	/// </summary>
	public static string PaperClip(float width, float height)
	{
		StringBuilder svg = Open(width, height);
		float w = width;
		float h = height;
		float outer = w * 0.42f;
		float inner = w * 0.27f;
		float mid = w / 2f;
		string path = F($"M{mid - inner * 0.1f} {h * 0.32f}L{mid - inner * 0.1f} {h - inner - 3f}A{inner} {inner} 0 0 0 {mid + inner * 1.1f} {h - inner - 3f}L{mid + inner * 1.1f} {outer + 2f}A{outer} {outer} 0 0 0 {mid - outer} {outer + 2f}L{mid - outer} {h - outer * 0.9f}");
		svg.Append(F($"<path d=\"{path}\" fill=\"none\" stroke=\"{PaperDrawing.InkBlack.Hex}\" stroke-width=\"{w * 0.2f}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>"));
		svg.Append(F($"<path d=\"{path}\" fill=\"none\" stroke=\"{new Ink(0.72f, 0.75f, 0.79f, 1f).Hex}\" stroke-width=\"{w * 0.1f}\" stroke-linecap=\"round\" stroke-linejoin=\"round\"/>"));
		return Close(svg);
	}

	/// <summary>
	/// Closed outline of a rectangle whose sides are chains of quadratic scallops about 4.2 units
	/// long; nx, ny are each side's inward normal, and every control point is pulled 0.9 along it
	/// so the edge dips between points. A 100-unit side gives round(23.8) = 24 scallops.
	/// </summary>
	private static string Deckle(float x, float y, float width, float height)
	{
		StringBuilder path = new StringBuilder(F($"M{x} {y}"));
		void side(float fromX, float fromY, float toX, float toY, float nx, float ny)
		{
			float length = (float)Math.Sqrt((toX - fromX) * (toX - fromX) + (toY - fromY) * (toY - fromY));
			int count = Math.Max(1, (int)Math.Round(length / 4.2f));
			for (int i = 1; i <= count; i++)
			{
				float mid = (i - 0.5f) / count;
				float end = (float)i / count;
				float controlX = fromX + (toX - fromX) * mid + nx * 0.9f;
				float controlY = fromY + (toY - fromY) * mid + ny * 0.9f;
				path.Append(F($"Q{controlX} {controlY} {fromX + (toX - fromX) * end} {fromY + (toY - fromY) * end}"));
			}
		}
		side(x, y, x + width, y, 0f, 1f);
		side(x + width, y, x + width, y + height, -1f, 0f);
		side(x + width, y + height, x, y + height, 0f, -1f);
		side(x, y + height, x, y, 1f, 0f);
		path.Append('Z');
		return path.ToString();
	}

	/// <summary>
	/// Recomputed on every read from the current paper colour mixed with PassportBlue.
	/// </summary>
	public static Ink PrintBlue => Paper.Mix(PaperDrawing.PassportBlue, 0.85f);

	/// <summary>
	/// Vertical 1.2-wide rules centred on each x in at; values at or beyond 0 and width are
	/// dropped, and repeated values draw on top of each other.
	/// </summary>
	public static string ColumnRules(float width, float height, IReadOnlyList<float> at)
	{
		StringBuilder svg = Open(width, height);
		string rule = Paper.Mix(PaperDrawing.PassportBlue, 0.5f).Hex;
		foreach (float x in at)
		{
			if (x > 0f && x < width)
			{
				svg.Append(F($"<rect x=\"{x - 0.6f}\" y=\"0\" width=\"1.2\" height=\"{height}\" fill=\"{rule}\"/>"));
			}
		}
		return Close(svg);
	}

	/// <summary>
	/// A thick bar over the top 45% and a thin one over the bottom 25%, leaving a 30% gap between
	/// them.
	/// </summary>
	public static string HeadingRule(float width, float height)
	{
		StringBuilder svg = Open(width, height);
		string hex = PrintBlue.Hex;
		svg.Append(F($"<rect x=\"0\" y=\"0\" width=\"{width}\" height=\"{height * 0.45f}\" fill=\"{hex}\"/>"));
		svg.Append(F($"<rect x=\"0\" y=\"{height * 0.75f}\" width=\"{width}\" height=\"{height * 0.25f}\" fill=\"{hex}\"/>"));
		return Close(svg);
	}

	public static readonly Ink StampBlue = new Ink(0.16f, 0.27f, 0.6f, 1f);

	public static readonly Ink StampViolet = new Ink(0.43f, 0.2f, 0.54f, 1f);

	/// <summary>
	/// Computed once when the class initialises, from PaperDrawing.Paper at that moment, unlike the
	/// Paper property which is read each time; EmbossLight below behaves the same.
	/// </summary>
	public static readonly Ink EmbossShade = PaperDrawing.Paper.Mix(PaperDrawing.InkBlack, 0.32f);

	public static readonly Ink EmbossLight = PaperDrawing.Paper.Mix(new Ink(1f, 1f, 1f, 1f), 0.75f);

	/// <summary>
	/// Fixed geometry per stamp shape; Seal and Embossed read RingX as the ring's centre x and Ring
	/// as the ring's size limit. Duplex repeats DateRing's values except the first, 172 instead of
	/// 92, and shapes not listed get a layout that is zero apart from its second value.
	/// </summary>
	public static StampLayout LayoutOf(StampShape shape)
	{
		return shape switch
		{
			StampShape.DateRing => new StampLayout(92f, 92f, 46f, 92f, 33f, 56f), 
			StampShape.DoubleRing => new StampLayout(98f, 98f, 49f, 98f, 39f, 50f), 
			StampShape.Duplex => new StampLayout(172f, 92f, 46f, 92f, 33f, 56f), 
			StampShape.MuteOval => new StampLayout(136f, 76f, 68f, 0f, 0f, 92f), 
			StampShape.Target => new StampLayout(94f, 94f, 47f, 94f, 0f, 84f), 
			StampShape.Star => new StampLayout(94f, 94f, 47f, 94f, 0f, 84f), 
			StampShape.Inspection => new StampLayout(98f, 98f, 49f, 98f, 37f, 54f), 
			StampShape.Notary => new StampLayout(104f, 104f, 52f, 104f, 37f, 54f), 
			_ => new StampLayout(0f, 56f, 0f, 0f, 0f, 0f), 
		};
	}

	/// <summary>
	/// Dispatch for every stamp shape. Bandeau goes to Stamp or StampInked, and Notary to Embossed,
	/// which ignores ink and seed; the rest are drawn here around a ring at RingX, then frayed and
	/// worn.
	/// </summary>
	public static string Seal(StampShape shape, float width, float height, Ink ink, bool inked, int seed = 5)
	{
		if (shape == StampShape.Bandeau)
		{
			if (!inked)
			{
				return Stamp(width, height, seed, ink);
			}
			return StampInked(width, height, seed, ink);
		}
		if (shape == StampShape.Notary)
		{
			return Embossed(width, height, inked);
		}
		StringBuilder svg = Open(width, height);
		string line = ink.Hex;
		string paper = Paper.Hex;
		StampLayout layout = LayoutOf(shape);
		float cx = layout.RingX;
		float cy = height / 2f;
		// Half the smaller of the layout ring and the actual height, minus 2 for the stroke, so a
		// short image still gets a ring that fits.
		float r = Math.Min(layout.Ring, height) / 2f - 2f;
		switch (shape)
		{
		case StampShape.DateRing:
			Disc(svg, cx, cy, r, 3f, ink, inked, seed);
			break;
		case StampShape.DoubleRing:
			Disc(svg, cx, cy, r, 2.6f, ink, inked, seed);
			// Inner rings and bands use paper colour when inked so they read as gaps cut through
			// the solid disc, and ink otherwise; the later cases follow the same swap.
			Ring(svg, cx, cy, r - 19f, 1.6f, inked ? paper : line);
			break;
		case StampShape.Duplex:
			Disc(svg, cx, cy, r, 3f, ink, inked, seed);
			// The bars run from 7 units past the ring's right edge to 2 before the image's right
			// edge.
			KillerBars(svg, cx + r + 7f, width - 2f, height, line);
			break;
		case StampShape.MuteOval:
		{
			float rx = width / 2f - 2f;
			float ry = height / 2f - 2f;
			if (inked)
			{
				svg.Append(F($"<ellipse cx=\"{cx}\" cy=\"{cy}\" rx=\"{rx - 1.1f}\" ry=\"{ry - 1.1f}\" fill=\"{Body(ink)}\" stroke=\"{line}\" stroke-width=\"2.2\"/>"));
				// Mottling stays inside the ellipse shrunk by 4 on each axis: (dx/(rx−4))² +
				// (dy/(ry−4))² < 1.
				Pressure(svg, cx - rx, cy - ry, rx * 2f, ry * 2f, (float x, float y) => Square((x - cx) / (rx - 4f)) + Square((y - cy) / (ry - 4f)) < 1f, ink, seed);
			}
			else
			{
				svg.Append(F($"<ellipse cx=\"{cx}\" cy=\"{cy}\" rx=\"{rx - 1.5f}\" ry=\"{ry - 1.5f}\" fill=\"none\" stroke=\"{line}\" stroke-width=\"3\"/>"));
			}
			svg.Append(F($"<ellipse cx=\"{cx}\" cy=\"{cy}\" rx=\"{rx - 9f}\" ry=\"{ry - 9f}\" fill=\"none\" stroke=\"{(inked ? paper : line)}\" stroke-width=\"1.6\"/>"));
			break;
		}
		case StampShape.Target:
			Disc(svg, cx, cy, r, 3f, ink, inked, seed);
			// Three concentric rings 10 apart inside the rim.
			for (int j = 1; j <= 3; j++)
			{
				Ring(svg, cx, cy, r - j * 10f, 3f, inked ? paper : line);
			}
			// Band comes after the rings so its strip crosses them; inked swaps its fill and rule
			// colours.
			Band(svg, cx, cy, r, inked ? line : paper, inked ? paper : line);
			break;
		case StampShape.Star:
		{
			Disc(svg, cx, cy, r, 3f, ink, inked, seed);
			StringBuilder star = new StringBuilder();
			for (int k = 0; k < 10; k++)
			{
				// Ten vertices alternating between r − 6 and 42% of that, starting straight up at
				// −π/2 in π/5 steps, make a five-pointed star.
				double angle = -Math.PI / 2.0 + k * Math.PI / 5.0;
				float reach = ((k % 2 == 0) ? (r - 6f) : ((r - 6f) * 0.42f));
				star.Append(F($"{((k == 0) ? "M" : "L")}{cx + (float)Math.Cos(angle) * reach} {cy + (float)Math.Sin(angle) * reach}"));
			}
			svg.Append(F($"<path d=\"{star}Z\" fill=\"{(inked ? paper : line)}\"/>"));
			Band(svg, cx, cy, r, inked ? line : paper, inked ? paper : line);
			break;
		}
		case StampShape.Inspection:
			Disc(svg, cx, cy, r, 4.4f, ink, inked, seed);
			Ring(svg, cx, cy, r - 21f, 1.6f, inked ? paper : line);
			break;
		}
		// MuteOval frays its ellipse with the unshrunk radii; every other shape frays the ring at
		// radius r.
		if (shape == StampShape.MuteOval)
		{
			FrayEllipse(svg, cx, cy, width / 2f - 2f, height / 2f - 2f, line, seed);
		}
		else
		{
			FrayCircle(svg, cx, cy, r, line, seed);
		}
		// Inked impressions pass 60 flecks (180 attempts in Wear) and uninked ones 80 (240).
		Wear(svg, width, height, seed, inked ? 60 : 80);
		return Close(svg);
	}

	/// <summary>
	/// Solid version of Stamp: a filled rounded rect in the Body tone, mottling away from the
	/// corners and the top and bottom 4 units, the inner frame cut in paper colour, frayed edges,
	/// and wear scaled by the perimeter at (width + height)/4 flecks.
	/// </summary>
	private static string StampInked(float width, float height, int seed, Ink ink)
	{
		StringBuilder svg = Open(width, height);
		float stroke = Math.Max(2f, height * 0.07f);
		float radius = height * 0.18f;
		float corner = radius + stroke / 2f;
		svg.Append(F($"<rect x=\"1.1\" y=\"1.1\" width=\"{width - 2.2f}\" height=\"{height - 2.2f}\" rx=\"{corner - 1.1f}\" fill=\"{Body(ink)}\" stroke=\"{ink.Hex}\" stroke-width=\"2.2\"/>"));
		Pressure(svg, 0f, 0f, width, height, (float x, float y) => x > corner * 0.6f && x < width - corner * 0.6f && y > 4f && y < height - 4f, ink, seed);
		float inset = stroke * 2.2f;
		svg.Append(F($"<rect x=\"{inset}\" y=\"{inset}\" width=\"{width - 2f * inset}\" height=\"{height - 2f * inset}\" rx=\"{Math.Max(1f, radius - inset / 2f)}\" fill=\"none\" stroke=\"{Paper.Hex}\" stroke-width=\"{stroke * 0.45f}\"/>"));
		FrayBox(svg, width, height, corner, ink.Hex, seed);
		Wear(svg, width, height, seed, (int)((width + height) / 4f));
		return Close(svg);
	}

	/// <summary>
	/// Seal without ink: a toothed rim and two rings drawn as a shadow copy shifted down-right by
	/// depth and a highlight copy shifted up-left by 0.8 depth, topped with thin paper-colour lines
	/// so the shapes look raised. deep raises depth from 0.85 to 1.5 and adds a faint band.
	/// </summary>
	private static string Embossed(float width, float height, bool deep)
	{
		StringBuilder svg = Open(width, height);
		StampLayout layout = LayoutOf(StampShape.Notary);
		float cx = layout.RingX;
		float cy = height / 2f;
		float r = Math.Min(layout.Ring, height) / 2f - 3f;
		float depth = (deep ? 1.5f : 0.85f);
		StringBuilder rim = new StringBuilder();
		// 88 vertices alternating r and r − 4 make 44 teeth; the step is π/44, so the loop covers
		// exactly one turn.
		for (int i = 0; i < 88; i++)
		{
			double angle = i * Math.PI / 44.0;
			float reach = ((i % 2 == 0) ? r : (r - 4f));
			rim.Append(F($"{((i == 0) ? "M" : "L")}{cx + (float)Math.Cos(angle) * reach} {cy + (float)Math.Sin(angle) * reach}"));
		}
		if (deep)
		{
			string bandColour = Paper.Mix(EmbossShade, 0.3f).Hex;
			// A 14-wide stroke centred at r − 15.5 covers r − 22.5 to r − 8.5, roughly between the
			// rings at r − 23 and r − 8.
			svg.Append(F($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r - 15.5f}\" fill=\"none\" stroke=\"{bandColour}\" stroke-width=\"14\"/>"));
		}
		foreach (var pass in new List<(float, Ink)>
		{
			(depth, EmbossShade),
			(-depth * 0.8f, EmbossLight)
		})
		{
			var (offset, ink) = pass;
			string hex = ink.Hex;
			svg.Append(F($"<path transform=\"translate({offset} {offset})\" d=\"{rim}Z\" fill=\"none\" stroke=\"{hex}\" stroke-width=\"1.7\" stroke-linejoin=\"round\"/>"));
			Ring(svg, cx + offset, cy + offset, r - 8f, 1.4f, hex);
			Ring(svg, cx + offset, cy + offset, r - 23f, 1.4f, hex);
		}
		svg.Append(F($"<path d=\"{rim}Z\" fill=\"none\" stroke=\"{Paper.Hex}\" stroke-width=\"0.9\" stroke-linejoin=\"round\"/>"));
		Ring(svg, cx, cy, r - 8f, 0.7f, Paper.Hex);
		Ring(svg, cx, cy, r - 23f, 0.7f, Paper.Hex);
		return Close(svg);
	}

	/// <summary>
	/// Eight 6.4-tall rounded bars stacked 3 units inside the top and bottom, each as wide as an
	/// ellipse through its row but at least 6.4, so the shortest become round dots. For height 92
	/// the pitch is 10.75 and the first bar at y 8.375 has rel −0.875, giving a reach of 0.48 of
	/// half.
	/// </summary>
	private static void KillerBars(StringBuilder svg, float left, float right, float height, string ink)
	{
		float half = (right - left) / 2f;
		float mid = (left + right) / 2f;
		float span = height - 6f;
		float pitch = span / 8f;
		for (int i = 0; i < 8; i++)
		{
			float y = 3f + pitch * (i + 0.5f);
			float rel = (y - height / 2f) / (span / 2f);
			float reach = Math.Max(6.4f, half * (float)Math.Sqrt(Math.Max(0f, 1f - rel * rel)));
			svg.Append(F($"<rect x=\"{mid - reach}\" y=\"{y - 3.2f}\" width=\"{reach * 2f}\" height=\"6.4\" rx=\"3.2\" fill=\"{ink}\"/>"));
		}
	}

	/// <summary>
	/// Inked: a Body-tone disc with a 2.2 ink edge, mottling inside r − 4 and a thin paper ring
	/// just inside where the stroke would end. Uninked: a ring centred at r − stroke/2 so its outer
	/// edge lies exactly at r.
	/// </summary>
	private static void Disc(StringBuilder svg, float cx, float cy, float r, float stroke, Ink ink, bool inked, int seed)
	{
		if (inked)
		{
			svg.Append(F($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r - 1.1f}\" fill=\"{Body(ink)}\" stroke=\"{ink.Hex}\" stroke-width=\"2.2\"/>"));
			Pressure(svg, cx - r, cy - r, r * 2f, r * 2f, (float x, float y) => Square(x - cx) + Square(y - cy) < Square(r - 4f), ink, seed);
			Ring(svg, cx, cy, r - stroke - 1.6f, 1f, Paper.Hex);
		}
		else
		{
			Ring(svg, cx, cy, r - stroke / 2f, stroke, ink.Hex);
		}
	}

	/// <summary>
	/// Ink mixed with paper by 0.14, shared by every solid stamp body in this class.
	/// </summary>
	private static string Body(Ink ink)
	{
		return ink.Mix(Paper, 0.14f).Hex;
	}

	/// <summary>
	/// Scatters lighter blots over a box: about one attempt per 30 square units (80 by 80 gives
	/// 213), kept where noise at 1/8 scale is at most 0.3 and inside accepts the point. The Random
	/// is seeded seed×31 + 7, unlike Wear's, which uses seed directly.
	/// </summary>
	private static void Pressure(StringBuilder svg, float x0, float y0, float width, float height, Func<float, float, bool> inside, Ink ink, int seed)
	{
		Random random = new Random(seed * 31 + 7);
		string colour = ink.Mix(Paper, 0.32f).Hex;
		int count = (int)(width * height / 30f);
		for (int i = 0; i < count; i++)
		{
			float x = x0 + Next(random, 0f, width);
			float y = y0 + Next(random, 0f, height);
			if (!(InkDrying.Noise(x / 8f, y / 8f, seed + 101) > 0.3f) && inside(x, y))
			{
				Blot(svg, random, x, y, Next(random, 1.4f, 3f), colour);
			}
		}
	}

	private static void Ring(StringBuilder svg, float cx, float cy, float r, float stroke, string colour)
	{
		svg.Append(F($"<circle cx=\"{cx}\" cy=\"{cy}\" r=\"{r}\" fill=\"none\" stroke=\"{colour}\" stroke-width=\"{stroke}\"/>"));
	}

	/// <summary>
	/// A 26-tall strip across the ring, 2 narrower than r on each side, with 1.6 rules along its
	/// top and bottom edges.
	/// </summary>
	private static void Band(StringBuilder svg, float cx, float cy, float r, string fill, string rule)
	{
		float half = r - 2f;
		svg.Append(F($"<rect x=\"{cx - half}\" y=\"{cy - 13f}\" width=\"{half * 2f}\" height=\"26\" fill=\"{fill}\"/>"));
		svg.Append(F($"<rect x=\"{cx - half}\" y=\"{cy - 13f}\" width=\"{half * 2f}\" height=\"1.6\" fill=\"{rule}\"/>"));
		svg.Append(F($"<rect x=\"{cx - half}\" y=\"{cy + 13f - 1.6f}\" width=\"{half * 2f}\" height=\"1.6\" fill=\"{rule}\"/>"));
	}

	/// <summary>
	/// Knocks paper-colour blots into the image: flecks × 3 attempts, kept where noise at 1/11
	/// scale is at most 0.42, with size growing as noise falls (0.6–1.0 plus 3.2 per unit below
	/// 0.42), so worn patches cluster.
	/// </summary>
	private static void Wear(StringBuilder svg, float width, float height, int seed, int flecks)
	{
		Random random = new Random(seed);
		string colour = Paper.Hex;
		int count = flecks * 3;
		for (int i = 0; i < count; i++)
		{
			float x = Next(random, 0f, width);
			float y = Next(random, 0f, height);
			float noise = InkDrying.Noise(x / 11f, y / 11f, seed);
			if (!(noise > 0.42f))
			{
				Blot(svg, random, x, y, Next(random, 0.6f, 1f) + (0.42f - noise) * 3.2f, colour);
			}
		}
	}

	/// <summary>
	/// Irregular hexagon: six vertices at even angles from a random turn, each at 55–115% of
	/// size/2, with y squashed to 80%.
	/// </summary>
	private static void Blot(StringBuilder svg, Random hand, float x, float y, float size, string colour)
	{
		StringBuilder path = new StringBuilder();
		double turn = Next(hand, 0f, (float)Math.PI);
		for (int i = 0; i < 6; i++)
		{
			double angle = turn + i * 2.0 * Math.PI / 6.0;
			float reach = size * 0.5f * Next(hand, 0.55f, 1.15f);
			path.Append(F($"{((i == 0) ? "M" : "L")}{x + (float)Math.Cos(angle) * reach} {y + (float)Math.Sin(angle) * reach * 0.8f}"));
		}
		svg.Append(F($"<path d=\"{path}Z\" fill=\"{colour}\"/>"));
	}

	/// <summary>
	/// Roughens an outline. at maps t in [0, 1) to a point and its outward unit normal; count
	/// samples (length/2.4, at least 12) are spread evenly with up to 0.8 slot of jitter. Noise
	/// above 0.6 adds an ink blot just outside, noise below 0.32 bites a paper blot just inside,
	/// and values between leave the edge alone.
	/// </summary>
	internal static void Fray(StringBuilder svg, float length, Func<float, (float X, float Y, float NormalX, float NormalY)> at, string ink, int seed)
	{
		Random random = new Random(seed * 17 + 3);
		string paper = Paper.Hex;
		int count = Math.Max(12, (int)(length / 2.4f));
		for (int i = 0; i < count; i++)
		{
			var (x, y, nx, ny) = at((i + Next(random, 0f, 0.8f)) / count);
			float noise = InkDrying.Noise(x / 6f, y / 6f, seed + 211);
			if (noise > 0.6f)
			{
				float outward = Next(random, 0.2f, 0.9f);
				Blot(svg, random, x + nx * outward, y + ny * outward, Next(random, 1.1f, 2f) + (noise - 0.6f) * 3f, ink);
			}
			else if (noise < 0.32f)
			{
				float inward = Next(random, 0f, 0.7f);
				Blot(svg, random, x - nx * inward, y - ny * inward, Next(random, 1f, 1.9f) + (0.32f - noise) * 4f, paper);
			}
		}
	}

	/// <summary>
	/// Uses the circumference as length and the radial direction as the normal, starting at angle 0
	/// on the right.
	/// </summary>
	internal static void FrayCircle(StringBuilder svg, float cx, float cy, float r, string ink, int seed)
	{
		Fray(svg, (float)Math.PI * 2f * r, delegate(float t)
		{
			double angle = t * 2.0 * Math.PI;
			float cos = (float)Math.Cos(angle);
			float sin = (float)Math.Sin(angle);
			return (cx + cos * r, cy + sin * r, cos, sin);
		}, ink, seed);
	}

	/// <summary>
	/// The normal is the ellipse gradient (cos/rx, sin/ry) normalised, which points outward; π(rx +
	/// ry) approximates the perimeter for the sample count.
	/// </summary>
	private static void FrayEllipse(StringBuilder svg, float cx, float cy, float rx, float ry, string ink, int seed)
	{
		Fray(svg, (float)Math.PI * (rx + ry), delegate(float t)
		{
			double angle = t * 2.0 * Math.PI;
			float cos = (float)Math.Cos(angle);
			float sin = (float)Math.Sin(angle);
			float nx = cos / rx;
			float ny = sin / ry;
			float length = (float)Math.Sqrt(nx * nx + ny * ny);
			return (cx + cos * rx, cy + sin * ry, nx / length, ny / length);
		}, ink, seed);
	}

	/// <summary>
	/// Walks the rounded-rect perimeter clockwise from the end of the top-left arc: top edge,
	/// top-right arc, right edge, bottom-right arc, bottom, bottom-left, left, top-left, returning
	/// outward normals throughout. corner is first clamped to half the shorter side so the straight
	/// lengths never go negative.
	/// </summary>
	internal static void FrayBox(StringBuilder svg, float width, float height, float corner, string ink, int seed)
	{
		corner = Math.Min(corner, Math.Min(width, height) / 2f);
		float across = width - 2f * corner;
		float down = height - 2f * corner;
		float arc = (float)Math.PI * corner / 2f;
		float length = 2f * (across + down) + 4f * arc;
		Fray(svg, length, delegate(float t)
		{
			// Example: width 100, height 40, corner 10 gives across 80, down 20, arc ≈ 15.71 and
			// length ≈ 262.8; t 0.4 is along 105.1, past the top (80) and the arc, 9.4 into the
			// right edge, at (100, 19.4).
			float along = t * length;
			float quarter = (float)Math.PI / 2f;
			if (along < across)
			{
				return (corner + along, 0f, 0f, -1f);
			}
			along -= across;
			if (along < arc)
			{
				return Corner(width - corner, corner, -quarter, along);
			}
			along -= arc;
			if (along < down)
			{
				return (width, corner + along, 1f, 0f);
			}
			along -= down;
			if (along < arc)
			{
				return Corner(width - corner, height - corner, 0f, along);
			}
			along -= arc;
			if (along < across)
			{
				return (width - corner - along, height, 0f, 1f);
			}
			along -= across;
			if (along < arc)
			{
				return Corner(corner, height - corner, quarter, along);
			}
			along -= arc;
			if (along < down)
			{
				return (0f, height - corner - along, -1f, 0f);
			}
			along -= down;
			return Corner(corner, corner, (float)Math.PI, along);
		}, ink, seed);
		(float, float, float, float) Corner(float cx, float cy, float start, float by)
		{
			double angle = start + by / Math.Max(0.001f, corner);
			float cos = (float)Math.Cos(angle);
			float sin = (float)Math.Sin(angle);
			return (cx + cos * corner, cy + sin * corner, cos, sin);
		}
	}

	private static float Square(float value)
	{
		return value * value;
	}
}
