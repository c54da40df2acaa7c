using System;
using System.Diagnostics;
using System.Linq;
using BetterCoop.Core;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.ControllerSupport;
using Zorro.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
///     A sheet of paper laid over a clone of the pause menu's controls page. Rises when opened, sinks
///     when left, and is crumpled away or handed in on request.
/// </summary>
internal abstract class PaperPage : UIPage, IHaveParentPage, INavigationPage
{
    /// <summary>The width of the sheet.</summary>
    public const float PanelWidth = 1200;

    private const float Padding = 44;
    private const float TitleHeight = 96;
    private const float HeadHeight = 81;
    private const float FooterHeight = 104;
    /// <summary>
    /// This is also the threshold in OnWheel that separates notch-sized deltas from raw ones.
    /// </summary>
    private const float ListGap = 10;
    private const float ShowSeconds = 0.45f;
    private const float WheelStep = 70;
    // How much time the serial's wheels are given to spin.
    private const float SerialAdvance = 0.62f;
    // How long after the rise begins the serial's wheels start rolling.
    private const float SerialDelay = 0.35f;

    /// <summary>
    /// These fields are all set by Create or LayOut before the page is used.
    /// </summary>
    private UIPageHandler handler = null!;
    private UIPage parent = null!;
    private PauseMenuControlsPage controls = null!;
    private Button buttonTemplate = null!;
    private Func<string> title = null!;

    private TMP_Text titleText = null!;
    private TMP_Text formText = null!;
    private TMP_Text noteText = null!;
    private TMP_Text serialText = null!;
    private NumberWheels? serialWheels;
    private RectTransform panel = null!;
    private CanvasGroup group = null!;
    private Motion motion = Motion.Resting;
    private float motionSeconds;

    private readonly Vector3[] corners = new Vector3[4];

    private RectTransform viewport = null!;
    private RectTransform content = null!;
    private Button back = null!;
    private readonly ScrollMotion scroll = new ScrollMotion();
    /// <summary>
    /// This stays false until the first Refill, so the first entry or frame builds the rows.
    /// </summary>
    private bool filled;
    /// <summary>
    /// Holds the Shape value from the last fill. A different value triggers a rebuild in
    /// LateUpdate.
    /// </summary>
    private string shape = string.Empty;
    private GameObject? lastSelected;
    private PaperQuestion? asking;
    /// <summary>
    /// Set once the sheet has been crumpled or handed in. It keeps the sheet invisible and
    /// unclickable until the next rise.
    /// </summary>
    private bool away;

    /// <summary>The faces this page must show, for it to need refilling before it shows them.</summary>
    protected abstract string Shape();

    /// <summary>Puts the page's rows into the sheet, in order displayed.</summary>
    protected abstract void Fill(PaperList list);

    protected PaperList List { get; private set; } = null!;
    protected UIPageHandler Handler => handler;

    /// <summary>
    ///     Clones the controls page, strips its own behaviour and rebind buttons, keeps its back button
    ///     and lays this page's sheet over it, then parks the clone inactive beside the original.
    /// </summary>
    public static T Create<T>(UIPageHandler handler, PauseMenuControlsPage controls, Button buttonTemplate,
        UIPage parent, Func<string> title) where T : PaperPage
    {
        // The holder starts inactive, so the clone is instantiated inactive and its components do
        // not wake before it is stripped.
        GameObject holder = new GameObject("BetterCoop.PageHolder");
        holder.SetActive(false);
        GameObject clone = UnityEngine.Object.Instantiate(controls.gameObject, holder.transform);
        clone.name = "BetterCoop." + typeof(T).Name;
        PauseMenuControlsPage original = clone.GetComponent<PauseMenuControlsPage>();
        Button backButton = original.backButton;
        // Immediate destruction removes the old page and the rebind rows before the new page is
        // added and laid out.
        UnityEngine.Object.DestroyImmediate(original);
        foreach (PauseMenuRebindButton rebind in clone.GetComponentsInChildren<PauseMenuRebindButton>(true))
            UnityEngine.Object.DestroyImmediate(rebind.gameObject);

        T page = clone.AddComponent<T>();
        page.handler = handler;
        page.parent = parent;
        page.controls = controls;
        page.buttonTemplate = buttonTemplate;
        page.title = title;
        page.back = backButton;
        // LayOut relies on back already being set, because it moves the kept back button into the
        // sheet.
        page.LayOut((RectTransform)clone.transform, buttonTemplate);
        // A fresh click event drops the listeners the clone copied from the controls page.
        backButton.onClick = new Button.ButtonClickedEvent();
        backButton.onClick.AddListener(page.GoBack);

        // The clone must be reparented before the holder is destroyed, or it would go with it. It
        // is then parked inactive right after the controls page.
        clone.transform.SetParent(controls.transform.parent, false);
        clone.SetActive(false);
        clone.transform.SetSiblingIndex(controls.transform.GetSiblingIndex() + 1);
        UnityEngine.Object.Destroy(holder);
        return page;
    }

