/*
 * Posts short paper notices about co-op events on an overlay canvas of their own, then animates
 * them in, stacks them and takes them away again. NoticeBoard is the one live entry point, through
 * the static current set in Awake. TryShow and Letter first call Prepare, which builds the canvas
 * and a hidden font template once a usable font is found. Add then retires the oldest slips beyond
 * NoticeTiming's overflow and creates a NoticeSlip styled by NoticeStyle. Each frame the board
 * gives every slip still showing a target height, and each slip eases to it, counts down its life,
 * then slides out, fades and destroys itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using BetterCoop.Ui.Paper;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Ui.Notices;

/// <summary>
/// The slips that announce co-op events, and the canvas the letter is written on.
/// </summary>
internal sealed class NoticeBoard : MonoBehaviour
{
    public const Single Left = 30.0f;
    /// <summary>
    /// Top is where the first showing slip's top edge sits below the canvas top, and Gap is the
    /// space between slips, both in the scaler's 1920x1080 reference units.
    /// </summary>
    private const Single Top = 120.0f;
    private const Single Gap = 12.0f;

    /// <summary>
    /// The board most recently awoken; while it is null, Letter gives null, TryShow gives false and
    /// Chime plays nothing.
    /// </summary>
    private static NoticeBoard? current;
    /// <summary>
    /// Static, so a font found once is kept for any later board.
    /// </summary>
    private static TMP_FontAsset? font;
    /// <summary>
    /// In order of arrival, oldest first; slips that have destroyed themselves are dropped in
    /// LateUpdate.
    /// </summary>
    private readonly List<NoticeSlip> slips = new();
    /// <summary>
    /// Set together with template by Prepare, so either being null means the canvas is not built
    /// yet.
    /// </summary>
    private RectTransform? root;
    private TMP_Text? template;
    private PairLetter? letter;
    private PlayerConnectionLog? log;

    /// <summary>
    /// Null while there is no board or no font yet; otherwise the letter is made on the first ask
    /// and the same one is returned after that.
    /// </summary>
    public static PairLetter? Letter
    {
        get
        {
            if (current == null || !current.Prepare())
            {
                return null;
            }

            if (current.letter == null)
            {
                // Prepare returning true guarantees root and template are set, which the
                // null-forgiving operators rely on.
                current.letter = PairLetter.Create(current.root!, current.template!);
            }
            return current.letter;
        }
    }

    /// <summary>
    /// Puts a slip on the paper. Returns false when there is no board to post on.
    /// </summary>
    public static Boolean TryShow(NoticeKind kind, string message)
    {
        if (current == null)
        {
            return false;
        }

        // Anything thrown while building a slip is logged as a warning and turned into false, so
        // it never reaches the caller.
        try
        {
            if (!current.Prepare())
            {
                return false;
            }

            current.Add(kind, message);
            return true;
        }
        catch (Exception caught)
        {
            Plugin.Log.LogWarning($"A paper notice failed, so it goes to the game's log: {caught}");
            return false;
        }
    }

    /// <summary>
    /// Plays one of the game's own arrival or departure chimes.
    /// </summary>
    public static void Chime(Boolean bad)
    {
        PlayerConnectionLog? sounds = current?.Log();
        // A bad chime takes the connection log's leave sound and any other takes its join sound;
        // with no log found, nothing plays.
        SFX_Instance? sound = sounds == null ? null : (bad ? sounds.sfxLeave : sounds.sfxJoin);
        sound?.Play(default);
    }

    private void Awake()
    {
        current = this;
    }

    private void OnDestroy()
    {
        // Clears the static slot only if it still points here, so a newer board is not cut off.
        if (current == this)
        {
            current = null;
        }

        // The canvas is DontDestroyOnLoad and would outlive the board, so it is destroyed here,
        // and its slips and letter go with it.
        if (this.root != null)
        {
            Destroy(this.root.gameObject);
        }
    }

    private PlayerConnectionLog? Log()
    {
        // The scene is searched again on each call until a log is found.
        this.log ??= FindAnyObjectByType<PlayerConnectionLog>();
        return this.log;
    }

    /// <summary>
    /// Builds the canvas only once. While no usable font exists it returns false and builds
    /// nothing, so the next notice tries again.
    /// </summary>
    private Boolean Prepare()
    {
        if (this.root != null && this.template != null)
        {
            return true;
        }

        font ??= this.FindFont();
        if (font == null)
        {
            return false;
        }

        // A screen space canvas of its own, outside whatever screen is open.
        GameObject canvas = new("BetterCoop.Notices", typeof(RectTransform));
        DontDestroyOnLoad(canvas);
        Canvas drawn = canvas.AddComponent<Canvas>();
        drawn.renderMode = RenderMode.ScreenSpaceOverlay;
        // Over everything else.
        drawn.sortingOrder = 400;
        // Scaled against 1920x1080, with width and height weighed equally, so every size in this
        // file is in reference units: on a 3840x2160 screen they are doubled.
        CanvasScaler scaler = canvas.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920.0f, 1080.0f);
        scaler.matchWidthOrHeight = 0.5f;
        this.root = (RectTransform)canvas.transform;

        // Never shown itself, only copied.
        RectTransform prototype = PaperList.NewRect("Font", this.root);
        prototype.gameObject.SetActive(false);
        this.template = prototype.gameObject.AddComponent<TextMeshProUGUI>();
        // Every notice text is copied from this template, so all of them inherit its font.
        this.template.font = font;
        return true;
    }

    private TMP_FontAsset? FindFont()
    {
        // Takes the font of the connection log's text first; failing that, it takes the first
        // TextMeshProUGUI font in the scene that has the character '짝', fallbacks included.
        return this.Log()?.text?.font ?? FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).Select(text => text.font)
            .FirstOrDefault(asset => asset != null && asset.HasCharacter('짝', true));
    }

    private void Add(NoticeKind kind, String message)
    {
        // Older slips make room once there are too many.
        NoticeSlip[] asking = slips.Where(s => s != null && !s.Leaving)
            .Take(NoticeTiming.Overflow(slips.Count(s => s != null && !s.Leaving))).ToArray();
        // Overflow is given the number of slips still showing, and that many of the oldest are
        // told to leave; they slide out on their own while the new slip comes in.
        foreach (NoticeSlip slip in asking)
        {
            slip.Leave();
        }

        this.slips.Add(NoticeSlip.Create(this.root!, this.template!, kind, message));
        // Caution notices play the leave chime, and every other kind plays the join chime.
        Chime(kind == NoticeKind.Caution);
    }

    private void LateUpdate()
    {
        // Unity's == null is true for a destroyed slip, so this removes the slips that finished
        // sliding out.
        this.slips.RemoveAll(slip => slip == null);

        // Stacked top to bottom in the order they arrived. A slip that has worked its
        // way off keeps its place, an old notice leaving is not a new one arriving.
        Single top = Top;
        // With two showing slips 113.2 and 150 tall, the first gets 120, the second 120 + 113.2 +
        // 12 = 245.2, and the next 245.2 + 150 + 12 = 407.2. A leaving slip adds no height, so the
        // slips after it move up into its space.
        for (Int32 i = 0; i < this.slips.Count; i++)
        {
            NoticeSlip slip = this.slips[i];
            if (!slip.Leaving)
            {
                slip.Target = top;
                top += slip.Height + Gap;
            }
        }
    }
}

/// <summary>
/// One notice: a sheet with its heading, time and words, shown for a while and then
/// slid away.
/// </summary>
internal sealed class NoticeSlip : MonoBehaviour
{
    public const Single Width = 480.0f;
    /// <summary>
    /// Band is the height of the drawn heading band, and Side is both the inner text margin and the
    /// resting x of a slip.
    /// </summary>
    private const Single Band = 46.0f;
    private const Single Side = 30.0f;
    /// <summary>
    /// Seconds to slide in and to slide out.
    /// </summary>
    private const Single InSeconds = 0.35f;
    private const Single OutSeconds = 0.3f;
    private const Single TeleprinterSeconds = 1.2f;

    private RectTransform rect = null!;
    private CanvasGroup group = null!;
    /// <summary>
    /// life is how many seconds a slip stays before leaving, and age counts unscaled seconds since
    /// it was made.
    /// </summary>
    private Single life;
    private Single age;
    /// <summary>
    /// shown is the slide's progress from 0 (off screen) to 1 (in place), and y is the eased
    /// current height.
    /// </summary>
    private Single shown;
    private Single y;
    /// <summary>
    /// False until the first LateUpdate, so a new slip starts at its target height instead of
    /// easing in from 0.
    /// </summary>
    private Boolean placed;

    /// <summary>
    /// The slip's full height, which the board uses for stacking.
    /// </summary>
    public Single Height { get; private set; }
    public Single Target { get; set; }
    public Boolean Leaving { get; private set; }

    public static NoticeSlip Create(RectTransform parent, TMP_Text template, NoticeKind kind, String message)
    {
        NoticeStyle style = NoticeStyle.Of(kind);

        RectTransform rect = PaperList.NewRect("Notice", parent);
        // Anchored at the canvas's top-left corner, so an anchoredPosition of (x, −y) is measured
        // from that corner.
        rect.anchorMin = rect.anchorMax = new Vector2(0.0f, 1.0f);
        rect.pivot = new Vector2(0.0f, 1.0f);
        // Put down askew, the way a note laid on a desk is.
        rect.localRotation = Quaternion.Euler(0.0f, 0.0f, UnityEngine.Random.Range(-1.2f, 1.2f));

        NoticeSlip slip = rect.gameObject.AddComponent<NoticeSlip>();
        slip.rect = rect;
        slip.group = rect.gameObject.AddComponent<CanvasGroup>();
        // A notice is a thing to look at, not a button - nothing may be left unable to be
        // pressed behind it.
        slip.group.blocksRaycasts = false;
        slip.life = NoticeTiming.Seconds(kind, message.Length);

        // With Memo's indent of 14, text starts at 44 and is 480 − 44 − 30 = 406 wide; with an
        // indent of 0 it starts at 30 and is 420 wide.
        Single left = Side + style.Indent;
        Single width = Width - left - Side;
        // The drawn band's middle, less half the heading's height.
        Single head = PaperDrawing.HeadMiddle(Band) - 13.0f;

        TMP_Text tag = Line(rect, template, "Heading", 20.0f, TextAlignmentOptions.BaselineLeft);
        tag.text = Strings.NoticeHeading(kind);
        tag.fontStyle = FontStyles.Bold | FontStyles.SmallCaps;
        tag.characterSpacing = 4.0f;
        tag.color = style.Heading;
        Place(tag.rectTransform, left, head, width, 26.0f);

        // The time the notice was made.
        TMP_Text clock = Line(rect, template, "Time", 17.0f, TextAlignmentOptions.BaselineRight);
        clock.text = DateTime.Now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        clock.color = PaperList.Faded(PaperText.Ink, 0.55f);
        clock.characterSpacing = 2.0f;
        // The right-aligned time shares the heading's row, and its box is cut by CornerRoom: for
        // Caution it is 420 − 150 = 270 wide, so it ends at 300, before the stamp that begins at
        // 322.
        Place(clock.rectTransform, left, head, width - style.CornerRoom, 26.0f);

        TMP_Text words = Line(rect, template, "Words", 24.0f, TextAlignmentOptions.TopLeft);
        words.textWrappingMode = TextWrappingModes.Normal;
        words.fontStyle = style.Words;
        words.color = style.Ink;
        PaperText.Set(words, message);
        // The height the words need at this width, with 24 × 1.3 = 31.2 as a floor.
        Single wordsHeight = Mathf.Max(24.0f * 1.3f, words.GetPreferredValues(words.text, width, 0.0f).y);
        Place(words.rectTransform, left, 60.0f, width, wordsHeight);

        // 60 above the words and 22 below them, so one line of text gives 60 + 31.2 + 22 = 113.2.
        slip.Height = 60.0f + wordsHeight + 22.0f;
        rect.sizeDelta = new Vector2(Width, slip.Height);

        Ink backing = style.Paper;
        // A single seed per slip, in the range 1 to 999, is captured by the drawing, so every
        // redraw of the sheet uses that same seed.
        Int32 seed = UnityEngine.Random.Range(1, 1000);
        PaperSheet.Add(rect, "Sheet", (size, rough) =>
        {
            Vector2 paper = PaperSheet.Inside(size);
            return PaperDrawing.Slip(paper.x, paper.y, Band, seed, backing, rough);
        }, size =>
        {
            Vector2 paper = PaperSheet.Inside(size);
            return PaperDrawing.Shadow(paper.x, paper.y, Band);
        }, Color.clear);
        // Run once the height is final, because decorations are sized from it.
        style.Decorate?.Invoke(rect, template, slip.Height);
        // Comes after Decorate, so shapes added by a decoration, such as the tag hole, are drawn
        // too.
        VectorView.DrawAll(rect);

        switch (style.Printing)
        {
            case NoticePrinting.Teleprinter:
                Typewritten.Add(words, true, 0.175f).Longest = TeleprinterSeconds;
                break;
            case NoticePrinting.Ditto:
                // The words are set before this, so the copy holds the message.
                DittoCopy.Add(rect, new[] { tag, clock, words }, 0.14f);
                break;
            default:
                break;
        }
        return slip;
    }

    public void Leave()
    {
        // Only marks the slip. LateUpdate slides it out and destroys it, and the board stops
        // setting its Target.
        this.Leaving = true;
    }

    public static TMP_Text Line(RectTransform parent, TMP_Text template, String name, Single size,
        TextAlignmentOptions alignment)
    {
        return PaperText.Make(PaperList.NewRect(name, parent).gameObject, template, size, alignment);
    }

    /// <summary>
    /// Places a child by its top-left corner within the parent's top-left frame, with top measured
    /// downward, which is why y is negated.
    /// </summary>
    public static void Place(RectTransform child, Single left, Single top, Single width, Single height)
    {
        child.anchorMin = child.anchorMax = new Vector2(0.0f, 1.0f);
        child.pivot = new Vector2(0.0f, 1.0f);
        child.anchoredPosition = new Vector2(left, -top);
        child.sizeDelta = new Vector2(width, height);
    }

    private void LateUpdate()
    {
        // Unscaled, so notices keep moving and timing out even when the game's time scale is zero.
        Single elapsed = Time.unscaledDeltaTime;
        this.age += elapsed;
        if (!this.Leaving && this.age > this.life)
        {
            this.Leave();
        }

        // Moves toward 1 at 1/InSeconds per second and toward 0 at 1/OutSeconds, so a slip that
        // starts leaving halfway in goes out from there, taking 0.5 × 0.3 = 0.15 s.
        this.shown = this.Leaving
            ? Mathf.Max(0.0f, this.shown - elapsed / OutSeconds)
            : Mathf.Min(1.0f, this.shown + elapsed / InSeconds);
        this.y = this.placed ? Easing.Towards(this.y, this.Target, 0.25f, elapsed) : this.Target;
        this.placed = true;

        // A sheet slides in from the screen's left edge it sits against and back out.
        Single left = Mathf.Lerp(-512.0f, Side, Easing.Out(this.shown));
        // At shown 0 the left edge is at −512, so the 480-wide sheet ends 32 units past the
        // screen's left edge; at 1 it rests at Side.
        this.rect.anchoredPosition = new Vector2(left, -this.y);
        // Only leaving slips fade; arriving ones slide in fully opaque.
        this.group.alpha = this.Leaving ? Easing.Out(this.shown) : 1.0f;

        // Once it is destroyed, the board drops it from its list on its next LateUpdate.
        if (this.Leaving && this.shown <= 0.0f)
        {
            Destroy(this.gameObject);
        }
    }
}

/// <summary>
/// How a slip's words are printed in.
/// </summary>
internal enum NoticePrinting
{
    /// <summary>
    /// Plain leaves the words as set, Teleprinter types the words out, and Ditto lays a copy over
    /// the heading, time and words.
    /// </summary>
    Plain,
    Teleprinter,
    Ditto,
}

/// <summary>
/// How each kind of notice looks: its paper, its inks, its decoration and how its
/// words are printed.
/// </summary>
internal sealed class NoticeStyle
{
    /// <summary>
    /// Private, so styles come only from Of.
    /// </summary>
    private NoticeStyle(Ink paper, Color heading, Color ink, FontStyles words)
    {
        this.Paper = paper;
        this.Heading = heading;
        this.Ink = ink;
        this.Words = words;
    }

    public Ink Paper { get; }
    public Color Heading { get; }
    public Color Ink { get; }
    public FontStyles Words { get; }
    /// <summary>
    /// Indent and CornerRoom stay 0, Printing stays Plain, and Decorate stays null unless a kind
    /// sets them.
    /// </summary>
    public Single Indent { get; private set; }
    public Single CornerRoom { get; private set; }
    public NoticePrinting Printing { get; private set; }
    /// <summary>
    /// Takes the slip's rect, the font template and the slip's final height.
    /// </summary>
    public Action<RectTransform, TMP_Text, Single>? Decorate { get; private set; }

    /// <summary>
    /// Makes a new style on each call; any kind not named here gets the default style.
    /// </summary>
    public static NoticeStyle Of(NoticeKind kind)
    {
        switch (kind)
        {
            case NoticeKind.Memo:
                return new NoticeStyle(new Ink(0.985f, 0.975f, 0.94f, 1.0f), PaperText.Blue, PaperList.Pen,
                    FontStyles.Italic)
                {
                    Indent = 14.0f,
                    Printing = NoticePrinting.Ditto,
                    // A red margin rule down its left side.
                    Decorate = (slip, _, height) =>
                    {
                        RectTransform ruling = PaperList.NewRect("Margin", slip);
                        Image image = ruling.gameObject.AddComponent<Image>();
                        image.color = PaperList.Faded(PaperList.StampRed, 0.55f);
                        image.raycastTarget = false;
                        // Starts at x 30 and 52 down, and stops 18 short of the bottom: on a
                        // 113.2-tall slip it is 43.2 long.
                        NoticeSlip.Place(ruling, 30.0f, 52.0f, 2.0f, height - 70.0f);
                    },
                };
            case NoticeKind.Tag:
                return new NoticeStyle(new Ink(0.88f, 0.77f, 0.56f, 1.0f), PaperText.Ink, PaperText.Ink,
                    FontStyles.Normal)
                {
                    Indent = 34.0f,
                    Printing = NoticePrinting.Ditto,
                    // Its reinforced hole.
                    Decorate = (slip, _, height) =>
                    {
                        RectTransform reinforcement = PaperList.NewRect("Hole", slip);
                        // The 30-unit hole is centred 10 below the slip's middle: on a 113.2-tall
                        // slip its top is at (113.2 − 30) / 2 + 10 = 51.6.
                        NoticeSlip.Place(reinforcement, 22.0f, (height - 30.0f) / 2.0f + 10.0f, 30.0f, 30.0f);
                        VectorView.Add(reinforcement, size => FormDrawing.TagHole(size.x), Color.clear);
                    },
                };
            case NoticeKind.Caution:
                return new NoticeStyle(PaperDrawing.Paper, PaperList.StampRed, PaperText.Ink, FontStyles.Normal)
                {
                    CornerRoom = 150.0f,
                    Decorate = (slip, template, _) =>
                    {
                        RectTransform stamp = PaperList.NewRect("Stamp", slip);
                        // Anchored and pivoted at the slip's top-right corner, so the 140x56 stamp
                        // sits 18 in from the right and 2 down.
                        stamp.anchorMin = stamp.anchorMax = Vector2.one;
                        stamp.pivot = Vector2.one;
                        stamp.sizeDelta = new Vector2(140.0f, 56.0f);
                        stamp.anchoredPosition = new Vector2(-18.0f, -2.0f);
                        // Brought down awry, the way a hand stamp is.
                        stamp.localRotation = Quaternion.Euler(0.0f, 0.0f, 7.0f);
                        RubberFace face = new RubberFace();
                        // Given the template so the stamp's text uses the notices' font.
                        face.Build(stamp, template);
                        face.Show(Strings.CautionStamp);
                    },
                };
            default:
                return new NoticeStyle(new Ink(0.965f, 0.875f, 0.52f, 1.0f), PaperText.Ink, PaperText.Ink,
                    FontStyles.UpperCase) { Printing = NoticePrinting.Teleprinter };
        }
    }
}
