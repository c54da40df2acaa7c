using System;
using BetterCoop.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BetterCoop.Ui.Paper;

/// <summary>
/// A yes/no question over a page. Where the pause menu's confirm window can be copied, the question is shown in
/// that copy; otherwise it is a self-drawn paper slip over the page with Go/Stay stamps. Go runs the action once;
/// Stay, or a click beside the slip, closes it without running anything.
/// </summary>
internal sealed class PaperQuestion : MonoBehaviour
{
    private const float Width = 640f;
    private const float Band = 62f;
    private const float Side = 46f;
    private const float Seconds = 0.2f;

    private CanvasGroup? group;
    private RectTransform? slip;
    private Action? onGo;
    private float shown;
    private bool closing;

    // In-game window state (only when the question is built as a copy of the pause menu's confirm window).
    private MenuWindow? window;

    /// <summary>True while the question is up on the owner's screen (possibly still fading).</summary>
    public bool Open => isActiveAndEnabled && !closing;

    /// <summary>
    /// Puts a question over the page. The copy of the pause menu's confirm window is preferred; when it cannot be
    /// built, the self-drawn slip is used instead.
    /// </summary>
    public static PaperQuestion Ask(RectTransform page, TMP_Text template, string question, string note, string go, string stay, Action onGo)
    {
        // A failure anywhere in building the window copy is reported and the self-drawn slip is
        // used instead, so Ask always returns a question.
        try
        {
            PaperQuestion? window = InGameWindow(page, question, note, go, stay, onGo);
            if (window != null) return window;
        }
        catch (Exception error)
        {
            Guard.Report("PaperQuestion.InGameWindow", error);
        }

        return OnSlip(page, template, question, note, go, stay, onGo);
    }

    /// <summary>
    /// Asks through a copy of the pause menu's confirm window, with its OK/Cancel buttons rewired to Go/Stay and
    /// the question written into its text. Returns null when the window or its buttons are not there.
    /// </summary>
    private static PaperQuestion? InGameWindow(RectTransform page, string question, string note, string go, string stay, Action onGo)
    {
        // The pause menu may not exist yet, for example before the GUI manager has loaded; the
        // slip is used then.
        PauseMenuMainPage? pauseMenu = GUIManager.instance != null ? GUIManager.instance.pauseMenuMainPage : null;
        if (pauseMenu == null || pauseMenu.confirmWindow == null || pauseMenu.m_confirmOkButton == null || pauseMenu.m_confirmCancelButton == null) return null;

        // Everything is addressed by its path below the clone, so the game's own names and wiring are not edited.
        Transform oldWindow = pauseMenu.confirmWindow.transform;
        // Paths are taken on the game's window before cloning; Instantiate keeps the child names,
        // so the same paths find the matching children in the copy.
        string? ok = PathFrom(oldWindow, pauseMenu.m_confirmOkButton.transform);
        string? cancel = PathFrom(oldWindow, pauseMenu.m_confirmCancelButton.transform);
        // The text is optional: without it the copy keeps its own wording. The OK and Cancel
        // buttons are required.
        string? text = pauseMenu.confirmText != null ? PathFrom(oldWindow, pauseMenu.confirmText.transform) : null;
        if (ok == null || cancel == null) return null;

        // Parented to the page and moved last, so the copy draws over the page's other children.
        GameObject copy = UnityEngine.Object.Instantiate(oldWindow.gameObject, page);
        copy.name = "BetterCoop.Question";
        copy.transform.SetAsLastSibling();

        // The copy's LocalizedText components are disabled, so they do not overwrite the question and the captions.
        foreach (LocalizedText localized in copy.GetComponentsInChildren<LocalizedText>(true))
        {
            localized.enabled = false;
        }

        // The copy's MenuWindow opens and closes it; its buttons are rewired to this question.
        MenuWindow? menuWindow = copy.GetComponent<MenuWindow>();
        // An empty path stands for the window itself, for when the button is the window's root.
        Button okButton = Find(copy.transform, ok).GetComponent<Button>();
        Button cancelButton = Find(copy.transform, cancel).GetComponent<Button>();

        PaperQuestion window = copy.AddComponent<PaperQuestion>();
        window.window = menuWindow;
        window.onGo = onGo;

        okButton.onClick.RemoveAllListeners();
        // Go clears onGo before invoking it, so repeated clicks run the action at most once.
        okButton.onClick.AddListener(window.Go);
        cancelButton.onClick.RemoveAllListeners();
        cancelButton.onClick.AddListener(window.Stay);
        Label(okButton, go);
        Label(cancelButton, stay);

        // The question and its note, in the window's own text.
        if (text != null)
        {
            TMP_Text? body = Find(copy.transform, text).GetComponentInChildren<TMP_Text>(true);
            if (body != null)
            {
                // Each word stays whole when the line wraps.
                string line = HangulWords.KeepWhole(question);
                // An empty or null note leaves the question alone. Otherwise a tiny 45% blank line
                // separates the question from the note, which is set at 68% size.
                body.text = string.IsNullOrEmpty(note) ? line
                    : line + "\n<size=45%> </size>\n<size=68%>" + HangulWords.KeepWhole(note) + "</size>";
                // TMP margins are left, top, right, bottom; only left and right grow, by 36 each,
                // to keep wrapped lines off the window's edges.
                body.margin = new Vector4(body.margin.x + 36f, body.margin.y, body.margin.z + 36f, body.margin.w);
                body.textWrappingMode = TextWrappingModes.Normal;
                // The body may shrink to 60% of its size, e.g. 40 to 24, before it overflows.
                Shrink(body, 0.6f);
            }
        }

        menuWindow.Open();
        // Cancel starts selected, so a submit from keyboard or gamepad with no other input answers
        // Stay.
        cancelButton.Select();
        return window;
    }

