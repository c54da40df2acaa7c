using System;
using BetterCoop.Core;
using BetterCoop.Ui.Paper;
using TMPro;
using UnityEngine;

namespace BetterCoop.Ui.Notices;

/// <summary>
/// A letter that slides in from the left edge. It shows the local player's photo beside
/// their partner's, with a postmark in the corner and a status line under the photos.
/// </summary>
internal sealed class PairLetter : MonoBehaviour {
    private const float Width = 420f;
    // The height of the slip's top band.
    private const float Band = 92f;
    private const float Side = 34f;
    /// <summary>
    /// Holds the 28-wide arrows with 12 on each side: the first photo ends at 60 + 124 = 184, the
    /// arrows run from 196 to 224, and the partner's photo starts at 236.
    /// </summary>
    private const float Between = 52f;                              // the photo col's gap

    // Slides in over 0.45s and out over 0.35s.
    private const float InSeconds = 0.45f;
    private const float OutSeconds = 0.35f;
    // The photos fade in where they are, over 0.25s.
    private const float FadeSeconds = 0.25f;

    private RectTransform rect;
    private CanvasGroup group;
    private TMP_Text template;
    private TMP_Text heading, recipient, line;
    private PostmarkFace postmark;
    private RectTransform photos;
    private CanvasGroup photosFade;
    private IPortraits portraits;
    private int me = -1;
    private float closeIn = float.PositiveInfinity;

    private Func<int, string> nameOf = actor => $"#{actor}";
    // What was last drawn, so an unchanged pairing does not redraw the photos.
    private (int? partner, bool? carries, bool known) drawn;
    /// <summary>
    /// Needed because drawn starts as (null, null, false), which would match a first Show with
    /// those values and skip the first draw.
    /// </summary>
    private bool hasDrawn;

    /// <summary>How far the letter is out, from 0 to 1.</summary>
    private float shown;
    private bool open;

    public bool Showing => open;

    public static PairLetter Create(RectTransform parent, TMP_Text template) {
        var rect = PaperList.NewRect("BetterCoop.PairLetter", parent);
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
        rect.pivot = new Vector2(0f, 0.5f);
        // Open replaces this lean with one from 0.5 to 2.5 degrees whenever the letter comes in
        // from fully closed.
        rect.localRotation = Quaternion.Euler(0f, 0f, 1.5f);

        var letter = rect.gameObject.AddComponent<PairLetter>();
        letter.rect = rect;
        letter.template = template;
        // Raycasts off: the letter only shows, it takes no clicks.
        letter.group = rect.gameObject.AddComponent<CanvasGroup>();
        letter.group.blocksRaycasts = false;
        // Build must come first, since Pose shows or hides the photo row; Pose then puts the new
        // letter closed, off the left edge.
        letter.Build();
        letter.Pose();
        return letter;
    }