    /// <summary>Creates a page reached from this one, which returns here when left.</summary>
    protected T CreateChild<T>(Func<string> childTitle) where T : PaperPage
        => Create<T>(handler, controls, buttonTemplate, this, childTitle);

    /// <summary>
    /// Leaving toward the parent uses the sink transition, so this sheet animates out.
    /// </summary>
    public (UIPage, PageTransistion) GetParentPage() => (parent, new SinkTransistion());
    /// <summary>
    /// Falls back to the back button when the list offers nothing to select.
    /// </summary>
    public GameObject GetFirstSelectedGameObject() => List.FirstSelectable()?.gameObject ?? back.gameObject;

    /// <summary>Handles a back press: an open question stays, the list may take it, and a draft asks before leaving.</summary>
    internal bool TakeBack()
    {
        // A back press while a question is open answers it with Stay instead of leaving.
        if (asking != null && asking.Open)
        {
            asking.Stay();
            return true;
        }
        if (List.Back())
            return true;
        if (HasDraft)
        {
            AskToLeave();
            return true;
        }
        // Returning false lets the pause menu handle the press as usual.
        return false;
    }

    /// <summary>Shows the page.</summary>
    public void Open()
    {
        // Failures are reported, not rethrown.
        try
        {
            handler.TransistionToPage(this, new SetActivePageTransistion());
        }
        catch (Exception e)
        {
            Guard.Report(name + ".Open", e);
        }
    }

    public override void OnPageEnter()
    {
        base.OnPageEnter();
        // Clearing lastSelected makes the first selected control scroll into view again. Any
        // question left open is also dropped.
        scroll.Reset();
        lastSelected = null;
        if (asking != null)
        {
            asking.Dismiss();
            asking = null;
        }
        // Rows are built only once here. Later shape changes are picked up in LateUpdate.
        if (!filled)
            Refill();
        VectorView.DrawAll(panel);
        Rise();
    }

    /// <summary>Plays the rise again.</summary>
    public void Rise()
    {
        PaperSounds.Play(PaperSounds.Kind.Rise);
        // The wheels start rolling 0.35 s into the rise.
        serialWheels?.Roll(SerialDelay);
        // Clearing away makes a crumpled or handed-in sheet visible again.
        away = false;
        motion = Motion.Rising;
        motionSeconds = 0;
        group.interactable = true;
        group.blocksRaycasts = true;
        Pose();
    }

    internal void SinkAway()
    {
        motion = Motion.Sinking;
        motionSeconds = 0;
        // Input is cut at once, so nothing on a sinking sheet can be pressed.
        group.interactable = false;
        group.blocksRaycasts = false;
        Pose();
    }

    /// <summary>Whether this page holds edits worth asking about before they are thrown away.</summary>
    protected virtual bool HasDraft => false;
    protected virtual void DropDraft() { }

    protected virtual void BeforeRefill() { }
    protected virtual void AfterRefill() { }
    protected virtual string FormNumber() => string.Empty;
    protected virtual string FormNote() => string.Empty;
    protected virtual string FormSerial() => string.Empty;
    protected virtual void Tick() { }

    /// <summary>Rebuilds the rows for the current shape, between BeforeRefill and AfterRefill.</summary>
    protected void Refill()
    {
        // Shape and filled are set before Fill runs. A Fill that throws is therefore not retried
        // every frame unless the shape changes.
        var timer = Stopwatch.StartNew();
        shape = Shape();
        BeforeRefill();
        filled = true;
        List.Clear();
        Fill(List);
        // The layout is rebuilt at once, so the drawing and AfterRefill see the new row sizes.
        LayoutRebuilder.ForceRebuildLayoutImmediate(content);
        VectorView.DrawAll(content);
        AfterRefill();
        Plugin.Verbose($"Filled {name} in {timer.Elapsed.TotalMilliseconds:F1} ms.");
    }

