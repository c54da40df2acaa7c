/*
 * Draws the pair board from a PairDraft. Each pair is a row with its carrier and rider cells, and
 * the unpaired players follow in a second grid. Every cell becomes a SlotView kept in slots; on an
 * editable board a SlotControl on each cell sends presses and drags back to the board. PickUp
 * fades the source cell and makes a tilted ghost copy, which Follow moves each LateUpdate and uses
 * to mark the seat under it. A press or drag-end on another seat then drops the ghost and asks the
 * draft to move the actor, reporting accepted moves through the moved callback. Redraw records
 * positions with Places, rebuilds everything, and glides each photo from its recorded place, while
 * released carries the ghost's last position from Press into that record.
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
using Component = UnityEngine.Component;
using Mouse = UnityEngine.InputSystem.Mouse;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Screen = UnityEngine.Screen;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// The Pair Assignment board: each pair's two photos under the pair's number, the unpaired players
/// below. A photo is lifted by a press or a drag and set down on another place; the change itself
/// lives in <see cref="PairDraft" />.
/// </summary>
internal sealed class PairBoard : MonoBehaviour
{
    /// <summary>
    /// Sizes come from ScoutPhoto so the cells match the photos drawn into them; a cell is a photo
    /// plus its caption.
    /// </summary>
    public const float PhotoWidth = ScoutPhoto.Width;
    public const float PhotoHeight = ScoutPhoto.PhotoHeight;
    private const float CaptionHeight = ScoutPhoto.CaptionHeight;
    private const float CellHeight = PhotoHeight + CaptionHeight;
    private const float PairLabelHeight = 40;
    private const float PartnerGap = 8;
    /// <summary>
    /// A pair cell holds two photos side by side; the rider's cell starts at PhotoWidth +
    /// PartnerGap in LayOut.
    /// </summary>
    private const float PairWidth = PhotoWidth * 2 + PartnerGap;
    /// <summary>
    /// Column counts for the two grids; further cells wrap onto new rows through FixedColumnCount.
    /// </summary>
    private const int PairsPerRow = 4;
    private const int UnpairedPerRow = 8;

    /// <summary>
    /// Filled by Build right after AddComponent, so a board not made through Build has none of
    /// these set.
    /// </summary>
    private PairDraft draft = null!;
    private IPortraits portraits = null!;
    private Func<int, string> nameOf = null!;
    private Action<int> moved = null!;
    private TMP_Text template = null!;
    private bool editable;

    /// <summary>
    /// One view per drawn place, in layout order, which is also the order First searches; emptied
    /// and refilled by Redraw.
    /// </summary>
    private readonly List<SlotView> slots = [];
    /// <summary>
    /// The slot whose photo is lifted, or null; ghost is its floating copy and marked the seat
    /// highlighted under it.
    /// </summary>
    private Slot? held;
    private RectTransform? ghost;
    private SlotView? marked;
    /// <summary>
    /// Set by Press just before a move, so Places reports the moved actor at the spot it was
    /// released rather than at its old seat.
    /// </summary>
    private (int ActorNumber, Vector3 At)? released;

    /// <summary>
    /// Adds the board to root and lays it out at once; moved receives the actor number after each
    /// accepted move.
    /// </summary>
    public static PairBoard Build(RectTransform root, TMP_Text template, PairDraft draft,
        IPortraits portraits, Func<int, string> nameOf, bool editable, Action<int> moved)
    {
        var board = root.gameObject.AddComponent<PairBoard>();
        board.template = template;
        board.draft = draft;
        board.portraits = portraits;
        board.nameOf = nameOf;
        board.editable = editable;
        board.moved = moved;
        board.LayOut(root);
        return board;
    }

    /// <summary>Re-draws after the assignment changes, gliding each photo from where it was.</summary>
    public void Redraw()
    {
        // Positions have to be read before the old children are destroyed.
        var before = Places();
        released = null;
        // Clears the held slot, mark and ghost so nothing points at a view about to be destroyed.
        Drop();
        slots.Clear();
        foreach (Transform child in transform)
        {
            // Destroy only takes effect at the end of the frame, so the child is deactivated first
            // to keep the old rows out of the immediate rebuild below.
            child.gameObject.SetActive(false);
            Object.Destroy(child.gameObject);
        }
        var root = (RectTransform)transform;
        LayOut(root);

        // Rebuild from the outermost layout group holding the board, so every row is measured
        // once this returns.
        var outer = root;
        // Climbs while the parent carries a LayoutGroup and stops at the first parent without one.
        while (outer.parent is RectTransform parent && parent.GetComponent<LayoutGroup>() != null)
        {
            outer = parent;
        }
        LayoutRebuilder.ForceRebuildLayoutImmediate(outer);
        VectorView.DrawAll(root);
        // Runs after the rebuild so the seats already stand at their new positions when each glide
        // starts.
        GlideFrom(before);
    }

    /// <summary>The first control on the board, or null when it has none.</summary>
    public Selectable? First =>
        slots.Select(s => s.Control).FirstOrDefault(c => c != null);

    /// <summary>Puts a carried photo back; false when none is carried.</summary>
    public bool PutBack()
    {
        if (held is null)
        {
            return false;
        }
        Drop();
        return true;
    }

    /// <summary>
    /// Selects the control of the seat holding the actor; does nothing when the actor is not on the
    /// board, the board has no controls, or there is no EventSystem.
    /// </summary>
    public void Select(int actor)
    {
        var seat = draft.Find(actor) is { } slot
            ? slots.FirstOrDefault(s => s.Slot == slot)
            : null;
        if (seat?.Control is not null && EventSystem.current != null)
        {
            EventSystem.current.SetSelectedGameObject(seat.Control.gameObject);
        }
    }

    /// <summary>
    /// With nothing held, a press on an occupied seat lifts it and one on an empty seat is ignored.
    /// Pressing the source seat again puts the photo back; any other seat receives the carried
    /// actor.
    /// </summary>
    internal void Press(SlotView view)
    {
        if (held is not { } source)
        {
            if (draft.At(view.Slot) is not null)
            {
                PickUp(view);
            }
            return;
        }

        if (source == view.Slot)
        {
            Drop();
            return;
        }

        // The source seat held an actor when it was lifted, which the non-null assertion relies
        // on.
        var actorNumber = draft.At(source)!.Value;
        if (ghost != null)
        {
            // Freeze it where it was lifted, before Drop destroys the object: the move below
            // recomputes every row's height, which moves that seat before the photo can glide
            // to it.
            released = (actorNumber, ghost.position);
        }
        // Dropping before the move clears the faded source and the ghost whether or not the draft
        // accepts it.
        Drop();
        if (draft.Move(source, view.Slot))
        {
            Plugin.Verbose($"Moved {actorNumber} on the Pair Assignment board to {view.Slot}.");
            moved(actorNumber);
        }
        else
        {
            // No redraw follows a refused move, so the frozen point is not kept for a later one.
            released = null;
        }
    }

    /// <summary>Where every photo is, so a move can glide instead of jump: rows reshuffle.</summary>
    public IReadOnlyDictionary<int, Vector3> Places()
    {
        // Keyed by actor number; seats without an actor or without Content are left out.
        var places = new Dictionary<int, Vector3>();
        foreach (var view in slots)
        {
            if (draft.At(view.Slot) is { } actor && view.Content != null)
            {
                places[actor] = view.Content.transform.position;
            }
        }
        // The frozen release point replaces the moved actor's entry taken from its old seat.
        if (released is { } drop)
        {
            places[drop.ActorNumber] = drop.At;
        }
        return places;
    }

    /// <summary>
    /// For each occupied seat, glides the photo and its mount from the actor's recorded place,
    /// passing null when the actor had none.
    /// </summary>
    public void GlideFrom(IReadOnlyDictionary<int, Vector3> before)
    {
        foreach (var view in slots)
        {
            if (draft.At(view.Slot) is not { } actor)
            {
                continue;
            }
            Vector3? from = before.TryGetValue(actor, out var p) ? p : null;
            // AddSlot gives every view a Content, so the assertion holds for all slots.
            Glide.Start((RectTransform)view.Content!.transform, from);
            if (view.Mount != null)
            {
                Glide.Start(view.Mount, from);
            }
        }
    }

    /// <summary>
    /// A drag lifts only when nothing is carried yet, so a drag started while a pressed photo is
    /// held leaves it in hand.
    /// </summary>
    internal void BeginDrag(SlotView view)
    {
        if (held is null && draft.At(view.Slot) is not null)
        {
            PickUp(view);
        }
    }

    /// <summary>
    /// The seat is the one whose rect contains the object under the pointer. The ghost blocks no
    /// raycasts, so that object is the seat beneath it. Ending outside every seat puts the photo
    /// back, and ending on a seat acts as a press there, so the source seat also puts it back.
    /// </summary>
    internal void EndDrag(PointerEventData eventData)
    {
        if (held is null)
        {
            return;
        }

        var under = eventData.pointerCurrentRaycast.gameObject;
        var seat = under == null ? null : slots.FirstOrDefault(s =>
            under.transform.IsChildOf(s.Rect));
        if (seat is null)
        {
            Drop();
        }
        else
        {
            Press(seat);
        }
    }

    private void PickUp(SlotView view)
    {
        held = view.Slot;
        view.Faded = true;

        // The ghost ignores layout so the board's groups never place it; centred anchors and pivot
        // make localPosition its centre.
        ghost = PaperList.NewRect("Held", transform);
        ghost.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        ghost.anchorMin = ghost.anchorMax = new Vector2(0.5f, 0.5f);
        ghost.pivot = new Vector2(0.5f, 0.5f);
        // Slightly larger than a cell and turned 3 degrees so it reads as a card lifted off the
        // board.
        ghost.sizeDelta = new Vector2(PhotoWidth + 16, CellHeight + 12);
        ghost.localRotation = Quaternion.Euler(0, 0, 3);
        VectorView.Add(ghost, s => FormDrawing.Card(s.x, s.y, true), Color.clear);

        var photo = PaperList.NewRect("Print", ghost);
        photo.anchorMin = Vector2.zero;
        photo.anchorMax = Vector2.one;
        photo.offsetMin = new Vector2(6, 8);
        // Insets the print inside the card: 6 left, 8 bottom, 10 right and 4 top.
        photo.offsetMax = new Vector2(-10, -4);
        Portrait(photo, draft.At(view.Slot)!.Value, view.Slot.Kind);

        var group = ghost.gameObject.AddComponent<CanvasGroup>();
        // Lets pointer events pass through to the seats beneath, which EndDrag and the mouse
        // marking depend on.
        group.blocksRaycasts = false;
        group.interactable = false;
        // Last sibling, so it draws over every row.
        ghost.SetAsLastSibling();
        VectorView.DrawAll(ghost);
        // Places the ghost at once instead of waiting for the next LateUpdate.
        Follow();
    }

    /// <summary>
    /// With nothing held it still clears the mark and any leftover ghost.
    /// </summary>
    private void Drop()
    {
        if (held is { } source && slots.FirstOrDefault(s => s.Slot == source) is { } view)
        {
            view.Faded = false;
        }
        held = null;
        Mark(null);
        if (ghost != null)
        {
            Destroy(ghost.gameObject);
            ghost = null;
        }
    }

    /// <summary>
    /// Keeps the ghost on the pointer or selection each frame; an error is reported through
    /// Guard.Report instead of escaping the frame.
    /// </summary>
    private void LateUpdate()
    {
        try
        {
            if (held is not null)
            {
                Follow();
            }
        }
        catch (Exception error)
        {
            Guard.Report($"{nameof(PairBoard)}.{nameof(LateUpdate)}", error);
        }
    }

    /// <summary>
    /// Hiding the board while carrying a photo puts it back, so no ghost or faded seat remains.
    /// </summary>
    private void OnDisable()
    {
        if (held is not null)
        {
            Drop();
        }
    }

    // Held over the selected seat with a gamepad, under the mouse pointer otherwise.
    private void Follow()
    {
        if (ghost == null)
        {
            return;
        }

        var root = (RectTransform)transform;
        SlotView? seat = null;
        var selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // On a gamepad the ghost sits by the selected seat, which is also the one marked.
        if (InputHandler.GetCurrentUsedInputScheme() ==
            InputScheme.Gamepad && selected != null)
        {
            seat = slots.FirstOrDefault(s =>
                s.Control != null && s.Control.gameObject == selected);
        }
        if (seat is not null)
        {
            var center = seat.Rect.TransformPoint(seat.Rect.rect.center);
            // Offset 18 right and 18 down from the seat's centre, in the board's local space.
            ghost.localPosition = (Vector2)root.InverseTransformPoint(center) + new Vector2(18, -18);
        }
        else if (Mouse.current is { } mouse)
        {
            // RectTransformUtility takes a null camera for overlay canvases and the canvas camera
            // otherwise.
            var canvas = GetComponentInParent<Canvas>().rootCanvas;
            var eye = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            var point = mouse.position.ReadValue();
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(root, point, eye, out var local))
            {
                ghost.localPosition = local;
            }
            // The marked seat is the one under the mouse; it stays null when the pointer is
            // outside every seat.
            seat = slots.FirstOrDefault(s =>
                RectTransformUtility.RectangleContainsScreenPoint(s.Rect, point, eye));
        }
        Mark(seat);
    }

    /// <summary>
    /// Keeps at most one seat marked; marking the same view again does nothing.
    /// </summary>
    private void Mark(SlotView? view)
    {
        if (ReferenceEquals(marked, view))
        {
            return;
        }
        if (marked is not null)
        {
            marked.Marked = false;
        }
        marked = view;
        if (marked is not null)
        {
            marked.Marked = true;
        }
    }

    /// <summary>
    /// Rows with both places empty are new pairs and are drawn only when editable. Numbers count
    /// only drawn rows that are not new, so rows [A,B], [empty,empty], [C,D] read 1, new, 2.
    /// </summary>
    private void LayOut(RectTransform root)
    {
        // A pair cell's height adds the number label above the photos.
        var grid = Grid(root, "Pairs", new Vector2(PairWidth, PhotoHeight + CaptionHeight + PairLabelHeight),
            PairsPerRow, new Vector2(22, 12));
        var number = 0;
        for (var i = 0; i < draft.Rows.Count; i++)
        {
            var (carrier, rider) = draft.Rows[i];
            var isNew = carrier is null && rider is null;
            if (!isNew || editable)
            {
                var row = PaperList.NewRect("Pair", grid.transform);

                // The pair's number sits above its two photos, in blue. A new pair has no number
                // yet, so its place is labelled as new instead.
                var label = PaperList.NewRect("Number", row);
                label.anchorMin = new Vector2(0, 1);
                label.anchorMax = Vector2.one;
                label.pivot = new Vector2(0.5f, 1);
                label.sizeDelta = new Vector2(0, PairLabelHeight);
                var text = Text(label, isNew ? Strings.MenuNewPair : Strings.MenuPairNumber(++number),
                    24, TextAlignmentOptions.Top);
                text.fontStyle = FontStyles.Bold;
                text.color = isNew ? PaperList.Faded(PaperText.Blue, 0.5f) : PaperText.Blue;

                AddSlot(Cell(row, 0), new Slot(SlotKind.Carrier, i));
                AddSlot(Cell(row, PhotoWidth + PartnerGap), new Slot(SlotKind.Rider, i));
                // Moved last so the label draws over both cells.
                label.SetAsLastSibling();
            }
        }

        // A read-only board with nobody unpaired omits the heading and grid entirely.
        if (draft.Unpaired.Count == 0 && !editable)
        {
            return;
        }

        var title = PaperList.NewRect("UnpairedTitle", root);
        var spacer = title.gameObject.AddComponent<LayoutElement>();
        spacer.minHeight = spacer.preferredHeight = 44;
        var heading = Text(title, Strings.MenuUnpaired, 24, TextAlignmentOptions.Bottom);
        heading.fontStyle = FontStyles.Bold;

        var loose = Grid(root, "Unpaired", new Vector2(PhotoWidth, CellHeight), UnpairedPerRow, new Vector2(10, 12));
        // An editable board gets one spare empty seat as a drop target; 3 unpaired players give
        // cells 0 to 3.
        var count = draft.Unpaired.Count + (editable ? 1 : 0);
        for (var i = 0; i < count; i++)
        {
            AddSlot(PaperList.NewRect("Cell", loose.transform), new Slot(SlotKind.Unpaired, i));
        }
    }

    /// <summary>
    /// A cell fixed to the pair's top-left at x, just below the number label.
    /// </summary>
    private static RectTransform Cell(RectTransform pair, float x)
    {
        var cell = PaperList.NewRect("Cell", pair);
        cell.anchorMax = cell.anchorMin = new Vector2(0, 1);
        cell.pivot = new Vector2(0, 1);
        cell.sizeDelta = new Vector2(PhotoWidth, PhotoHeight + CaptionHeight);
        cell.anchoredPosition = new Vector2(x, -PairLabelHeight);
        return cell;
    }

    private static GridLayoutGroup Grid(Transform root, string name, Vector2 cell, int columns, Vector2 spacing)
    {
        var grid = PaperList.NewRect(name, root).gameObject.AddComponent<GridLayoutGroup>();
        grid.cellSize = cell;
        grid.spacing = spacing;
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = columns;
        grid.childAlignment = TextAnchor.UpperCenter;
        return grid;
    }

    /// <summary>
    /// An occupied seat gets the portrait in Content and the corners in Mount; an empty one gets a
    /// slot drawing and a faded caption.
    /// </summary>
    private void AddSlot(RectTransform rect, Slot slot)
    {
        var view = new SlotView(slot, rect);
        var actor = draft.At(slot);

        var content = PaperList.NewRect("Content", rect);
        content.anchorMin = Vector2.zero;
        content.anchorMax = Vector2.one;
        content.offsetMin = content.offsetMax = Vector2.zero;
        view.Content = content.gameObject.AddComponent<CanvasGroup>();
        if (actor is { } number)
        {
            Portrait(content, number, slot.Kind);
            var mount = PaperList.NewRect("Mount", rect);
            mount.anchorMin = Vector2.zero;
            mount.anchorMax = Vector2.one;
            mount.offsetMin = mount.offsetMax = Vector2.zero;
            ScoutPhoto.Corners(mount, number);
            view.Mount = mount;
        }
        else
        {
            VectorView.Add(ScoutPhoto.PhotoArea(content), s => FormDrawing.Slot(s.x, s.y, false), Color.clear);
            Text(ScoutPhoto.Caption(content),
                    slot.Kind == SlotKind.Unpaired ? Strings.MenuDropHere : Strings.MenuEmptyPlace,
                    20, TextAlignmentOptions.Top)
                .color = PaperList.Faded(PaperText.Ink, 0.45f);
        }

        // Drawn over the photo area while the held photo is over this seat.
        view.Mark = VectorView.Add(ScoutPhoto.PhotoArea(rect), s => FormDrawing.Slot(s.x, s.y, true), Color.clear)
            .GetComponent<RawImage>();
        // Hidden until the seat is marked.
        view.Mark.enabled = false;

        if (editable)
        {
            // A clear Image gives the cell a raycast target, so presses and drags reach the
            // control across the whole cell.
            rect.gameObject.AddComponent<Image>().color = Color.clear;
            var control = PaperControl.Add<SlotControl>(rect.gameObject);
            control.Board = this;
            control.View = view;
            control.Visual = content;
            // The mount is scaled together with the photo when the control lifts or sinks.
            control.Companion = view.Mount;
            control.Pressed = () => Press(view);
            control.Back = () => PutBack();
            view.Control = control;
        }

        slots.Add(view);
    }

    /// <summary>
    /// Carrier and rider photos get a role caption; unpaired ones get none.
    /// </summary>
    private void Portrait(RectTransform parent, int actor, SlotKind kind) =>
        ScoutPhoto.Add(parent, template, portraits, actor, nameOf(actor),
            kind == SlotKind.Unpaired ? null : Strings.RoleOf(kind == SlotKind.Carrier), ScoutPhoto.Mount.Loose);

    /// <summary>
    /// Text stretched over the whole rect, styled from the template.
    /// </summary>
    private TMP_Text Text(RectTransform rect, string value, float size, TextAlignmentOptions alignment)
    {
        var part = PaperList.NewRect("Text", rect);
        part.anchorMin = Vector2.zero;
        part.anchorMax = Vector2.one;
        part.offsetMin = part.offsetMax = Vector2.zero;
        var text = PaperText.Make(part.gameObject, template, size, alignment);
        text.text = value;
        return text;
    }
}

/// <summary>One place on the board: its slot, its photo, its mark and its control.</summary>
internal sealed class SlotView(Slot slot, RectTransform rect)
{
    public Slot Slot { get; } = slot;
    public RectTransform Rect { get; } = rect;
    public CanvasGroup? Content { get; set; }
    public RectTransform? Mount { get; set; }
    public RawImage Mark { get; set; } = null!;
    public PaperControl? Control { get; set; }

    private bool marked;
    /// <summary>
    /// Shows or hides the mark drawing; Mark must be assigned first, which AddSlot does.
    /// </summary>
    public bool Marked
    {
        get => marked;
        set
        {
            marked = value;
            Mark.enabled = value;
        }
    }

    /// <summary>
    /// Hides the photo entirely while it is carried; the mount stays visible.
    /// </summary>
    public bool Faded { set => Content!.alpha = value ? 0 : 1; }
}

/// <summary>A place on the board that can also be dragged: the drag lifts its photo and sets it down.</summary>
internal sealed class SlotControl : PaperControl, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public PairBoard Board { get; set; } = null!;
    public SlotView View { get; set; } = null!;

    /// <summary>
    /// A drag with another button, or on a control that is not interactable, lifts nothing.
    /// </summary>
    public void OnBeginDrag(PointerEventData eventData)
    {
        // Only the left button picks a photo up.
        if (eventData.button == PointerEventData.InputButton.Left && IsInteractable())
        {
            Board.BeginDrag(View);
        }
    }

    /// <summary>
    /// Left empty: the event system picks the drag target by this handler, so without it begin and
    /// end drag would not reach this control.
    /// </summary>
    public void OnDrag(PointerEventData eventData)
    {
    }

    /// <summary>
    /// Only a left-button drag ends a carry, matching the button that began it.
    /// </summary>
    public void OnEndDrag(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left)
        {
            Board.EndDrag(eventData);
        }
    }
}