    /// <summary>
    /// Opens the letter with this title, addressed to this player.
    /// </summary>
    public void Open(string title, IPortraits portraits, Func<int, string> nameOf, int me) {
        this.portraits = portraits;
        this.nameOf = nameOf;
        this.me = me;
        // The photos are drawn again on the next Show.
        hasDrawn = false;
        PaperText.Set(heading, title);
        PaperText.Set(recipient, Strings.LetterTo(nameOf(me)));

        // A fresh lean each time it comes in from fully closed.
        if (!open && shown <= 0f) {
            // Only from fully closed: a letter reopened mid-slide keeps its lean, so it does not
            // jump.
            rect.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0.5f, 2.5f));
        }
        open = true;
        // Reopening drops a close set by an earlier CloseAfter; this showing needs its own.
        closeIn = float.PositiveInfinity;
    }

    /// <summary>
    /// Sets the postmark word and the status line, and redraws the photos only when the
    /// partner, the role or whether it is known changed since the last draw.
    /// </summary>
    public void Show(int? partner, bool? carries, bool known, string word,
                     string status) {
        postmark.Show(word);
        PaperText.Set(line, status);

        var same = partner == drawn.partner && carries == drawn.carries
                   && known == drawn.known;
        if (hasDrawn && same) {
            return;
        }
        drawn = (partner, carries, known);
        hasDrawn = true;

        Print(partner, carries, known);
    }

    /// <summary>
    /// Closes the letter after this many seconds, unless an earlier close is already due.
    /// </summary>
    public void CloseAfter(float seconds) {
        // A longer delay never postpones one already due: CloseAfter(2) then CloseAfter(8) still
        // closes after 2 seconds. Only Open clears it.
        closeIn = Mathf.Min(closeIn, seconds);
    }

    // The heading and the recipient line under it.
    private const float Heading = 32f;
    private const float Recipient = 26f;

    private const float PhotoTop = 112f;                       // the photo row's top
    private const float PhotoH = ScoutPhoto.Height;            // the photo row's height
    private const float Below = PhotoTop + PhotoH + 6f;        // the status line, under the photos
    private const float Line = 40f;                            // its height
    private const float Strip = 12f;                           // the airmail strip's height
    private const float Flap = 22f;                            // the margin under the strip
    /// <summary>
    /// 112 + 211 + 6 = 329 down to the status line, then 40 + 12 + 22, so the sheet is 403 tall.
    /// </summary>
    private const float Height = Below + Line + Strip + Flap;

    private void Build() {
        rect.sizeDelta = new Vector2(Width, Height);
        var paper = new Ink(0.925f, 0.94f, 0.965f, 1f);
        PaperSheet.Add(rect, "Sheet",
            (size, rough) => {
                var v = PaperSheet.Inside(size);
                return PaperDrawing.Slip(v.x, v.y, Band, 9, paper, rough);
            },
            size => {
                var v = PaperSheet.Inside(size);
                return PaperDrawing.Shadow(v.x, v.y, Band, float.NaN);
            },
            Color.clear);

        // The heading and recipient run from 34 to 236. The postmark, 220 wide at 0.72 scale, is
        // about 158 wide and 14 in from the right, so it starts near 248, clear of them.
        const float inset = 202f;
        var headY = PaperDrawing.HeadMiddle(Band) - 30f;
        heading = NoticeSlip.Line(rect, template, "Heading", 24f, TextAlignmentOptions.MidlineLeft);
        heading.fontStyle = FontStyles.Bold | FontStyles.SmallCaps;
        heading.characterSpacing = 2f;
        heading.color = PaperText.Blue;
        PaperText.Fit(heading, 15f);
        NoticeSlip.Place(heading.rectTransform, Side, headY, inset, Heading);

        recipient = NoticeSlip.Line(rect, template, "To", 20f, TextAlignmentOptions.MidlineLeft);
        recipient.fontStyle = FontStyles.Italic;
        recipient.color = PaperList.Pen;
        PaperText.Fit(recipient, 13f);
        NoticeSlip.Place(recipient.rectTransform, Side, headY + Heading + 2f, inset, Recipient);

        // The postmark in the sheet's top right corner. Added before the photos, so they
        // draw over it.
        var postmarkSlot = PaperList.NewRect("Postmark", rect);
        postmarkSlot.anchorMin = postmarkSlot.anchorMax = Vector2.one;          // the top right
        postmarkSlot.pivot = Vector2.one;
        postmarkSlot.sizeDelta = new Vector2(220f, 104f);
        postmarkSlot.localScale = Vector3.one * 0.72f;
        postmarkSlot.anchoredPosition = new Vector2(-14f, -8f);
        // The post office's name and the current date.
        postmark = new PostmarkFace(() => Strings.PostmarkOffice, () => Strings.PostmarkDate(DateTime.Now));
        postmark.Build(postmarkSlot, template);

        photos = PaperList.NewRect("Photos", rect);
        NoticeSlip.Place(photos, 0f, PhotoTop, Width, PhotoH);
        photosFade = photos.gameObject.AddComponent<CanvasGroup>();

        line = NoticeSlip.Line(rect, template, "Line", 24f, TextAlignmentOptions.Center);
        line.fontStyle = FontStyles.Bold;
        PaperText.Fit(line, 15f);
        // 352 wide is the sheet's 420 less Side on each edge.
        NoticeSlip.Place(line.rectTransform, Side, Below, 352f, Line);

        // The airmail strip, under the status line.
        var airmail = PaperList.NewRect("Airmail", rect);
        // 22 in from each edge: 22 + 376 + 22 = 420.
        NoticeSlip.Place(airmail, 22f, Below + Line, 376f, Strip);
        VectorView.Add(airmail, size => FormDrawing.Airmail(size.x, size.y), Color.clear, false);
    }

    private void Print(int? partner, bool? carries, bool known) {
        // Destroy takes effect only at the end of the frame; deactivating first keeps the old
        // photos from showing beside the new ones until then.
        foreach (Transform child in photos) {
            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }

        // The local player's 124-wide photo at 60, the arrows 12 past it, then the partner's.
        var left = 60f;
        // When it is known there is no partner the caption reads unpaired; otherwise it gives this
        // player's role, or the unknown-role text.
        ScoutPhoto.Add(Cell(left), template, portraits, me, Strings.LetterYou,
                       known && partner is null ? Strings.MenuUnpaired : Role(carries),
                       ScoutPhoto.Mount.Clip);

        // Two arrows between the photos, one pointing each way.
        var arrows = PaperList.NewRect("Arrows", photos);
        NoticeSlip.Place(arrows, left + ScoutPhoto.Width + 12f, 43.5f, 28f, 68f);

        var there = PaperList.NewRect("There", arrows);
        NoticeSlip.Place(there, 0f, 0f, 28f, 32f);
        VectorView.Add(there, size => FormDrawing.Arrow(size.x, size.y, false), Color.clear, false);

        var back = PaperList.NewRect("Back", arrows);
        NoticeSlip.Place(back, 0f, 36f, 28f, 32f);
        VectorView.Add(back, size => FormDrawing.Arrow(size.x, size.y, true), Color.clear, false);

        // The partner, with their portrait and the other role, or a placeholder when there
        // is none.
        var partnerCell = Cell(left + ScoutPhoto.Width + Between);
        if (partner is int claimed) {
            ScoutPhoto.Add(partnerCell, template, portraits, claimed, nameOf(claimed),
                           carries is bool what ? Strings.RoleOf(!what) : Strings.LetterRoleUnknown,
                           ScoutPhoto.Mount.Clip);
        } else {
            var photo = ScoutPhoto.PhotoArea(partnerCell);
            var grey = new Color(0.62f, 0.62f, 0.64f);
            if (known) {
                VectorView.Add(photo, size => FormDrawing.Slot(size.x, size.y, false),
                               Color.clear, false);
            } else {
                // Not yet known: a grey silhouette, with the photo's edge drawn over it so
                // the photo's outline still shows.
                VectorView.Add(photo, size => FormDrawing.Silhouette(size.x, size.y,
                    new Ink(grey.r, grey.g, grey.b, 1f), true), grey, false);
                VectorView.Add(PhotoEdge(photo), size => FormDrawing.PhotoEdge(size.x, size.y),
                               Color.clear, false);
            }
            var caption = PaperText.Make(ScoutPhoto.Caption(partnerCell).gameObject, template,
                                         24f, TextAlignmentOptions.Top);
            caption.text = known ? Strings.None : Strings.LetterUnknown;
            caption.color = PaperList.Faded(PaperText.Ink, 0.6f);
        }

        // The photos fade in where they are.
        photosFade.alpha = 0f;
        VectorView.DrawAll(photos);
    }

    /// <summary>
    /// A rect filling the photo, for the edge drawn above the photo's art.
    /// </summary>
    private static RectTransform PhotoEdge(RectTransform photo) {
        var edge = PaperList.NewRect("Edge", photo);
        edge.anchorMin = Vector2.zero;
        edge.anchorMax = Vector2.one;
        edge.offsetMin = edge.offsetMax = Vector2.zero;
        return edge;
    }

    private static string Role(bool? carries) =>
        carries is bool what ? Strings.RoleOf(what) : Strings.LetterRoleUnknown;

    /// <summary>
    /// One cell of the photo row, 124 wide and the row's full height.
    /// </summary>
    private RectTransform Cell(float left) {
        var cell = PaperList.NewRect("Cell", photos);
        NoticeSlip.Place(cell, left, 0f, ScoutPhoto.Width, PhotoH);
        return cell;
    }

    private void LateUpdate() {
        // Unscaled time, so a paused or slowed game does not stall the slide or the countdown.
        var dt = Time.unscaledDeltaTime;
        if (open && !float.IsPositiveInfinity(closeIn)) {
            closeIn -= dt;
            if (closeIn <= 0f) {
                open = false;
                closeIn = float.PositiveInfinity;
            }
        }
        // Each frame moves shown by dt over the slide time: at 60 frames a second, about 0.037 in
        // and 0.048 out.
        shown = open ? Mathf.Min(1f, shown + dt / InSeconds)
                     : Mathf.Max(0f, shown - dt / OutSeconds);

        photosFade.alpha = Mathf.Min(1f, photosFade.alpha + dt / FadeSeconds);
        Pose();
    }

    private const float OpenX = 30f;

    private void Pose() {
        // The sheet is 420 wide from its left pivot, so at -472 it lies wholly left of the edge,
        // 52 short of it.
        const float closedX = -472f;
        // Unclamped, so an easing past 1 can carry the letter beyond OpenX on the way in; the
        // slide out is clamped.
        float x = open ? Mathf.LerpUnclamped(closedX, OpenX, Easing.Pop(shown))
                       : Mathf.Lerp(closedX, OpenX, Easing.Out(shown));
        rect.anchoredPosition = new Vector2(x, 0f);
        // The closing letter fades out as it slides away.
        group.alpha = open ? 1f : Easing.Out(shown);
        // The photos stay active while any part of the letter shows and are hidden only once it is
        // fully closed.
        bool look = open || shown > 0f;
        if (photos.gameObject.activeSelf != look) {
            photos.gameObject.SetActive(look);
        }
    }
}
