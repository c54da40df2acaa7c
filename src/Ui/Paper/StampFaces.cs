/*
 * Builds three stamp faces on StampFace, plus RimLetters, which lays phrases round a seal's rim.
 * Each face's Build sizes its holder with a LayoutElement and creates a tilted rect. It passes
 * that rect to Impression with a drawing callback for the outline and solid ink, then adds its
 * word labels to Words and calls Paint so their colour matches the current strike. Show reads
 * fields that only Build sets, so Build must run first. SealFace and PostmarkFace each own a
 * RimLetters that rebuilds letter objects inside Words when the phrases change shape, and they
 * repaint only when it reports a rebuild.
 */
namespace BetterCoop.Ui.Paper;

using System;
using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Color = UnityEngine.Color;

/// <summary>
/// A slanted rubber stamp with a bold word struck on it.
/// </summary>
internal sealed class RubberFace : StampFace {
    /// <summary>
    /// With no ink given, the face uses FormDrawing.StampRed.
    /// </summary>
    public RubberFace()
        : this(FormDrawing.StampRed) { }

    public RubberFace(Ink ink)
        : base(ink) { }

    public override void Build(RectTransform holder, TMP_Text template) {
        var sizing = holder.gameObject.AddComponent<LayoutElement>();
        sizing.minHeight = sizing.preferredHeight = Height;
        sizing.flexibleWidth = 0f;

        var layout = holder.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(20, 20, 6, 6);
        layout.childControlWidth = layout.childControlHeight = true;
        layout.childForceExpandWidth = layout.childForceExpandHeight = false;
        layout.childAlignment = TextAnchor.MiddleCenter;

        var faceRect = PaperList.NewRect("Face", holder);
        // Ignoring layout keeps the face out of the horizontal group, so the word alone sets the
        // stamp's width, and the face stretches over the holder with a 4-unit inset.
        faceRect.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        faceRect.anchorMin = Vector2.zero;
        faceRect.anchorMax = Vector2.one;
        faceRect.offsetMin = new Vector2(4f, 4f);
        faceRect.offsetMax = new Vector2(-4f, -4f);
        faceRect.localRotation = Quaternion.Euler(0f, 0f, Slant);

        // The callback reads Ink each time it draws, so after Recolour redraws the views they pick
        // up the new ink.
        Impression(faceRect, (s, inked) => FormDrawing.Seal(StampShape.Bandeau, s.x, s.y, Ink, inked, 3));

        // The word sits under the holder, not the face, so the layout group can size it; it takes
        // the same slant so it lines up with the face.
        var wordRect = PaperList.NewRect("Word", holder);
        text = PaperText.Make(wordRect.gameObject, template, 24f, TextAlignmentOptions.Center);
        text.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
        text.characterSpacing = 6f;
        wordRect.localRotation = Quaternion.Euler(0f, 0f, Slant);
        Words.Add(text);
        // Paints once the word is in Words so it starts in the colour of whatever amount is
        // already inked.
        Paint();
    }

    public override void Show(string word) => PaperText.Set(text, word);

    private TMP_Text text;

    private const float Height = 56f, Slant = -5f;
}

/// <summary>
/// A round or shaped seal laid out by its <see cref="StampShape"/>, with a word in its middle and
/// optional phrases around its rim.
/// </summary>
internal sealed class SealFace : StampFace {
    private readonly StampShape shape;
    private readonly Func<string> top, bottom;
    private readonly int seed;

    public SealFace(StampShape shape, Ink ink, Func<string> top = null,
        Func<string> bottom = null, int seed = 5)
        : base(ink) {
        this.shape = shape;
        this.top = top;
        this.bottom = bottom;
        this.seed = seed;
    }