    /// <summary>Backs out, asking first when there is something to lose.</summary>
    private void GoBack()
    {
        // A back click while a question is open is ignored.
        if (asking != null && asking.Open)
            return;
        if (HasDraft)
            AskToLeave();
        else
            Leave();
    }

    private void AskToLeave()
    {
        try
        {
            // Only the discard answer has an action here. It crumples the sheet, then drops the
            // draft, then leaves.
            asking = PaperQuestion.Ask((RectTransform)transform, List.Template,
                Strings.DiscardDraft, Strings.DiscardDraftNote, Strings.StampDiscard, Strings.StampKeep,
                () => ThrowAway(() =>
                {
                    DropDraft();
                    Leave();
                }));
        }
        catch (Exception e)
        {
            Guard.Report(name + ".AskToLeave", e);
        }
    }

    /// <summary>Crumples the page away and then does what followed.</summary>
    protected void ThrowAway(Action after)
    {
        // Any open question is dismissed before the crumple starts.
        if (asking != null)
        {
            asking.Dismiss();
            asking = null;
        }
        Settle();
        PaperToss.Crumple(panel, () =>
        {
            // Once the crumple completes, the sheet is hidden and unclickable before the follow-up
            // runs.
            away = true;
            Pose();
            after();
        });
    }

    /// <summary>Hands the sheet in and then does what followed; the page rises again afterwards if still current.</summary>
    protected void HandIn(Action send)
    {
        Settle();
        // A failed picture is reported, and the hand-in goes on with a null image.
        Texture? image = null;
        try
        {
            image = ScoutmasterHand.Picture();
        }
        catch (Exception e)
        {
            Guard.Report(name + ".HandIn", e);
        }
        Color shade = new Color(0.8f, 0.6f, 0.45f);
        PaperToss.HandIn(panel, image, shade, () =>
        {
            away = true;
            Pose();
            send();
        }, () =>
        {
            // The page rises again only if it is still active and current, so a send that moved
            // elsewhere is not undone.
            if (isActiveAndEnabled && handler.currentPage == this)
                Rise();
        });
    }

    /// <summary>Cuts a rise short, so it does not fight the toss.</summary>
    private void Settle()
    {
        // Only a rise is cut short. A sinking sheet is left as it is.
        if (motion == Motion.Rising)
        {
            motion = Motion.Resting;
            Pose();
        }
    }

    private void Leave()
    {
        try
        {
            handler.TransistionToPage(parent, new SinkTransistion());
        }
        catch (Exception e)
        {
            Guard.Report(name + ".Leave", e);
        }
    }

    private void OnDisable()
    {
        // A page disabled mid-sink ends fully transparent rather than at its half-faded alpha.
        if (motion == Motion.Sinking)
        {
            motion = Motion.Resting;
            group.alpha = 0;
        }
    }

    private void LateUpdate()
    {
        try
        {
            // A page that is no longer current hides itself, unless it is still sinking out.
            if (handler.currentPage != this && motion != Motion.Sinking)
            {
                gameObject.SetActive(false);
                return;
            }
            // Nothing else runs on the frame a sink ends and hides the page.
            if (!Animate())
                return;
            Tick();
            // Shape is compared every frame. A change rebuilds the rows before they are refreshed.
            if (!filled || Shape() != shape)
                Refill();
            PaperText.Set(titleText, title());
            PaperText.Set(formText, FormNumber());
            PaperText.Set(noteText, FormNote());
            string serial = FormSerial();
            serialWheels?.Set(serial);
            PlaceNote(serial.Length > 0);
            List.Refresh();
            KeepSelectionInView();
            // The limit is recomputed every frame, because rows can grow or shrink after a
            // refresh.
            scroll.Max = content.rect.height - viewport.rect.height;
            scroll.Step(Time.unscaledDeltaTime);
            // Because the content's pivot is at its top, a larger position moves the rows up.
            content.anchoredPosition = new Vector2(0, scroll.Position);
        }
        catch (Exception e)
        {
            Guard.Report(name + ".LateUpdate", e);
        }
    }

