namespace BetterCoop.Ui.Paper;

using System.Collections.Generic;
using BetterCoop.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A single-line label that rolls one word off and another on rather than cutting between them.
/// </summary>
internal sealed class SlidingText : MonoBehaviour {
    /// <summary>
    /// A change takes 0.2 seconds of unscaled time, so it still plays while the game is paused or
    /// slowed.
    /// </summary>
    private const float Seconds = 0.2f;
    private const float Distance = 22f;

    private TMP_Text now, was;
    /// <summary>
    /// A progress of 1 means at rest, and LateUpdate does nothing until Set starts a new change.
    /// </summary>
    private float progress = 1f;
    private int direction = 1;

    public TMP_Text Text => now;

    public static SlidingText Add(RectTransform holder, TMP_Text template, float size, Color color) {
        var sliding = holder.gameObject.AddComponent<SlidingText>();
        sliding.was = Line(holder, "Was", template, size, color);
        sliding.now = Line(holder, "Now", template, size, color);
        // The outgoing line starts hidden because nothing has been shown yet.
        sliding.was.alpha = 0f;
        return sliding;
    }

    public void Set(string value, int towards) {
        // Setting the same word again returns early, so calling this every frame never restarts
        // the slide.
        if (now.text == value) return;
        // Nothing to slide out of the first time, so the line appears where it belongs rather than
        // sweeping in from rest.
        if (string.IsNullOrEmpty(now.text)) { now.text = value; return; }
        was.text = now.text;
        now.text = value;
        // A zero direction counts as positive, the same as 1.
        direction = towards >= 0 ? 1 : -1;
        progress = 0f;
        // Posing at once keeps the finished positions from showing for one frame before the slide
        // begins.
        Pose();
    }

    private static TMP_Text Line(RectTransform holder, string name, TMP_Text template, float size, Color color) {
        var rect = PaperList.NewRect(name, holder);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var text = PaperText.Make(rect.gameObject, template, size, TextAlignmentOptions.Midline);
        PaperText.Fit(text, size * 0.6f);
        text.color = color;
        return text;
    }

    private void LateUpdate() {
        if (progress >= 1f) return;
        // Each frame adds its share of the 0.2 seconds: at 60 frames a second that is about 0.083,
        // so a change takes about 12 frames.
        progress = Mathf.Min(1f, progress + Time.unscaledDeltaTime / Seconds);
        Pose();
    }

    private void Pose() {
        var eased = Easing.Out(progress);
        // With a direction of 1, the new line moves in from +22 to 0 while the old one leaves from
        // 0 to -22. A direction of -1 mirrors both.
        now.rectTransform.anchoredPosition = new Vector2(direction * Distance * (1f - eased), 0f);
        now.alpha = eased;
        was.rectTransform.anchoredPosition = new Vector2(-direction * Distance * eased, 0f);
        was.alpha = 1f - eased;
    }
}

/// <summary>
/// Glides a panel into its place from a given point, or fades it in when no point is given.
/// </summary>
internal sealed class Glide : MonoBehaviour {
    private const float Seconds = 0.42f;

    private Vector2 start;
    // The panel's own place, where the glide ends.
    private Vector2 home;
    private CanvasGroup fade;
    private float progress = 1f;

    /// <param name="from">Where in world space the panel should come from.</param>
    public static void Start(RectTransform rect, Vector3? from) {
        // An existing Glide is reused, so starting again replaces the running glide instead of
        // adding a second one.
        var glide = rect.TryGetComponent(out Glide running) ? running : rect.gameObject.AddComponent<Glide>();
        // A glide from rest ends where the panel stands; one still running keeps its place.
        if (glide.progress >= 1f) glide.home = rect.anchoredPosition;
        // The offset from the panel's place to the origin is measured in the parent's local space.
        // Without a RectTransform parent the start is zero, so the panel does not move.
        glide.start = from is { } origin && rect.parent is RectTransform parent
            ? (Vector2)parent.InverseTransformPoint(origin) - (Vector2)parent.InverseTransformPoint(rect.position)
              + rect.anchoredPosition - glide.home
            : Vector2.zero;
        // A CanvasGroup fade is used only when there is no origin. A glide from a point leaves the
        // alpha as it is.
        glide.fade = from is null
            ? rect.TryGetComponent(out CanvasGroup group) ? group : rect.gameObject.AddComponent<CanvasGroup>()
            : null;
        glide.progress = 0f;
        glide.Pose();
    }

    private void LateUpdate() {
        progress = Mathf.Min(1f, progress + Time.unscaledDeltaTime / Seconds);
        Pose();
        if (progress >= 1f) enabled = false;
    }