    /// <summary>Path from root to child (joined with '/', "" for the root itself), or null when child is not below root.</summary>
    private static string? PathFrom(Transform root, Transform child)
    {
        // Builds the path from the child upward, e.g. root W with child W/Buttons/OK gives
        // "Buttons/OK".
        string path = string.Empty;
        for (Transform? at = child; at != null; at = at.parent)
        {
            if (at == root) return path;
            path = path.Length == 0 ? at.name : at.name + "/" + path;
        }

        return null;
    }

    private static Transform Find(Transform root, string path) => path.Length == 0 ? root : root.Find(path);

    /// <summary>Writes a button's game-styled caption, fitted into its own size.</summary>
    private static void Label(Button button, string text)
    {
        TMP_Text? caption = button.GetComponentInChildren<TMP_Text>(true);
        if (caption == null) return;
        caption.text = text;
        caption.textWrappingMode = TextWrappingModes.NoWrap;
        Shrink(caption, 0.55f);
    }

    private static void Shrink(TMP_Text text, float share)
    {
        // The current largest size is kept: fontSizeMax when auto sizing is already on, fontSize
        // otherwise. A second call therefore gives the same range, e.g. 36 with share 0.55 gives
        // 19.8 to 36.
        float largest = text.enableAutoSizing ? text.fontSizeMax : text.fontSize;
        text.fontSizeMax = largest;
        text.fontSizeMin = largest * share;
        text.enableAutoSizing = true;
    }