    public override void Build(RectTransform holder, TMP_Text template) {
        this.template = template;
        layout = FormDrawing.LayoutOf(shape);

        var sizing = holder.gameObject.AddComponent<LayoutElement>();
        sizing.minWidth = sizing.preferredWidth = layout.Width;
        sizing.minHeight = sizing.preferredHeight = layout.Height;
        sizing.flexibleWidth = 0f;

        var seal = PaperList.NewRect("Seal", holder);
        seal.anchorMin = Vector2.zero;
        seal.anchorMax = Vector2.one;
        seal.offsetMin = seal.offsetMax = Vector2.zero;
        // The seed also picks the tilt: even seeds lean -4 degrees and odd seeds 5, so the default
        // seed 5 gives 5 degrees.
        seal.localRotation = Quaternion.Euler(0f, 0f, seed % 2 == 0 ? -4f : 5f);
        Impression(seal, (s, inked) => FormDrawing.Seal(shape, s.x, s.y, Ink, inked, seed));

        // The ring is a square as tall as the layout, pivoted on its centre and placed RingX from
        // the seal's left edge; the word and rim letters are positioned from its centre.
        ring = PaperList.NewRect("Ring", seal);
        ring.anchorMin = ring.anchorMax = new Vector2(0f, 0.5f);
        ring.pivot = new Vector2(0.5f, 0.5f);
        ring.sizeDelta = new Vector2(layout.Height, layout.Height);
        ring.anchoredPosition = new Vector2(layout.RingX, 0f);

        var wordRect = PaperList.NewRect("Word", ring);
        wordRect.anchorMin = wordRect.anchorMax = new Vector2(0.5f, 0.5f);
        wordRect.sizeDelta = new Vector2(layout.Word, 30f);
        wordRect.anchoredPosition = Vector2.zero;
        text = PaperText.Make(wordRect.gameObject, template, 24f, TextAlignmentOptions.Center);
        text.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
        // Auto-sizing between 10 and 24 lets longer words shrink to fit the layout's word width.
        text.enableAutoSizing = true;
        text.fontSizeMin = 10f;
        text.fontSizeMax = 24f;
        Words.Add(text);
        Paint();
    }

    /// <summary>
    /// A Notary seal shows its word in the emboss shade before striking and in a half mix of paper
    /// and black ink after; other shapes use the stamp ink and paper.
    /// </summary>
    protected override Color WordInk => shape == StampShape.Notary
        ? ToColor(FormDrawing.EmbossShade)
        : base.WordInk;

    protected override Color WordStruck => shape == StampShape.Notary
        ? ToColor(PaperDrawing.Paper.Mix(PaperDrawing.InkBlack, 0.5f))
        : base.WordStruck;

    public override void Show(string word) {
        PaperText.Set(text, word);
        // Letters doubles as the rim radius; at zero or below there is no rim, and the phrase
        // callbacks are not called.
        if (layout.Letters <= 0f) return;
        // A missing phrase callback counts as an empty phrase; the face repaints only when the rim
        // letters were rebuilt, since new letters start uncoloured.
        if (rim.Show(ring, template, Words, LetterSize, layout.Letters,
            top?.Invoke() ?? string.Empty, bottom?.Invoke() ?? string.Empty))
            Paint();
    }

    private TMP_Text text;
    private RectTransform ring;
    private TMP_Text template;
    private StampLayout layout;
    private readonly RimLetters rim = new();

    private const float LetterSize = 11f;
}

/// <summary>The letters laid round a seal's rim, and the memory of where the foot phrase has come from.</summary>
internal sealed class RimLetters {
    private readonly List<TMP_Text> letters = new();
    private string shownTop = string.Empty, shownFoot = string.Empty;
    private string footFrom = string.Empty, footTo = string.Empty;
    private float footSetAt;

