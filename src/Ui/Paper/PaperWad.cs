/*
 * Turns the page picture into a lit, crumpling mesh that is thrown off the panel. Begin builds a
 * PaperCrumple grid, hides the points outside the rounded corners, and picks a random throw
 * direction, speed, gravity and spin. Each Update advances the age, moves the wad once the throw
 * has begun, and calls Shape, which crumples, shrinks, rotates and projects the points into
 * triangles; OnPopulateMesh then emits those triangles with fading alpha. Nothing moves until
 * Begin has run, the component owns the picture and destroys it with itself, and the object
 * removes itself when the flight ends.
 */
using System;
using System.Collections.Generic;
using BetterCoop.Core;
using UnityEngine;
using UnityEngine.UI;
using N = System.Numerics;

namespace BetterCoop.Ui.Paper;

/// The photograph of the page, crumpled into a pellet and thrown: the sheet folds up
/// over its first moments, then flies off in a shrinking, spinning arc and fades out.
internal sealed class PaperWad : MaskableGraphic
{
    /// <summary>
    /// Vertex indices below are row * Columns + column.
    /// </summary>
    private const int Columns = 21, Rows = 17;
    private static readonly N.Vector3 Light = new(-0.45f, 0.6f, -1f);

    private const float CrumpleSeconds = 1.3f;
    /// <summary>
    /// The throw starts before the crumple ends, so the last 0.15 seconds of folding happen in
    /// flight.
    /// </summary>
    private const float ThrowFrom = 1.15f;
    private const float FlySeconds = 1.1f;
    /// <summary>
    /// Scale at the end of the flight.
    /// </summary>
    private const float Smallest = 0.2f;

    private const float Focal = 1800f;
    private const float Corner = 26f;

    private Texture2D shot;
    private PaperCrumple crumple;
    private N.Vector3[] points;
    private float[] shown;
    private Vector2[] uvs;
    private readonly List<WadTriangle> triangles = new();
    private float age;

    // The throw: a shallow arc whose fall is pulled down, on a spin about a roughly
    // in-plane axis.
    private Vector2 place;
    private Vector2 velocity;
    private float gravity;
    private N.Vector3 spinAxis, wobbleAxis;
    private float spin;

    public override Texture mainTexture => shot != null ? shot : Graphic.s_WhiteTexture;

    public void Begin(Texture2D picture)
    {
        shot = picture;
        raycastTarget = false;
        PaperSounds.Play(PaperSounds.Kind.Crumple);
        // The texture has changed with the picture.
        SetMaterialDirty();

        Vector2 size = rectTransform.rect.size;
        // The random seed is drawn from 1 up to but not including int.MaxValue.
        int seed = UnityEngine.Random.Range(1, int.MaxValue);
        crumple = new PaperCrumple(size.x, size.y, Columns, Rows, seed);
        points = new N.Vector3[crumple.Count];
        shown = new float[crumple.Count];
        uvs = new Vector2[crumple.Count];

        for (var row = 0; row < Rows; row++)
            for (var column = 0; column < Columns; column++)
            {
                int index = row * Columns + column;
                N.Vector3 rest = crumple.Rest(column, row);
                // Column 0 gives u 0, column 20 gives u 1, and row 8 gives v 0.5.
                uvs[index] = new Vector2(column / (float)(Columns - 1),
                    row / (float)(Rows - 1));
                // Points outside the sheet's rounded corners are hidden.
                shown[index] = InsideCorners(rest, size) ? 1f : 0f;
            }

        // Launch angles run from about -63 to 243 degrees, so the wad never starts out heading
        // roughly straight down; 0.5 pi launches straight up.
        float angle = UnityEngine.Random.Range(-0.35f, 1.35f) * Mathf.PI;
        float speed = UnityEngine.Random.Range(700f, 1050f);
        velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed;
        gravity = UnityEngine.Random.Range(900f, 1300f);
        // The small x offset keeps the axis from being a zero vector before it is normalised.
        spinAxis = N.Vector3.Normalize(new N.Vector3(
            UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(-1f, 1f),
            UnityEngine.Random.Range(-0.4f, 0.4f)) + new N.Vector3(0.01f, 0f, 0f));
        spin = UnityEngine.Random.Range(4f, 7f) *
               (UnityEngine.Random.value < 0.5f ? -1f : 1f);
        wobbleAxis = N.Vector3.Normalize(new N.Vector3(UnityEngine.Random.Range(-1f, 1f),
            UnityEngine.Random.Range(-1f, 1f), 0.3f));
        Shape();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (shot != null) Destroy(shot);
    }