    /// <summary>
    /// The self-drawn question: a dim board over the page that catches clicks beside the slip, and a slip with a
    /// title band, the question, its note and Go/Stay stamps.
    /// </summary>
    private static PaperQuestion OnSlip(RectTransform page, TMP_Text template, string question, string note, string go, string stay, Action onGo)
    {
        // The board: a click-catcher over the page; a click beside the slip means Stay.
        RectTransform board = PaperList.NewRect("BetterCoop.Question", page);
        // Stretched over the whole page, so any click outside the slip lands on the board.
        board.anchorMin = Vector2.zero;
        board.anchorMax = Vector2.one;
        board.offsetMin = board.offsetMax = Vector2.zero;
        board.SetAsLastSibling();

        // A dim over the page, so the slip reads in front of it.
        board.gameObject.AddComponent<Image>().color = new Color(0.08f, 0.06f, 0.04f, 0.32f);

        PaperQuestion view = board.gameObject.AddComponent<PaperQuestion>();
        view.group = board.gameObject.AddComponent<CanvasGroup>();
        // Starts invisible; LateUpdate raises shown from 0 and Pose fades the group in.
        view.group.alpha = 0f;
        view.onGo = onGo;
        board.gameObject.AddComponent<ClickCatcher>().Clicked = view.Stay;
        RectTransform slip = PaperList.NewRect("Slip", board);
        slip.localRotation = Quaternion.Euler(0f, 0f, -1.2f);
        view.slip = slip;

        // The content width inside the side margins: 640 - 2 × 46 = 548.
        float width = Width - Side * 2f;

        // The slip's title band: its heading on the left, the form title on the right.
        TMP_Text query = Text(slip, template, "Heading", 20f, TextAlignmentOptions.MidlineLeft);
        query.text = Strings.SlipQuery;
        query.fontStyle = FontStyles.Bold | FontStyles.SmallCaps;
        query.characterSpacing = 4f;
        query.color = PaperText.Blue;
        TMP_Text form = Text(slip, template, "Number", 20f, TextAlignmentOptions.MidlineRight);
        form.text = Strings.FormTitle;
        form.color = PaperList.Faded(PaperText.Ink, 0.55f);

        // The words, the side's answers beneath them.
        TMP_Text title = Text(slip, template, "Question", 32f, TextAlignmentOptions.Center);
        title.fontStyle = FontStyles.Bold;
        title.textWrappingMode = TextWrappingModes.Normal;
        PaperText.Set(title, question);
        TMP_Text body = Text(slip, template, "Note", 24f, TextAlignmentOptions.Center);
        body.textWrappingMode = TextWrappingModes.Normal;
        PaperText.Set(body, note);
        body.color = PaperList.Faded(PaperText.Ink, 0.75f);

        // The stamp row: Go first, then Stay in the pen colour.
        RectTransform stamps = PaperList.NewRect("Answers", slip);
        HorizontalLayoutGroup row = stamps.gameObject.AddComponent<HorizontalLayoutGroup>();
        row.spacing = 56f;
        row.childAlignment = TextAnchor.MiddleCenter;
        row.childControlWidth = row.childControlHeight = true;
        row.childForceExpandWidth = row.childForceExpandHeight = false;
        StampMark goStamp = new StampMark(stamps, template, () => go, view.Go);
        StampMark cancel = new StampMark(stamps, template, () => stay, view.Stay);
        cancel.Recolour(PaperList.Pen);
        goStamp.Refresh(true);
        cancel.Refresh(true);

        // Heights are measured at the content width, so wrapped lines count.
        float titleHeight = title.GetPreferredValues(question, width, 0f).y;
        float noteHeight = body.GetPreferredValues(note, width, 0f).y;
        const float rowHeight = 84f;
        const float margin = 22f;

        // The band's two labels sit on the band's middle line.
        float middle = PaperDrawing.HeadMiddle(Band);
        // Both labels start 38 from the left and are 564 wide (548 + 16), leaving 38 on the right
        // of the 640 slip; each is 34 high, centred on the band's middle.
        Place(query.rectTransform, 38f, middle - 17f, width + 16f, 34f);
        Place(form.rectTransform, 38f, middle - 17f, width + 16f, 34f);

        // The content starts 88 from the slip's top. With a 40-high question and a 30-high note,
        // the slip is 88 + 40 + 10 + 30 + 22 + 84 + 30 = 304 high.
        float top = 88f;
        Place(title.rectTransform, Side, top, width, titleHeight);
        top += titleHeight + 10f;
        Place(body.rectTransform, Side, top, width, noteHeight);
        top += noteHeight + margin;
        Place(stamps, Side, top, width, rowHeight);
        top += rowHeight + 30f;
        slip.sizeDelta = new Vector2(Width, top);

        // The paper and its shadow go beneath the slip's contents, sized after the layout. The sheet catches
        // clicks on the slip, so they do not count as clicks on the board.
        PaperSheet.Add(slip, "Sheet",
            (size, rough) =>
            {
                Vector2 inside = PaperSheet.Inside(size);
                return PaperDrawing.Slip(inside.x, inside.y, Band, 5, null, rough);
            },
            size =>
            {
                Vector2 inside = PaperSheet.Inside(size);
                return PaperDrawing.Shadow(inside.x, inside.y, Band);
            },
            PaperText.Paper).GetComponent<RawImage>().raycastTarget = true;

        // The row is rebuilt first, then every drawing below the board is drawn from the final sizes.
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(stamps);
        // Drawings read their final sizes, so they are drawn only after the layout is complete.
        VectorView.DrawAll(board);

        // Stay starts selected.
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(cancel.Control.gameObject);

        // Poses the slip at shown = 0 at once, so the first frame is already faded and raised
        // rather than showing it at full size.
        view.Pose();
        return view;
    }