    /// <summary>Advances the rise and sink animations; false once a sink has finished and hidden the page.</summary>
    private bool Animate()
    {
        if (motion == Motion.Resting)
            return true;
        motionSeconds += Time.unscaledDeltaTime;
        // The rise lasts 0.57 s and the sink 0.3 s. Both use unscaled time, so they play while
        // paused.
        if (motion == Motion.Rising && motionSeconds >= TicketMotion.RiseSeconds)
            motion = Motion.Resting;
        else if (motion == Motion.Sinking && motionSeconds >= TicketMotion.SinkSeconds)
        {
            motion = Motion.Resting;
            // Deactivating here also runs OnDisable, which finds the motion already Resting.
            gameObject.SetActive(false);
            return false;
        }
        Pose();
        return true;
    }

    /// <summary>Poses the sheet for the time into its current animation.</summary>
    private void Pose()
    {
        float rise = 0;
        float angle = 0;
        float alpha = 1;
        if (motion == Motion.Rising)
        {
            rise = TicketMotion.RiseOffset(motionSeconds);
            angle = TicketMotion.RiseTilt(motionSeconds);
            alpha = TicketMotion.RiseAlpha(motionSeconds);
        }
        else if (motion == Motion.Sinking)
        {
            rise = TicketMotion.SinkOffset(motionSeconds);
            angle = TicketMotion.SinkTilt(motionSeconds);
            alpha = TicketMotion.SinkAlpha(motionSeconds);
        }
        // The offset scale is 94% of the parent's height plus 24. For example, a parent 1080 high
        // gives 1039.2, which is multiplied by the TicketMotion offset.
        float gone = ((RectTransform)panel.parent).rect.height * 0.94f + 16 + 8;
        panel.anchoredPosition = new Vector2(0, rise * gone);
        panel.localRotation = Quaternion.Euler(0, 0, angle);
        // While away, alpha stays zero and input stays off, whatever the animation says.
        group.alpha = away ? 0 : alpha;
        if (away)
        {
            group.interactable = false;
            group.blocksRaycasts = false;
        }
    }

    /// <summary>Scrolls by wheel notches; large deltas are read as 120 per notch, and at most three notches count at once.</summary>
    private void OnWheel(PointerEventData eventData)
    {
        const float divisor = 120;
        const float cap = 3;
        float delta = eventData.scrollDelta.y;
        // Deltas of 10 or more are divided by 120, and smaller ones count as notches. For example,
        // 240 gives 2 steps of 70, and 600 is capped at 3.
        float steps = Mathf.Min(Mathf.Abs(delta) >= ListGap ? Mathf.Abs(delta) / divisor : Mathf.Abs(delta), cap);
        // A positive wheel delta pushes the position down, back toward the start of the list.
        scroll.Push(-Mathf.Sign(delta) * steps * WheelStep);
    }