    // Whether a point lies inside the sheet with its corners rounded off.
    private static bool InsideCorners(N.Vector3 point, Vector2 size)
    {
        // With a 400 by 300 sheet, the point (190, 140) gives 16 and 16, and 512 is at most 676,
        // so it is shown; the point (200, 150) gives 26 and 26, and 1352 is over 676, so it is
        // hidden.
        float over = Mathf.Abs(point.X) - (size.x / 2f - Corner);
        float up = Mathf.Abs(point.Y) - (size.y / 2f - Corner);
        return over <= 0f || up <= 0f || over * over + up * up <= Corner * Corner;
    }

    private void Update()
    {
        if (crumple == null) return;

        float seconds = Time.unscaledDeltaTime;
        age += seconds;

        if (age > ThrowFrom)
        {
            // Gravity changes the velocity before the position moves; the position starts at the
            // rectangle's origin.
            velocity.y -= gravity * seconds;
            place += velocity * seconds;
        }
        Shape();

        // Gone at the end of its flight.
        if (age >= ThrowFrom + FlySeconds)
            Destroy(gameObject);
    }

    /// <summary>
    /// This fraction is 0 until the throw and 1 at its end; an age of 1.7 gives 0.5.
    /// </summary>
    private float Flown => Mathf.Clamp01((age - ThrowFrom) / FlySeconds);

    /// Crumples, shrinks, spins and places the sheet for its age.
    private void Shape()
    {
        float crumpling = Mathf.Clamp01(age / CrumpleSeconds);
        crumple.Shape(crumpling, points);

        // These are raw seconds, not a fraction: a spin of 5 over the whole 1.1 s flight turns 5.5
        // radians and pushes the wad 275 deep.
        float flown = Mathf.Max(0f, age - ThrowFrom);
        float shrink = Mathf.Lerp(1f, Smallest, Easing.Out(Flown));
        for (var i = 0; i < points.Length; i++)
            points[i] *= shrink;

        var rotation = N.Quaternion.CreateFromAxisAngle(spinAxis, spin * flown) *
            N.Quaternion.CreateFromAxisAngle(wobbleAxis, 0.7f * Easing.InOut(crumpling));
        var translation = new N.Vector3(place.x, place.y, flown * 250f);
        crumple.Triangles(points, rotation, translation, Focal, Light, triangles);
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        if (crumple == null) return;

        // Fades out over the flight.
        float fade = 1f - Easing.InOut(Flown);
        foreach (WadTriangle facet in triangles)
        {
            // A triangle takes the lowest visibility of its three corners, so any hidden corner
            // drops the whole triangle.
            float alpha = fade * Mathf.Min(shown[facet.A],
                Mathf.Min(shown[facet.B], shown[facet.C]));
            if (alpha <= 0f) continue;

            float light = facet.Light;
            // Back faces are tinted slightly less blue so the underside of the sheet reads apart
            // from the front.
            var colour = new Color(light, light, facet.Back ? light * 0.97f : light, alpha);
            int first = mesh.currentVertCount;
            mesh.AddVert(new Vector3(facet.SeenA.X, facet.SeenA.Y), colour, uvs[facet.A]);
            mesh.AddVert(new Vector3(facet.SeenB.X, facet.SeenB.Y), colour, uvs[facet.B]);
            mesh.AddVert(new Vector3(facet.SeenC.X, facet.SeenC.Y), colour, uvs[facet.C]);
            mesh.AddTriangle(first, first + 1, first + 2);
        }
    }
}