    /// <summary>Shows the given phrases, rolling the foot phrase from its previous value.</summary>
    /// <returns>Whether the letters themselves were rebuilt, so the colouring wants laying again.</returns>
    public bool Show(RectTransform ring, TMP_Text template, List<TMP_Text> words, float size, float radius,
        string up, string down) {
        var now = Time.unscaledTime;
        if (down != footTo) {
            // A new foot rolls from the foot currently shown only if a foot was set before and
            // NumberingMachine gives a positive roll time between the two; otherwise it starts at
            // the new value.
            footFrom = footTo.Length > 0 && NumberingMachine.Seconds(shownFoot, down) > 0f ? shownFoot : down;
            footTo = down;
            footSetAt = now;
        }
        // The foot text to show at this moment of the roll, measured from when the target last
        // changed.
        var shown = NumberingMachine.Shown(footFrom, footTo, now - footSetAt);

        // A new top phrase or a foot whose layout differs needs fresh letter objects.
        if (up != shownTop || !NumberingMachine.SameLayout(shownFoot, shown)) {
            shownTop = up;
            shownFoot = shown;
            Set(ring, template, words, size, radius, up, shown);
            return true;
        }
        // With the same layout, only the foot letters' characters are replaced in place.
        if (shown != shownFoot) {
            // Foot letters are the last in the list and spaces have none, so with 10 letters and a
            // shown foot of "12 34" (four non-space characters) replacement starts at slot 6.
            var slot = letters.Count - shown.Count(letter => letter != ' ');
            foreach (var letter in shown)
                if (letter != ' ') PaperText.Set(letters[slot++], letter.ToString());
            shownFoot = shown;
        }
        return false;
    }

    private void Set(RectTransform ring, TMP_Text template, List<TMP_Text> words, float size, float radius,
        string up, string down) {
        // Old letters leave Words before being destroyed so Paint no longer colours them.
        foreach (var letter in letters) {
            words.Remove(letter);
            UnityEngine.Object.Destroy(letter.gameObject);
        }
        letters.Clear();
        // The upper arc is laid first so the foot's letters end the list, which the in-place
        // replacement in Show counts on.
        Arc(ring, template, letters, size, up, radius, upper: true);
        Arc(ring, template, letters, size, down, radius, upper: false);
        words.AddRange(letters);
    }

    /// <summary>
    /// Letters laid evenly along the rim, each turned to stand along its own radius; the top phrase
    /// runs over the upper arc and the bottom phrase over the lower one.
    /// </summary>
    private static void Arc(RectTransform ring, TMP_Text template, List<TMP_Text> letters,
        float size, string words, float radius, bool upper) {

        var widths = new float[words.Length];
        var total = 0f;
        for (var i = 0; i < words.Length; i++) {
            // Characters from 0x1100 up take a full size, spaces 0.45 and others 0.68; at size 11,
            // "AB C" totals 7.48 + 7.48 + 4.95 + 7.48 = 27.39.
            widths[i] = size * (words[i] >= 0x1100 ? 1f : words[i] == ' ' ? 0.45f : 0.68f);
            total += widths[i];
        }
        // The arc spans total/radius radians, capped at about 162 degrees; 27.39 over radius 37
        // gives about 0.74 radians.
        var halfTurn = Mathf.Min(total / radius, 2.8274333f);
        // Turn scales the steps so they sum to the span: it is 1 when uncapped and below 1 when
        // the cap squeezes the letters; Max guards an empty phrase.
        var turn = halfTurn * radius / Mathf.Max(1f, total);
        // The upper phrase is centred on 90 degrees (top) and the lower on 270 (bottom).
        var position = upper ? 90f : 270f;
        var angle = -halfTurn / 2f;
        for (var i = 0; i < words.Length; i++) {
            var step = widths[i] * turn / radius;
            var middle = angle + step / 2f;
            angle += step;
            // A space still advances the angle but gets no letter object.
            if (words[i] == ' ') continue;
            // The upper arc moves clockwise from its left end and the lower counter-clockwise, so
            // both phrases read left to right.
            var theta = position + (upper ? -1f : 1f) * middle * Mathf.Rad2Deg;
            var radians = theta * Mathf.Deg2Rad;
            var letter = PaperList.NewRect("Letter", ring);
            letter.anchorMin = letter.anchorMax = new Vector2(0.5f, 0.5f);
            letter.sizeDelta = new Vector2(size * 1.2f, size * 1.4f);
            letter.anchoredPosition = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians)) * radius;
            // Each letter turns by its angle from the arc's middle, standing along its radius and
            // staying upright on the lower arc rather than upside down.
            letter.localRotation = Quaternion.Euler(0f, 0f, theta - position);
            var text = PaperText.Make(letter.gameObject, template, size, TextAlignmentOptions.Center);
            text.fontStyle = FontStyles.Bold;
            text.text = words[i].ToString();
            letters.Add(text);
        }
    }
}