    private void Pose() {
        ((RectTransform)transform).anchoredPosition = home + start * (1f - Easing.InOut(progress));
        if (fade != null) fade.alpha = Easing.Out(progress);
        // Posing at progress 0 turns the component back on, and reaching 1 turns it off until the
        // next start.
        enabled = progress < 1f;
    }
}

/// <summary>
/// A stamp's face in two layers: the outline and the solid ink, which is revealed as the face is struck.
/// </summary>
internal abstract class StampFace {
    protected StampFace(Ink ink) { Ink = ink; }

    public Ink Ink { get; private set; }

    /// <summary>Builds this face under the given holder.</summary>
    public abstract void Build(RectTransform holder, TMP_Text template);

    /// <summary>Shows the given word on the face.</summary>
    public abstract void Show(string word);

    /// <summary>Changes the ink and redraws the face.</summary>
    public void Recolour(Ink ink) {
        Ink = ink;
        // The views are null until Impression has run, so the ink may be changed before the face
        // is built.
        outline?.Redraw();
        solid?.Redraw();
        Paint();
    }

    /// <summary>How much of the face has been inked.</summary>
    public void Strike(float amount, int seed = 1) {
        amount = Mathf.Clamp01(amount);
        // Nothing is repainted unless the amount or the pattern has changed.
        if (Mathf.Approximately(amount, inked) && seed == pattern) return;
        inked = amount;
        pattern = seed;
        Paint();
    }

    protected void Impression(RectTransform mark,
        System.Func<Vector2, bool, string> draw) {
        // The outline and the solid ink come from the same drawing function, told apart by its
        // flag.
        outline = VectorView.Add(mark, s => draw(s, false), Color.clear, false);
        var block = PaperList.NewRect("Inked", mark);
        block.anchorMin = Vector2.zero; block.anchorMax = Vector2.one;
        block.offsetMin = block.offsetMax = Vector2.zero;
        solidInk = block.gameObject.AddComponent<CanvasGroup>();
        // The ink layer lies over the face, so it must not take clicks.
        solidInk.blocksRaycasts = false;
        solidInk.interactable = false;
        solid = VectorView.Add(block, s => draw(s, true), Color.clear, false);
        dry = block.gameObject.AddComponent<InkDry>();
        inkArea = block;
        Paint();
    }

    private RectTransform inkArea;

    private VectorView outline, solid;

    private CanvasGroup solidInk;
    private InkDry dry;

    private float inked;
    private int pattern = 1;

    protected List<TMP_Text> Words { get; } = new();

    protected virtual Color WordInk => ToColor(Ink);
    protected virtual Color WordStruck => ToColor(PaperDrawing.Paper);

    protected static Color ToColor(Ink ink) => new(ink.R, ink.G, ink.B, ink.A);

    protected void Paint() {
        // The solid layer is either fully shown or hidden. How much of it shows is left to InkDry
        // through Dried, which is 1 minus the inked amount.
        if (solidInk != null) solidInk.alpha = inked > 0f ? 1f : 0f;
        if (dry != null) { dry.Seed = pattern; dry.Dried = 1f - inked; }

        var ink = WordInk;
        var paper = WordStruck;
        // At 0 the words are in ink and at 1 they are paper-coloured, cut out of the solid ink.
        // Only the amounts in between are coloured letter by letter.
        var split = inked > 0f && inked < 1f && inkArea != null;
        foreach (var word in Words) {
            if (word == null) continue;
            if (!split) word.color = inked >= 1f ? paper : ink;
            else { word.color = ink; PaintLetters(word, ink, paper); }
        }
    }

    /// <summary>Colours each letter by whether the ink under its centre has been laid yet.</summary>
    private void PaintLetters(TMP_Text word, Color ink, Color paper) {
        // The mesh is rebuilt first so the glyph positions and colours are current before they are
        // overwritten.
        word.ForceMeshUpdate();
        var info = word.textInfo;
        var area = inkArea.rect;
        var left = 1f - inked;
        for (var i = 0; i < info.characterCount; i++) {
            var character = info.characterInfo[i];
            if (!character.isVisible) continue;
            var centre = (character.bottomLeft + character.topRight) * 0.5f;
            // The glyph's centre is moved from the word's space through world space into the ink
            // area's space, where InkDry.LeftAt measures.
            var point = (Vector2)inkArea.InverseTransformPoint(word.transform.TransformPoint(centre));
            var color = (Color32)Color.Lerp(ink, paper, InkDry.LeftAt(area, point, left, pattern));
            var colors = info.meshInfo[character.materialReferenceIndex].colors32;
            // Each character is a quad of four vertices, and all four get the same colour.
            for (var v = 0; v < 4; v++)
                colors[character.vertexIndex + v] = color;
        }
        // Only the colours are sent, so the glyph geometry is left as it is.
        word.UpdateVertexData(TMP_VertexDataUpdateFlags.Colors32);
    }
}