    private void LayOut(RectTransform root, Button buttonTemplate)
    {
        RectTransform kept = (RectTransform)back.transform;
        // The back button's size is read before it is reparented and re-anchored below.
        Vector2 backSize = kept.rect.size;
        panel = NewRect("BetterCoop.Panel", root.transform);
        // ignoreLayout stops any layout group on the root from sizing the sheet.
        panel.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
        // The sheet spans 6% to 94% of the height, at a fixed width of 1200.
        panel.anchorMin = new Vector2(0.5f, 0.06f);
        panel.anchorMax = new Vector2(0.5f, 0.94f);
        panel.pivot = new Vector2(0.5f, 0.5f);
        panel.sizeDelta = new Vector2(PanelWidth, 0);
        panel.anchoredPosition = Vector2.zero;
        group = panel.gameObject.AddComponent<CanvasGroup>();
        var sheet = PaperSheet.Add(panel, "Paper", (size, rough) =>
        {
            Vector2 inside = PaperSheet.Inside(size);
            return PaperDrawing.Svg(inside.x, inside.y, TitleHeight, FooterHeight, 7,
                rough);
        }, size =>
        {
            Vector2 inside = PaperSheet.Inside(size);
            return PaperDrawing.Shadow(inside.x, inside.y, TitleHeight, FooterHeight);
        }, PaperText.Paper);
        sheet.GetComponent<RawImage>().raycastTarget = true;

        TMP_Text template = buttonTemplate.GetComponentInChildren<TMP_Text>(true);
        RectTransform head = NewRect("Title", panel);
        head.anchorMin = new Vector2(0, 1);
        head.anchorMax = new Vector2(1, 1);
        head.pivot = new Vector2(0.5f, 1);
        head.sizeDelta = new Vector2(0, HeadHeight);
        head.anchoredPosition = new Vector2(0, -15);
        titleText = PaperText.Make(head.gameObject, template, 48, TextAlignmentOptions.Midline);
        titleText.fontStyle = FontStyles.Bold;
        titleText.color = PaperText.Blue;
        // The form number sits left of the title, the note right of it, and the serial in the top right.
        formText = Corner(head, template, TextAlignmentOptions.MidlineLeft);
        noteText = Corner(head, template, TextAlignmentOptions.MidlineRight);
        serialText = Corner(head, template, TextAlignmentOptions.TopRight);
        {
            // The serial sits 44 in and 41.5 down. The note is lifted by the same 41.5 when a
            // serial shows.
            serialText.rectTransform.offsetMax = new Vector2(-44, -41.5f);
            serialText.color = PaperList.StampRed;
            serialText.fontStyle = FontStyles.Bold;
            serialText.characterSpacing = 4;
            serialWheels = NumberWheels.Add(serialText, SerialAdvance);
        }

        viewport = NewRect("Viewport", panel);
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        // The viewport leaves the footer plus 10 below it and the title band plus 10 above it.
        viewport.offsetMin = new Vector2(Padding, FooterHeight + 10);
        viewport.offsetMax = new Vector2(-Padding, -(TitleHeight + 10));
        // The clear image gives the viewport a raycast target, so wheel events reach the catcher
        // even between rows.
        viewport.gameObject.AddComponent<Image>().color = Color.clear;
        // The 18-unit soft edge fades rows at the top and bottom of the mask.
        viewport.gameObject.AddComponent<RectMask2D>().softness = new Vector2Int(0, 18);
        WheelCatcher catcher = viewport.gameObject.AddComponent<WheelCatcher>();
        catcher.Wheel = OnWheel;

        content = NewRect("Content", viewport);
        content.anchorMin = new Vector2(0, 1);
        content.anchorMax = new Vector2(1, 1);
        content.pivot = new Vector2(0.5f, 1);
        content.sizeDelta = Vector2.zero;
        content.anchoredPosition = Vector2.zero;
        VerticalLayoutGroup rows = content.gameObject.AddComponent<VerticalLayoutGroup>();
        rows.childControlWidth = true;
        rows.childControlHeight = true;
        rows.childForceExpandWidth = true;
        rows.childForceExpandHeight = false;
        rows.spacing = 6;
        rows.padding = new RectOffset(0, 0, 8, 16);
        // Content height follows its rows. The scroll limit is measured against this height.
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        List = new PaperList(content, buttonTemplate);

        kept.SetParent(panel, false);
        kept.anchorMin = new Vector2(0.5f, 0);
        kept.anchorMax = new Vector2(0.5f, 0);
        kept.pivot = new Vector2(0.5f, 0);
        kept.sizeDelta = backSize;
        // This centres the back button vertically in the 104-high footer. For example, a button 60
        // high sits 22 up.
        kept.anchoredPosition = new Vector2(0, (FooterHeight - backSize.y) / 2);

        // Everything on the clone except the sheet is hidden. The back button has already moved
        // into the sheet, so it stays visible.
        foreach (Transform child in root.transform.Cast<Transform>().ToList())
        {
            if (child != panel)
                child.gameObject.SetActive(false);
        }
    }

    /// <summary>Scrolls to bring a span of the page inside the viewport, unless it is already there.</summary>
    protected void ShowPart(RectTransform first, RectTransform last)
    {
        // Depth is the distance below the content's top. Corner 1 is a rect's top-left and corner
        // 0 its bottom-left.
        float from = Depth(first, corner: 1);
        float to = Depth(last, corner: 0);
        float span = viewport.rect.height;
        // Nothing moves when the whole span already fits in view.
        if (from >= scroll.Position && to <= scroll.Position + span)
            return;
        scroll.Max = content.rect.height - span;
        // The target puts the span's top 10 units below the viewport's top.
        scroll.Travel(from - ListGap, ShowSeconds);
    }

    /// <summary>Glides the list so a field's top sits just below the top of the viewport.</summary>
    public void Reveal(RectTransform rect)
    {
        scroll.Max = content.rect.height - viewport.rect.height;
        scroll.Travel(Depth(rect, corner: 1) - ListGap, ShowSeconds);
    }

