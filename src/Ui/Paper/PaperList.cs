/*
 * Holds the state shared by every builder: the content root that rows go under, the text template
 * taken from the game's button, the heading counter, a count of Clears, and the ordered rows and
 * back handlers. Builders in the partial files add rows here. Refresh reruns every row's
 * refreshers, Clear destroys the rows and resets numbering, and FirstSelectable walks the active
 * rows for the first usable control. Badge grids, tables whose lines are reused, struck out and
 * retyped as entries change, custom rows and clones of the game's button are built here too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BetterCoop.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.ControllerSupport;

namespace BetterCoop.Ui.Paper;

// A list built in the paper's language. Every building block is a transparent row in the
// game's own vertical group, so the menu's order and sizes keep working; headings are
// underlined by hand, fields are "label ....... value", flags are boxes and stamps.
// Controller friendly: every stop is a genuine Selectable (stamp, ring, box).
internal sealed partial class PaperList
{
    public const float FieldHeight = 56f;
    public const float HeaderHeight = 84f;
    private const float RuleHeight = 5f;
    /// <summary>
    /// Field answers wait TypeInDelay plus TypeInStep per earlier row, the added part capped at
    /// TypeInLongest.
    /// </summary>
    private const float TypeInDelay = 0.25f;
    private const float TypeInStep = 0.05f;
    private const float TypeInLongest = 0.9f;
    private const float TableGap = 12f;
    /// <summary>
    /// Table lines are spaced by TableLineStep, shrunk for long lists so the first batch's delays
    /// span under TableTyping seconds.
    /// </summary>
    private const float TableLineStep = 0.09f;
    private const float TableTyping = 1.2f;
    private const float LeaderHeight = 10f;
    private const float CheckSize = 46f;
    private const float SignatureWidth = 400f;
    private const float SignatureInset = 16f;
    private const float StampHeight = 56f;
    private const float RingPadding = 10f;
    private const float RingStroke = 2.8f;
    private const float StepperWidth = 140f;
    private const float StepperWidest = 460f;
    private const float StepperPadding = 24f;
    private const float BadgePatch = 150f;
    private const float TableColumnWidth = 170f;

    /// <summary>
    /// Size of the credits' drawing box, and the height each further pair of names climbs.
    /// </summary>
    private static readonly Vector2 CreditsSize = new(236f, 96f);

    // Where each credited name sits in the credits' ink area, and how far it leans.
    private static readonly (Vector2 Centre, float Slant)[] CreditSpots =
    {
        (new Vector2(50f, 38f), 13f),
        (new Vector2(138f, 13f), -19f),
    };

    // How far each credited name drifts and how far it leans around its own mark: a few pixels
    // and a fraction of a degree, cycling through the four poses.
    private static readonly Vector3[] NameWobble =
    {
        new(0f, 0f, 0f),
        new(0.6f, -0.4f, 0.7f),
        new(-0.5f, 0.3f, -0.5f),
        new(0.3f, 0.5f, 0.4f),
    };

    // A ribbon in its own cell, each tilted by one of these corner tilts.
    private static readonly Vector2 BadgeCell = new(250f, 290f);
    /// <summary>
    /// Tilts cycle every four badges, matching the four wide grid, so every cell in a column has
    /// the same tilt.
    /// </summary>
    private static readonly float[] BadgeTilts = { -6f, 4f, -3f, 7f };

    private readonly RectTransform content;
    private readonly TMP_Text template;
    /// <summary>
    /// section numbers headings and is reset by Clear.
    /// </summary>
    private int section;
    /// <summary>
    /// fills counts Clears and is never reset; builders compare it with 1 to tell the list's first
    /// builds from later ones.
    /// </summary>
    private int fills;
    private readonly List<PaperRow> rows = new();
    /// <summary>
    /// Back handlers in registration order, asked in turn by Back.
    /// </summary>
    private readonly List<Func<bool>> backs = new();

    public PaperList(RectTransform content, Button buttonTemplate)
    {
        this.content = content;
        // The text template is found among the button's children, inactive ones included.
        template = buttonTemplate.GetComponentInChildren<TMP_Text>(true);
        PaperControl.UseSoundsOf(buttonTemplate);
    }

    public IReadOnlyList<PaperRow> Rows => rows;

    public TMP_Text Template => template;

    public static Color Pen => ToColor(FormDrawing.Pen);

    public static Color StampRed => ToColor(FormDrawing.StampRed);

    // A copy of the game's own button with its localisation switched off and a fresh click
    // handler; a mouse click leaves no selection behind.
    public static Button CloneButton(Button template, Transform parent, string name, Action onClick)
    {
        var copy = UnityEngine.Object.Instantiate(template.gameObject, parent);
        copy.name = name;
        // Every localised text in the copy, inactive ones included, is disabled and stops setting
        // its own text.
        foreach (var localized in copy.GetComponentsInChildren<LocalizedText>(true))
        {
            localized.autoSet = false;
            localized.enabled = false;
        }
        var button = copy.GetComponent<Button>();
        // A new event drops every listener the copy brought from the template, so only onClick
        // runs.
        button.onClick = new Button.ButtonClickedEvent();
        button.onClick.AddListener(() =>
        {
            // An exception from onClick is reported under the button's name instead of escaping
            // the listener, and the selection clearing below still runs.
            try
            {
                onClick();
            }
            catch (Exception e)
            {
                Guard.Report(name, e);
            }
            // Outside gamepad use the selection is cleared after a click, so a mouse click leaves
            // no highlighted button, while with a gamepad the selection stays where it is.
            if (InputHandler.GetCurrentUsedInputScheme() != InputScheme.Gamepad && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(null);
        });
        button.navigation = new Navigation { mode = Navigation.Mode.Automatic };
        return button;
    }

    // Each earned ribbon in its own cell of a four wide grid.
    public void Badges(Func<IReadOnlyList<BadgeCard>> read, Func<bool> visible = null)
    {
        // The number of cells is fixed by the cards read at build time; later refreshes only
        // rewrite those cells.
        var cards = read();
        var row = NewRow("Badges", 0f, visible, TextAnchor.UpperLeft);
        var grid = NewRect("Grid", row.Root.transform);
        var layout = grid.gameObject.AddComponent<GridLayoutGroup>();
        layout.cellSize = BadgeCell;
        layout.spacing = new Vector2(TableGap, 18f);
        layout.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        layout.constraintCount = 4;
        layout.childAlignment = TextAnchor.UpperCenter;
        for (int i = 0; i < cards.Count; i++)
        {
            var card = cards[i];

            var cell = NewRect(card.Kind.ToString(), grid);
            var stack = cell.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.childAlignment = TextAnchor.UpperCenter;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = stack.childForceExpandHeight = false;
            stack.spacing = 2f;

            var patch = Fixed(cell, "Patch", BadgePatch, BadgePatch);
            var face = Fill(NewRect("Face", patch));
            face.localRotation = Quaternion.Euler(0f, 0f, BadgeTilts[i % BadgeTilts.Length]);
            var kind = card.Kind;
            // kind is copied so each drawing keeps its own card's kind.
            VectorView.Add(face, size => FormDrawing.Badge(size.x, size.y, kind, Boil.Frame), Color.clear, true);

            var title = AddText(cell, "Title", 28f, TextAlignmentOptions.Center, true);
            title.fontStyle = FontStyles.Bold;
            var winners = AddText(cell, "Winners", StepperPadding, TextAlignmentOptions.Center, true);
            Wrap(winners);
            winners.color = Pen;
            var amount = AddText(cell, "Amount", 20f, TextAlignmentOptions.Center, true);
            amount.color = Faded(PaperText.Ink, 0.7f);

            var index = i;
            row.Refreshers.Add(() =>
            {
                // Every cell reads its own card afresh; a card that is gone keeps its first reading.
                var latest = read();
                var shown = index < latest.Count ? latest[index] : card;
                PaperText.Set(title, shown.Title);
                PaperText.Set(winners, shown.Winners);
                PaperText.Set(amount, shown.Amount);
            });
        }
        Add(row);
    }

    // A table: a head line over a drawn rule, column rules behind the body, and one line
    // per entry that types in when it arrives and is struck out when it goes.
    public void Table(Func<IReadOnlyList<string>> heads, Func<IReadOnlyList<TableEntry>> entries,
        Func<string> empty = null, Func<bool> visible = null)
    {
        // The column count is fixed at build time: later heads beyond it are ignored, and missing
        // heads or cells show as empty.
        int columns = heads().Count;
        var row = NewRow("Table", 0f, visible, TextAnchor.UpperLeft);
        row.Root.GetComponent<VerticalLayoutGroup>().spacing = 2f;
        var headLine = Line(row.Root.transform);
        var headTexts = new List<TMP_Text>();
        for (int i = 0; i < columns; i++)
        {
            var head = Cell(headLine, i, 20f);
            head.fontStyle = FontStyles.Bold | FontStyles.SmallCaps;
            head.characterSpacing = 2f;
            head.color = Faded(PaperText.Blue, 0.85f);
            headTexts.Add(head);
        }
        AddDrawing(row.Root.transform, "Rule", RuleHeight, size => FormDrawing.HeadingRule(size.x, size.y));
        var body = NewRect("Body", row.Root.transform);
        // The ruling ignores layout, stretches over the row inset by the row's padding (12 at the
        // sides, 6 top and bottom), and is moved to the first child so it draws behind everything
        // else.
        var ruling = NewRect("Ruling", row.Root.transform);
        ruling.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        ruling.anchorMin = Vector2.zero;
        ruling.anchorMax = Vector2.one;
        ruling.offsetMin = new Vector2(12f, 6f);
        ruling.offsetMax = new Vector2(-12f, -6f);
        ruling.SetAsFirstSibling();
        // Column rule positions are measured from the head texts each time the drawing is made.
        VectorView.Add(ruling, size => FormDrawing.ColumnRules(size.x, size.y, ColumnLines(ruling, headTexts)),
            Color.clear, false);
        var stack = body.gameObject.AddComponent<VerticalLayoutGroup>();
        stack.childControlWidth = stack.childControlHeight = true;
        stack.childForceExpandWidth = true;
        stack.childForceExpandHeight = false;
        stack.spacing = 2f;
        TMP_Text none = null;
        if (empty != null)
        {
            none = AddText(row.Root.transform, "Empty", 20f, TextAlignmentOptions.Left, true);
            none.fontStyle = FontStyles.Italic;
            none.color = Faded(PaperText.Ink, 0.75f);
        }
        var lines = new List<(GameObject Line, CanvasGroup Group, TMP_Text[] Cells, CorrectionTape Tape)>();
        // Lines from the first refresh pass opening and wait TypeInDelay plus their index times
        // step; lines added by later refreshes pass true and start with no delay.
        bool opening = fills <= 1;
        bool firstLines = true;
        row.Refreshers.Add(() =>
        {
            var titles = heads();
            for (int i = 0; i < columns; i++)
                PaperText.Set(headTexts[i], i < titles.Count ? titles[i] : string.Empty);
            var list = entries();
            // 20 entries give min(0.09, 1.2 / 20) = 0.06 between lines, 5 entries give 0.09, and
            // an empty list divides by 1 rather than 0.
            float step = Mathf.Min(TableLineStep, TableTyping / Mathf.Max(1, list.Count));
            // Within the table, lines are only added: the pool grows to the longest list seen, and
            // spare lines are struck out rather than destroyed.
            while (lines.Count < list.Count)
            {
                var line = Line(body);
                line.gameObject.AddComponent<LayoutElement>().minHeight = 36f;
                var group = line.gameObject.AddComponent<CanvasGroup>();
                var ruled = NewRect("Ruled", line).gameObject.AddComponent<Image>();
                ruled.raycastTarget = false;
                ruled.color = Faded(PaperText.Dash, 0.45f);
                ruled.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
                var rule = ruled.rectTransform;
                rule.anchorMin = Vector2.zero;
                rule.anchorMax = new Vector2(1f, 0f);
                rule.pivot = new Vector2(0.5f, 1f);
                rule.sizeDelta = new Vector2(0f, 1.2f);
                rule.anchoredPosition = new Vector2(0f, -1f);
                var cells = new TMP_Text[columns];
                for (int i = 0; i < columns; i++)
                {
                    cells[i] = Cell(line, i, StepperPadding);
                    cells[i].color = PaperText.Ink;
                    Typewritten.Add(cells[i], !firstLines | opening,
                        firstLines ? TypeInDelay + lines.Count * step : 0f);
                }
                // CorrectionTape is given the line's index, which is the count before the add.
                lines.Add((line.gameObject, group, cells, CorrectionTape.Add(line, group, lines.Count)));
            }
            firstLines = false;
            for (int i = 0; i < lines.Count; i++)
            {
                // A line past the list's end is struck out while it is still active, and an
                // inactive one is left alone.
                if (i >= list.Count)
                {
                    if (lines[i].Line.activeSelf)
                        lines[i].Tape.Strike();
                    continue;
                }
                // A line that comes back, whether hidden or still being struck out, has its tape
                // lifted, is shown again and types every cell in again.
                if (!lines[i].Line.activeSelf || lines[i].Tape.Striking)
                {
                    lines[i].Tape.Lift();
                    lines[i].Line.SetActive(true);
                    foreach (var cell in lines[i].Cells)
                        cell.GetComponent<Typewritten>().TypeAgain();
                }
                // Faint entries show at 0.45 alpha.
                lines[i].Group.alpha = list[i].Faint ? 0.45f : 1f;
                for (int c = 0; c < columns; c++)
                    PaperText.Set(lines[i].Cells[c], c < list[i].Cells.Count ? list[i].Cells[c] : string.Empty);
            }
            if (none != null)
            {
                bool isEmpty = list.Count == 0;
                // The empty note is toggled only when its state changes.
                if (none.gameObject.activeSelf != isEmpty)
                    none.gameObject.SetActive(isEmpty);
                PaperText.Set(none, empty());
            }
        });
        Add(row);
    }

    // The first column stretches and ends in an ellipsis; the others are fixed and shrink to fit.
    private TMP_Text Cell(RectTransform line, int column, float size)
    {
        if (column == 0)
        {
            var first = AddText(line, "Cell", size, TextAlignmentOptions.BottomLeft, true);
            first.overflowMode = TextOverflowModes.Ellipsis;
            return first;
        }
        var cell = Fixed(line, "Cell", TableColumnWidth, 0f);
        var layout = cell.GetComponent<LayoutElement>();
        // A LayoutElement value of -1 means unset, so the cell's height follows its text instead
        // of the 0 that Fixed gave it.
        layout.minHeight = -1f;
        layout.preferredHeight = -1f;
        var text = PaperText.Make(cell.gameObject, template, size, TextAlignmentOptions.BottomRight);
        // PaperText.Fit is given 70% of the size, e.g. 24 becomes 16.8.
        PaperText.Fit(text, size * 0.7f);
        return text;
    }

    /// <summary>
    /// Returns one x per column boundary in the ruling's local space, measured from its left edge.
    /// Each head after the first is taken at its left edge, converted through world space into
    /// ruling space, and moved back by half the 12 gap, e.g. a head starting 300 in gives a rule at
    /// 294.
    /// </summary>
    private static IReadOnlyList<float> ColumnLines(RectTransform ruling, IReadOnlyList<TMP_Text> heads)
    {
        var lines = new List<float>();
        var rect = ruling.rect;
        for (int i = 1; i < heads.Count; i++)
        {
            var head = heads[i].rectTransform;
            var corner = ruling.InverseTransformPoint(head.TransformPoint(new Vector3(head.rect.xMin, 0f, 0f)));
            lines.Add(corner.x - rect.xMin - TableGap / 2f);
        }
        return lines;
    }

    // A free block for pages whose shape none of the building blocks share. It joins the
    // page and the gamepad path like every other block.
    public RectTransform Custom(string name, Action refresh, Func<Selectable> first = null,
        Func<bool> visible = null)
    {
        var row = NewRow(name, 0f, visible);
        row.Refreshers.Add(refresh);
        // first, when given, is asked each time FirstSelectable runs and is preferred over First.
        row.FirstOf = first;
        Add(row);
        return row.Root.transform as RectTransform;
    }

    public void OnBack(Func<bool> back)
    {
        backs.Add(back);
    }

    /// <summary>
    /// Handlers are asked in order and the first that returns true stops the rest; with no
    /// handlers, Back is false.
    /// </summary>
    public bool Back() => backs.Any(back => back());

    public StampMark AddStamp(Transform parent, Func<string> word, Action press, StampFace face = null)
    {
        return new StampMark(parent, template, word, press, face, false, null, null);
    }

    public void Clear()
    {
        foreach (var row in rows)
        {
            // Deactivating first hides the row at once, since Destroy only takes effect at the end
            // of the frame.
            row.Root.SetActive(false);
            UnityEngine.Object.Destroy(row.Root);
        }
        rows.Clear();
        backs.Clear();
        section = 0;
        fills++;
    }

    public void Refresh()
    {
        foreach (var row in rows)
            row.Refresh();
    }

    /// <summary>
    /// Walks rows in build order, skipping rows hidden in the hierarchy, and returns the first
    /// control that exists and is active and enabled, or null when there is none.
    /// </summary>
    public Selectable FirstSelectable() =>
        rows.Where(r => r.Root.activeInHierarchy)
            .Select(r => r.FirstOf?.Invoke() ?? r.First)
            .FirstOrDefault(s => s != null && s.isActiveAndEnabled);
}