/// <summary>
/// A postmark: a word and the current time on rolling digits inside a ring, with phrases round its rim.
/// </summary>
internal sealed class PostmarkFace : StampFace {
    /// <summary>
    /// Both the postmark drawing and the ring square use this size.
    /// </summary>
    public const float Ring = 104f;
    public const float Waves = 116f;
    private const float Slant = 4f;
    private const float ClockAdvance = 0.5f;

    private readonly Func<string> top, bottom;
    private TMP_Text text, time;
    private NumberWheels dater;
    private RectTransform ring;
    private TMP_Text template;
    private readonly RimLetters rim = new();

    /// <summary>
    /// The ink is always PostmarkInk; both phrase callbacks are invoked on every Show.
    /// </summary>
    public PostmarkFace(Func<string> top, Func<string> bottom)
        : base(FormDrawing.PostmarkInk) {
        this.top = top;
        this.bottom = bottom;
    }

    public override void Build(RectTransform holder, TMP_Text template) {
        this.template = template;
        var sizing = holder.gameObject.AddComponent<LayoutElement>();
        sizing.minWidth = sizing.preferredWidth = 220f;
        sizing.minHeight = sizing.preferredHeight = Ring;
        sizing.flexibleWidth = 0f;

        var faceRect = PaperList.NewRect("Postmark", holder);
        faceRect.anchorMin = Vector2.zero; faceRect.anchorMax = Vector2.one;
        faceRect.offsetMin = faceRect.offsetMax = Vector2.zero;
        faceRect.localRotation = Quaternion.Euler(0f, 0f, Slant);
        Impression(faceRect, (s, inked) => FormDrawing.Postmark(s.x, s.y, Ring, 11, Ink, inked));

        ring = PaperList.NewRect("Ring", faceRect);
        ring.anchorMin = ring.anchorMax = new Vector2(0f, 0.5f);
        // A left pivot at the left anchor puts the ring flush with the face's left edge, leaving
        // the rest of the 220-unit width to the right.
        ring.pivot = new Vector2(0f, 0.5f);
        ring.sizeDelta = new Vector2(Ring, Ring);
        ring.anchoredPosition = Vector2.zero;

        var wordRect = PaperList.NewRect("Word", ring);
        wordRect.anchorMin = wordRect.anchorMax = new Vector2(0.5f, 0.5f);
        wordRect.sizeDelta = new Vector2(64.48f, 26f);
        // The word sits 4 units above the ring's centre and the time 15 below.
        wordRect.anchoredPosition = new Vector2(0f, 4f);
        text = PaperText.Make(wordRect.gameObject, template, 20.400002f, TextAlignmentOptions.Center);
        text.fontStyle = FontStyles.Bold | FontStyles.UpperCase;
        text.enableAutoSizing = true;
        text.fontSizeMin = 12f;
        text.fontSizeMax = 20.400002f;

        var timeRect = PaperList.NewRect("Time", ring);
        timeRect.anchorMin = timeRect.anchorMax = new Vector2(0.5f, 0.5f);
        timeRect.sizeDelta = new Vector2(64.48f, 18f);
        timeRect.anchoredPosition = new Vector2(0f, -15f);
        time = PaperText.Make(timeRect.gameObject, template, LetterSize, TextAlignmentOptions.Center);
        time.characterSpacing = 2f;
        // The time label's text is driven through this NumberWheels rather than set directly.
        dater = NumberWheels.Add(time, ClockAdvance);

        // Both labels join Words so the struck colouring covers them; RimLetters appends the rim
        // letters after these.
        Words.Add(text);
        Words.Add(time);
        Paint();
    }

    public override void Show(string word) {
        PaperText.Set(text, word);
        // The local clock is read on each Show, and the rim radius is fixed at 37.
        dater.Set(Strings.PostmarkTime(DateTime.Now));
        if (rim.Show(ring, template, Words, LetterSize, 37f, top.Invoke(), bottom.Invoke()))
            Paint();
    }

    private const float LetterSize = 12.5f;
}