    private float Depth(RectTransform rect, int corner)
    {
        rect.GetWorldCorners(corners);
        // The value is negated so depths grow downward, matching the scroll position.
        return -content.InverseTransformPoint(corners[corner]).y;
    }

    /// <summary>Glides the list just enough that a newly focused control is inside the viewport.</summary>
    private void KeepSelectionInView()
    {
        GameObject? selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        // This acts only when the selection changes, so the list can be scrolled away from a
        // focused control.
        if (selected == lastSelected)
            return;
        lastSelected = selected;
        if (selected == null || !selected.transform.IsChildOf(content))
            return;
        RectTransform rect = (RectTransform)selected.transform;
        float from = Depth(rect, corner: 1);
        float to = Depth(rect, corner: 0);
        float span = viewport.rect.height;
        // Scrolls the least distance, either to show the top or to show the bottom, with a 10-unit
        // margin.
        if (from < scroll.Position)
            scroll.GlideTo(from - ListGap);
        else if (to > scroll.Position + span)
            scroll.GlideTo(to - span + ListGap);
    }

    /// <summary>Lifts the note above the serial when there is one.</summary>
    private void PlaceNote(bool withSerial)
    {
        RectTransform rect = noteText.rectTransform;
        float lift = withSerial ? 41.5f : 0;
        // The rect is only touched when the lift changes, not on every frame.
        if (!Mathf.Approximately(rect.offsetMin.y, lift))
        {
            rect.offsetMin = new Vector2(Padding, lift);
            noteText.alignment = withSerial
                ? TextAlignmentOptions.BottomRight
                : TextAlignmentOptions.MidlineRight;
        }
    }

    private static TMP_Text Corner(RectTransform head, TMP_Text template, TextAlignmentOptions alignment)
    {
        RectTransform rect = NewRect("Corner", head);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        float side = Padding;
        rect.offsetMin = new Vector2(side, 0);
        rect.offsetMax = new Vector2(-side, 0);
        TMP_Text text = PaperText.Make(rect.gameObject, template, 20, alignment);
        // Corner text uses the ink colour at 70% opacity.
        text.color = new Color(PaperText.Ink.r, PaperText.Ink.g, PaperText.Ink.b, 0.7f);
        return text;
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    private enum Motion
    {
        Resting,
        Rising,
        Sinking
    }
}

/// <summary>Lets an open paper page take the pause menu's pause and back presses first.</summary>
[HarmonyPatch]
[HarmonyWrapSafe]
internal static class PaperBack
{
    [HarmonyPatch(typeof(PauseMenuHandler), "Update")]
    [HarmonyPrefix]
    private static bool GiveBackToForm(PauseMenuHandler __instance)
    {
        // Only an open paper page with a local character is intercepted. Otherwise the pause menu
        // runs unchanged.
        if (__instance.currentPage is not PaperPage page || Character.localCharacter is not { } character)
            return true;
        // When the page takes the press, the pause menu does not see it this frame.
        if (!(character.input.pauseWasPressed || __instance.backButton?.action?.WasPressedThisFrame() == true)
            || !page.TakeBack())
            return true;
        // Returning false skips the pause menu's Update, and the cleared flag leaves the press
        // spent.
        character.input.pauseWasPressed = false;
        return false;
    }
}

/// <summary>Hands a wheel notch's scroll delta to the page built by this mod.</summary>
internal sealed class WheelCatcher : MonoBehaviour, IScrollHandler
{
    public Action<PointerEventData>? Wheel { get; set; }

    public void OnScroll(PointerEventData eventData)
    {
        try
        {
            Wheel?.Invoke(eventData);
        }
        catch (Exception e)
        {
            Guard.Report(nameof(WheelCatcher) + ".OnScroll", e);
        }
    }
}

/// <summary>A transition that lets a paper page sink away instead of vanishing at once.</summary>
internal sealed class SinkTransistion : PageTransistion
{
    public override void Transistion(PageBase oldSubPage, PageBase newSubPage)
    {
        // Exit runs on the old page before it sinks. The new page is activated before its enter
        // calls.
        oldSubPage.OnPageExit();
        if (oldSubPage is PaperPage paper)
            paper.SinkAway();
        else
            oldSubPage.gameObject.SetActive(false);
        newSubPage.gameObject.SetActive(true);
        newSubPage.OnPageEnter();
        newSubPage.OnPageEntered();
    }
}