    /// <summary>A text for the slip on its own rect, styled from the template.</summary>
    private static TMP_Text Text(RectTransform slip, TMP_Text template, string name, float size, TextAlignmentOptions alignment) =>
        PaperText.Make(PaperList.NewRect(name, slip).gameObject, template, size, alignment);

    /// <summary>Top-left anchors, so the children's own sizes are the layout (no layout component fighting them).</summary>
    private static void Place(RectTransform rect, float left, float top, float width, float height)
    {
        rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(left, -top);
        rect.sizeDelta = new Vector2(width, height);
    }

    /// <summary>Stay: nothing changes and the question closes.</summary>
    public void Stay()
    {
        // Open turns false at once. The window copy is destroyed now; the slip fades out in
        // LateUpdate and then removes itself.
        closing = true;
        CloseWindow();
    }

    /// <summary>Go: the question closes and the action runs.</summary>
    private void Go()
    {
        closing = true;
        CloseWindow();
        // The action runs after closing, so it may open a new question without this one counting
        // as open.
        Action? action = onGo;
        onGo = null;
        action?.Invoke();
    }

    /// <summary>Takes the question down at once without running anything.</summary>
    public void Dismiss()
    {
        // Destroy only takes effect at the end of the frame; deactivating hides the question and
        // stops its LateUpdate at once.
        closing = true;
        if (window != null && window.isOpen) window.Close();
        gameObject.SetActive(false);
        UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>
    /// Closes the in-game window and removes this object with it; the paper slip fades out on its own instead.
    /// </summary>
    private void CloseWindow()
    {
        // The slip has no window; its fade-out in LateUpdate removes it instead.
        if (window == null) return;
        if (window.isOpen) window.Close();
        UnityEngine.Object.Destroy(gameObject);
    }

    // ---- The slip rising from the paper ----

    private void LateUpdate()
    {
        // The in-game window has its own open and close motion.
        if (window != null) return;

        // shown moves by unscaled time, so the fade still runs while the game's time scale is 0.
        // At 60 fps each frame moves it about 0.083, so a full fade takes 12 frames (0.2 s).
        shown = Mathf.Clamp01(shown + (closing ? -1f : 1f) * Time.unscaledDeltaTime / Seconds);
        Pose();
        if (closing && shown <= 0f) UnityEngine.Object.Destroy(gameObject);
    }

    /// <summary>The slip's place for the current shown amount: faded in, lowered from above and held a little larger until it lands.</summary>
    private void Pose()
    {
        float eased = Easing.Out(shown);
        group!.alpha = eased;
        // While closing, the fading board and slip stop catching clicks, so Go or Stay cannot be
        // pressed again.
        group!.blocksRaycasts = !closing;
        // Lands from 5% larger and 26 units higher, reaching scale 1 and offset 0 when fully
        // shown.
        slip!.localScale = Vector3.one * Mathf.Lerp(1.05f, 1f, eased);
        slip!.anchoredPosition = new Vector2(0f, Mathf.Lerp(26f, 0f, eased));
    }
}

/// <summary>The question's board catches the click beside the slip that means "keep looking".</summary>
internal sealed class ClickCatcher : MonoBehaviour, IPointerClickHandler
{
    /// <summary>Runs on a click that lands on the board itself.</summary>
    public Action? Clicked { get; set; }

    /// <summary>
    /// Only a click whose raycast hit the board itself counts; a click on the slip hits the slip's own graphics
    /// and is left to them.
    /// </summary>
    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.pointerCurrentRaycast.gameObject == gameObject) Clicked?.Invoke();
    }
}
