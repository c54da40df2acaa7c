/*
 * Builds each kind of form entry the paper list offers, each as a row from NewRow or FieldRow.
 * Each row's refresher closures re-read the caller's getters, so the row shows live state without
 * being rebuilt. Each public builder ends with Add, which stores the row and runs its refreshers
 * once. Interactive entries set row.First so FirstSelectable can land the gamepad on them. A
 * locked delegate that returns text turns a press into a notice instead of a change. Choice splits
 * into Ringed or Stepper by option count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

// The field kinds of PaperList: heading, subheading, note, read only field, flag, choice,
// stamp, signature and credits. They build on the row and text helpers in PaperList.Parts.cs.
internal sealed partial class PaperList
{
    // A numbered heading, underlined by hand.
    public RectTransform Header(Func<string> text, Func<bool> visible = null)
    {
        // The number is taken when the heading is built and kept in the closure; Clear sets
        // section back to zero, so the first heading after a Clear reads "1.  " again and the
        // third reads "3.  ".
        int number = ++section;
        var row = NewRow("Header", HeaderHeight, visible, TextAnchor.LowerLeft);
        var title = AddText(row.Root.transform, "Title", 32f, TextAlignmentOptions.BottomLeft, true);
        title.fontStyle = FontStyles.Bold | FontStyles.SmallCaps;
        title.characterSpacing = 2f;
        // The rule stretches across the row's width at RuleHeight (5) high, and its drawing is
        // made from whatever size the layout gives it.
        AddDrawing(row.Root.transform, "Rule", RuleHeight, size => FormDrawing.HeadingRule(size.x, size.y));
        row.Refreshers.Add(() => PaperText.Set(title, $"{number}.  {text()}"));
        Add(row);
        return (RectTransform)row.Root.transform;
    }

    // A subheading that opens a unit inside a page.
    public void Subheading(Func<string> text, Func<bool> visible = null)
    {
        var row = NewRow("Subheading", 0f, visible, TextAnchor.LowerLeft);
        // Top padding of 18 against NewRow's usual 6 opens space above the subheading, and a
        // minimum height of 0 lets the text alone decide the height.
        row.Root.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(12, 12, 18, 0);
        var title = AddText(row.Root.transform, "Title", 20f, TextAlignmentOptions.BottomLeft, true);
        title.fontStyle = FontStyles.Bold | FontStyles.SmallCaps;
        title.characterSpacing = 3f;
        title.color = Faded(PaperText.Blue, 0.85f);
        row.Refreshers.Add(() => PaperText.Set(title, text()));
        Add(row);
    }

    public void Note(Func<string> text, Func<bool> visible = null)
    {
        // The row keeps at least 40 high, and with wrapping on, a long note grows the row
        // downwards rather than running off the side.
        var row = NewRow("Note", 40f, visible, TextAnchor.UpperLeft);
        var note = AddText(row.Root.transform, "Text", 20f, TextAlignmentOptions.Left, true);
        Wrap(note);
        note.fontStyle = FontStyles.Italic;
        note.color = Faded(PaperText.Ink, 0.75f);
        row.Refreshers.Add(() => PaperText.Set(note, text()));
        Add(row);
    }

    public void Field(Func<string> label, Func<string> value, Func<string> about = null,
        Func<bool> visible = null)
    {
        // The answer shares the label's line after the dotted leader, right aligned so it sits at
        // the far end of the dots, and types itself in through Typed.
        var (row, line) = FieldRow(label, about, visible, leader: true);
        var answer = Typed(line, "Answer", 28f, TextAlignmentOptions.BottomRight);
        row.Refreshers.Add(() => PaperText.Set(answer, value()));
        Add(row);
    }

    // A flag is a drawn box with a hand traced tick that shows while the flag is set.
    public void Check(Func<string> label, Func<bool> get, Action<bool> set,
        Func<string> about = null, Func<bool> visible = null, Func<string> locked = null)
    {
        var (row, line) = FieldRow(label, about, visible, leader: true);
        // With a lock, the whole line fades to 0.45 alpha whenever locked returns a message and
        // returns to 1 when it returns null; the check is repeated on every refresh.
        if (locked != null)
        {
            var faint = line.gameObject.AddComponent<CanvasGroup>();
            row.Refreshers.Add(() => faint.alpha = locked() == null ? 1f : 0.45f);
        }
        var box = Fixed(line, "Box", CheckSize, CheckSize);
        VectorView.Add(box, size => FormDrawing.CheckBox(size.x), PaperText.Paper, false);
        var tick = Fill(NewRect("Tick", box));
        // The tick starts shown or hidden from the flag's value at build time; after that only the
        // refresher sets Shown.
        var mark = PenMark.Add(tick, (size, hand) => PenPaths.Tick(size.x, hand), 4.6f,
            0.22f, get());
        // A clear Image makes the whole line, not only the box, a click target.
        line.gameObject.AddComponent<Image>().color = Color.clear;
        var control = PaperControl.Add<PaperControl>(line.gameObject, () =>
        {
            // A non-null lock message is shown as a notice and the flag stays as it is.
            var blocked = locked?.Invoke();
            if (blocked != null) { CoopNotice.Info(blocked); return; }
            set(!get());
        });
        // Back input does the same as a press on this control.
        control.Back = control.Pressed;
        control.Visual = box;
        row.First = control;
        row.Refreshers.Add(() => mark.Shown = get());
        Add(row);
    }

    // A choice: up to four options are written side by side with a ring around the chosen
    // one, more become a stepper (back, the name, forward). A locked choice names the
    // reason instead of changing.
    public void Choice<T>(Func<string> label, Func<T> get, Action<T> change, Func<IReadOnlyList<T>> choices,
        Func<T, string> name, Func<string> about = null, Func<bool> visible = null, Func<string> locked = null)
    {
        var (row, line) = FieldRow(label, about, visible, leader: true);
        if (locked != null)
        {
            var faint = line.gameObject.AddComponent<CanvasGroup>();
            row.Refreshers.Add(() => faint.alpha = locked() != null ? 0.45f : 1f);
        }

        // Every change, whether from a ring, the stepper or back input, goes through Pick, so the
        // lock check applies to all of them.
        void Pick(T value)
        {
            var blocked = locked?.Invoke();
            if (blocked != null) { CoopNotice.Info(blocked); return; }
            change(value);
        }

        // StepBy re-reads the options and the current value at the moment of the step, not at
        // build time.
        void StepBy(int by) => Pick(Steps.Next(choices(), get(), by));

        // The layout is chosen once from the options present at build time: 1 to 4 options get
        // rings, while 0 or 5 and more get the stepper; a later change in the count does not
        // switch layouts.
        var options = choices();
        int count = options.Count;
        if (count > 0 && count <= 4)
            Ringed(row, line, options, get, Pick, name, StepBy);
        else
            Stepper(row, line, choices, get, name, StepBy);
        Add(row);
    }

    private void Ringed<T>(PaperRow row, RectTransform line, IReadOnlyList<T> options, Func<T> get,
        Action<T> set, Func<T, string> name, Action<int> step)
    {
        // Each ring keeps the option it stands for, its pen mark and its text, so the refresher
        // can update them without rebuilding.
        var rings = new List<(T Value, PenMark Ring, TMP_Text Text)>();
        var current = get();
        foreach (var option in options)
        {
            var value = option;
            var answer = NewRect("Answer", line);
            var layout = answer.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.padding = new RectOffset(10, 10, 4, 4);
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = layout.childForceExpandHeight = false;
            var text = AddText(answer, "Text", StepperPadding, TextAlignmentOptions.Center, false);
            var ring = NewRect("Ring", answer);
            // The ring ignores layout and is stretched 2 units past the answer on every side, so
            // it encircles the text without moving it.
            ring.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            ring.anchorMin = Vector2.zero;
            ring.anchorMax = Vector2.one;
            ring.offsetMin = new Vector2(-2f, -2f);
            ring.offsetMax = new Vector2(2f, 2f);
            // At build time the ring is shown only on the option equal to the current value,
            // compared with the type's default equality.
            var mark = PenMark.Add(ring, (size, hand) => PenPaths.Ring(size.x, size.y, RingStroke, hand),
                RingStroke, 0.32f, EqualityComparer<T>.Default.Equals(value, current));
            answer.gameObject.AddComponent<Image>().color = Color.clear;
            var control = PaperControl.Add<PaperControl>(answer.gameObject, () => set(value));
            // Pressing an option picks it; back input steps one option back instead.
            control.Back = () => step(-1);
            // Only the first ring becomes the row's gamepad stop.
            row.First ??= control;
            rings.Add((value, mark, text));
        }
        row.Refreshers.Add(() =>
        {
            var chosen = get();
            foreach (var (value, mark, text) in rings)
            {
                bool picked = EqualityComparer<T>.Default.Equals(value, chosen);
                mark.Shown = picked;
                PaperText.Set(text, name(value));
                // Picked text moves toward the pen colour and the rest toward faded ink; the step
                // 1 - e^(-14·dt) is frame-rate independent, e.g. at 60 frames a second each frame
                // closes about 21% of the remaining gap.
                var colour = picked ? Pen : Faded(PaperText.Ink, 0.6f);
                if (text.color != colour)
                    text.color = Color.Lerp(text.color, colour, 1f - Mathf.Exp(-14f * Time.unscaledDeltaTime));
            }
        });
    }

    private void Stepper<T>(PaperRow row, RectTransform line, Func<IReadOnlyList<T>> choices, Func<T> get,
        Func<T, string> name, Action<int> step)
    {
        var back = Arrow(line, "Back", true);
        var answer = NewRect("Answer", line);
        var width = answer.gameObject.AddComponent<LayoutElement>();
        // The answer starts at StepperWidth (140); Measure widens it later.
        width.minWidth = width.preferredWidth = StepperWidth;
        width.minHeight = 40f;
        var text = SlidingText.Add(answer, template, 28f, Pen);
        // widest holds the last joined list of option names, not a width, and starts empty so the
        // first refresh always measures.
        var widest = string.Empty;
        // stepped is the direction of the last step, 1 until the first one, and is handed to the
        // sliding text on each refresh.
        int stepped = 1;
        var underline = NewRect("Underline", answer);
        underline.anchorMin = Vector2.zero;
        underline.anchorMax = new Vector2(1f, 0f);
        underline.pivot = new Vector2(0.5f, 1f);
        // The underline is a 4 unit strip pinned to the answer's bottom edge, its pivot at the top
        // so it hangs just below the answer.
        underline.sizeDelta = new Vector2(0f, 4f);
        VectorView.Add(underline, size => FormDrawing.Line(size.x, size.y), PaperText.Ink, false);
        var forward = Arrow(line, "Forward", false);
        answer.gameObject.AddComponent<Image>().color = Color.clear;

        // The answer is as wide as the widest option, measured again whenever the options change.
        void Measure()
        {
            var all = string.Join("\n", choices().Select(name));
            // If the joined names match last time there is nothing to measure; any rename,
            // addition or removal forces a new measure.
            if (all == widest) return;
            widest = all;
            float most = 0f;
            foreach (var option in choices())
                most = Mathf.Max(most, text.Text.GetPreferredValues(name(option)).x);
            // Widest name plus 24 padding, clamped to 140..460: a 200 wide name gives 224, an 80
            // wide one 140 and a 500 wide one 460.
            width.minWidth = width.preferredWidth = Mathf.Clamp(most + StepperPadding, StepperWidth, StepperWidest);
        }

        void Go(int by)
        {
            // The direction is recorded before stepping so the next refresh can pass it to the
            // sliding text along with the new name.
            stepped = by;
            step(by);
        }

        // A press on the answer steps forward, back input steps backward, and Step receives any
        // signed step.
        var control = PaperControl.Add<PaperControl>(answer.gameObject, () => Go(1));
        control.Back = () => Go(-1);
        control.Step = Go;
        AddArrow(back, () => Go(-1));
        AddArrow(forward, () => Go(1));
        row.First = control;
        row.Refreshers.Add(() =>
        {
            // Measure runs before the text is set, so the answer is resized in the same refresh in
            // which the options change.
            Measure();
            text.Set(name(get()), stepped);
        });
    }

    private static RectTransform Arrow(Transform parent, string name, bool back)
    {
        var arrow = Fixed(parent, name, 28f, 40f);
        // The arrow's RawImage is made a raycast target so its whole area takes clicks.
        VectorView.Add(arrow, size => FormDrawing.Arrow(size.x, size.y, back), Color.clear, false)
            .GetComponent<RawImage>().raycastTarget = true;
        return arrow;
    }

    // Arrows answer a click but are never a stop on the gamepad path.
    private static void AddArrow(RectTransform arrow, Action press)
    {
        PaperControl.Add<PaperControl>(arrow.gameObject, press).navigation =
            new Navigation { mode = Navigation.Mode.None };
    }

    public void Stamp(Func<string> label, Func<string> word, Action press, Func<bool> available = null,
        Func<string> about = null, Func<bool> visible = null, Func<string> value = null,
        StampFace face = null, bool confirm = false, Func<bool> stamped = null,
        Func<float?> pose = null)
    {
        var (row, line) = FieldRow(label, about, visible, leader: true);
        // The value text is optional; without it only the stamp follows the leader.
        if (value != null)
        {
            var answer = Typed(line, "Answer", 28f, TextAlignmentOptions.BottomRight);
            row.Refreshers.Add(() => PaperText.Set(answer, value()));
        }
        var stamp = new StampMark(line, Template, word, press, face, confirm, stamped, pose);
        row.First = stamp.Control;
        // available counts as true when it is not given; its result reaches stamp.Refresh on every
        // refresh.
        row.Refreshers.Add(() => stamp.Refresh(available?.Invoke() ?? true));
        Add(row);
    }

    // The signature: a printed label, a blank with a drawn line, the signer's name written
    // large over it and a doodle placed just after the name.
    public void Signature(Func<string> label, Func<string> signer, Func<bool> visible = null)
    {
        var row = NewRow("Signature", 0f, visible);
        row.Root.GetComponent<VerticalLayoutGroup>().padding =
            new RectOffset(12, 12, 96, 10);
        var line = Line(row.Root.transform);
        // A flexible spacer pushes the label and the blank to the right end of the line.
        NewRect("Spare", line).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        var printed = AddText(line, "Label", 28f, TextAlignmentOptions.BottomRight, false);
        var blank = Fixed(line, "Blank", SignatureWidth, 56f);
        var writingLine = NewRect("Line", blank);
        writingLine.anchorMin = Vector2.zero;
        writingLine.anchorMax = new Vector2(1f, 0f);
        writingLine.pivot = new Vector2(0.5f, 0f);
        writingLine.sizeDelta = new Vector2(0f, 4f);
        VectorView.Add(writingLine, size => FormDrawing.Line(size.x, size.y), PaperText.Ink, false);
        var doodle = NewRect("Doodle", blank);
        doodle.anchorMin = doodle.anchorMax = Vector2.zero;
        doodle.pivot = new Vector2(0.5f, 0.5f);
        doodle.sizeDelta = new Vector2(150f, 128f);
        doodle.localRotation = Quaternion.Euler(0f, 0f, -8f);
        // drawn is the name the doodle was last placed for; the drawing closure reads it, so a
        // redraw uses the new name.
        var drawn = string.Empty;
        var sketch = VectorView.Add(doodle,
            size => FormDrawing.Doodle(size.x, size.y, drawn, Boil.Frame), Color.clear, true);
        var name = NewRect("Name", blank);
        name.anchorMin = Vector2.zero;
        name.anchorMax = Vector2.one;
        name.offsetMin = new Vector2(SignatureInset, 2f);
        name.offsetMax = Vector2.zero;
        var text = PaperText.Make(name.gameObject, Template, 54f, TextAlignmentOptions.BottomLeft);
        PaperText.Fit(text, 28.800001f);
        text.fontStyle = FontStyles.Italic;
        text.color = Pen;
        // The name leans 2 degrees one way while the doodle leans 8 degrees the other.
        name.localRotation = Quaternion.Euler(0f, 0f, 2f);
        row.Refreshers.Add(() =>
        {
            PaperText.Set(printed, label());
            var spoken = signer();
            PaperText.Set(text, spoken);
            // The doodle is moved and redrawn only when the name changes, not on every refresh.
            if (spoken != drawn)
            {
                drawn = spoken;
                // The doodle goes 34 past the end of the written name, capped at 360: a 200 wide
                // name ends at 16 + 200 = 216 and puts it at 250, while any name 310 or wider
                // reaches the cap.
                var end = SignatureInset + Mathf.Min(text.GetPreferredValues(spoken).x, 384f);
                doodle.anchoredPosition = new Vector2(Mathf.Min(end + 34f, 360f), 30f);
                sketch.Redraw();
            }
        });
        Add(row);
    }

    // The credits: two drawings with the makers' names placed around them, each name a link.
    public void Credits(IReadOnlyList<ValueTuple<string, Action>> makers)
    {
        var row = NewRow("Credits", 0f, null);
        row.Root.GetComponent<VerticalLayoutGroup>().padding =
            new RectOffset(2, 12, 0, 0);
        var line = Line(row.Root.transform);
        // The scrawl is a fixed 236 by 96 box with no layout of its own; the drawings and names
        // inside it are placed by hand from its bottom-left corner.
        var scrawl = Fixed(line, "Scrawl", CreditsSize.x, CreditsSize.y);
        Scribble(scrawl, "Anemone", new Vector2(64f, 56f), new Vector2(104f, 46f), -12f,
            size => FormDrawing.Anemone(size.x, size.y, Boil.Frame));
        Scribble(scrawl, "Pony", new Vector2(80f, 62f), new Vector2(168f, 42f), 9f,
            size => FormDrawing.Pony(size.x, size.y, Boil.Frame));
        var nameColour = ToColor(FormDrawing.Lead);
        for (int j = 0; j < makers.Count; j++)
        {
            // Each name drifts a little around its own spot, off the other names' phase.
            var (spot, slant) = CreditSpots[j % CreditSpots.Length];
            // With two spots, names alternate between them and each further pair moves up a full
            // CreditsSize.y: the fourth name (j = 3) takes spot (138, 13) and sits at (138, 109).
            var holder = NewRect(makers[j].Item1, scrawl);
            holder.anchorMin = holder.anchorMax = Vector2.zero;
            holder.pivot = new Vector2(0.5f, 0.5f);
            holder.anchoredPosition = spot + new Vector2(0f, CreditsSize.y * (j / CreditSpots.Length));
            var label = PaperText.Make(holder.gameObject, Template, SignatureInset, TextAlignmentOptions.Center);
            label.fontStyle = FontStyles.Italic;
            label.color = nameColour;
            // The label takes raycasts so the name itself is the link's hit area.
            label.raycastTarget = true;
            PaperText.Set(label, makers[j].Item1);
            // The holder is sized to the name plus a small margin, since nothing in the scrawl
            // sizes it.
            holder.sizeDelta = new Vector2(label.preferredWidth + 6f, label.preferredHeight + 2f);
            var control = PaperControl.Add<LinkControl>(holder.gameObject, makers[j].Item2);
            control.Text = label;
            // Only the first name becomes the row's gamepad stop.
            row.First ??= control;
            int offset = j;
            // The base position is captured once, so the wobble offsets are applied to it afresh
            // and never add up.
            var anchor = holder.anchoredPosition;
            row.Refreshers.Add(() =>
            {
                // Adding j puts each name at a different point of the cycle from its neighbour.
                int phase = (Boil.Frame + offset) % Boil.Frames;
                holder.localRotation = Quaternion.Euler(0f, 0f, slant + NameWobble[phase].z);
                holder.anchoredPosition = anchor + new Vector2(NameWobble[phase].x, NameWobble[phase].y);
            });
        }
        // The spacer takes the remaining width so the scrawl stays at the left of the line.
        NewRect("Spare", line).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        Add(row);
    }

    /// <summary>
    /// Places one drawing by hand inside the scrawl at a given size, centre and tilt, anchored to
    /// the scrawl's bottom-left corner.
    /// </summary>
    private static void Scribble(RectTransform scrawl, string name, Vector2 size, Vector2 spot,
        float slant, Func<Vector2, string> drawing)
    {
        var rect = NewRect(name, scrawl);
        rect.anchorMin = rect.anchorMax = Vector2.zero;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = size;
        rect.anchoredPosition = spot;
        rect.localRotation = Quaternion.Euler(0f, 0f, slant);
        VectorView.Add(rect, drawing, Color.clear, true);
    }
}