[UnityEngine.RequireComponent(typeof(TMPro.TMP_Text))]
internal sealed class Typewritten : UnityEngine.MonoBehaviour {
    public float Longest { get; set; } = 0.4f;

    /// <summary>How long the first text waits before typing in; negative shows it at once.</summary>
    public float FirstDelay { get; set; } = -1f;

    private TMPro.TMP_Text text;
    private string typed = string.Empty;
    /// <summary>
    /// Negative infinity means no typing is in progress, and every character is shown.
    /// </summary>
    private float startedAt = float.NegativeInfinity;
    private int shown = int.MaxValue;
    private bool first = true;

    public static Typewritten Add(TMPro.TMP_Text text, bool typeIn = false, float delay = 0f) {
        var component = text.gameObject.AddComponent<Typewritten>();
        component.FirstDelay = typeIn ? delay : -1f;
        return component;
    }

    /// <summary>
    /// The clack time is shared by all instances, so several labels typing at once make at most one
    /// key sound every 0.06 seconds.
    /// </summary>
    private static float lastClack = float.NegativeInfinity;
    private const float ClackSeconds = 0.06f;

    /// <summary>Begins again from the first character.</summary>
    public void TypeAgain() { typed = string.Empty; shown = 0; }

    private void Awake() => text = GetComponent<TMPro.TMP_Text>();

    /// <summary>
    /// The handler is added while the component is enabled and removed when it is disabled, so it
    /// is never added twice.
    /// </summary>
    private void OnEnable() => text.OnPreRenderText += Strike;
    private void OnDisable() => text.OnPreRenderText -= Strike;

    private void LateUpdate() {
        Follow();
        // The laid-out character count is used, with the string length as a fallback when there is
        // no text info yet.
        var total = text.textInfo?.characterCount ?? typed.Length;
        var want = startedAt == float.NegativeInfinity
            ? int.MaxValue
            : Core.Typewriter.Typed(Time.unscaledTime - startedAt, total, Longest);
        if (want == shown) return;
        // A key sounds only when more characters appear within the total. The jump to int.MaxValue
        // after typing makes no sound.
        if (want > shown && want <= total && Time.unscaledTime - lastClack >= ClackSeconds) {
            lastClack = Time.unscaledTime;
            PaperSounds.Play(PaperSounds.Kind.Key);
        }
        shown = want;
        // Rebuilding the mesh runs Strike with the new shown count.
        text.ForceMeshUpdate();
    }

    private void Follow() {
        var now = text.text ?? string.Empty;
        if (now == typed) return;
        // The first text is never treated this way. Later, when Ticks reports true, the new text
        // appears whole without typing.
        var unrelated = !first && Core.Typewriter.Ticks(typed, now);
        typed = now;
        if (unrelated) { startedAt = float.NegativeInfinity; shown = int.MaxValue; return; }
        var silent = first && FirstDelay < 0f;
        // Only the first text waits for FirstDelay. Later texts start typing at once.
        startedAt = silent ? float.NegativeInfinity : Time.unscaledTime + (first ? FirstDelay : 0f);
        first = false;
        shown = silent ? int.MaxValue : 0;
    }

    /// <summary>Offsets, tilts and fades each visible character as if struck, hiding those not yet typed.</summary>
    private void Strike(TMPro.TMP_TextInfo info) {
        // The text may change and render before LateUpdate, so the state is brought up to date
        // here as well.
        Follow();
        var size = text.fontSize;
        for (var i = 0; i < info.characterCount; i++) {
            var character = info.characterInfo[i];
            if (!character.isVisible) continue;
            var (sink, drift, tilt, strength) = Core.Typewriter.Strike(i, character.character);
            var vertex = character.vertexIndex;
            var vertices = info.meshInfo[character.materialReferenceIndex].vertices;
            var colors = info.meshInfo[character.materialReferenceIndex].colors32;
            // Vertices 0 and 2 are opposite corners of the quad, so their midpoint is the glyph's
            // centre.
            var centre = (vertices[vertex] + vertices[vertex + 2]) * 0.5f;
            var rotation = Quaternion.Euler(0f, 0f, tilt);
            // Drift and sink are scaled by the font size, so the effect keeps its proportion: a
            // sink of 0.05 at size 20 is 1 unit.
            var moved = new Vector3(drift * size, sink * size, 0f);
            for (var v = 0; v < 4; v++) {
                vertices[vertex + v] = centre + rotation * (vertices[vertex + v] - centre) + moved;
                var color = colors[vertex + v];
                // Characters not yet typed are made transparent rather than removed, so the line
                // keeps its layout while it types. A struck alpha of 255 with a strength of 0.9
                // becomes 229.
                color.a = i < shown ? (byte)(color.a * strength) : (byte)0;
                colors[vertex + v] = color;
            }
        }
    }
}
