// Stand-in for the game's menus and on-screen text (PauseMenuHandler, PauseMenuMainPage,
// PauseMenuControlsPage, PauseMenuRebindButton, MenuWindow, NicksButtonSFX, LocalizedText,
// PlayerConnectionLog, PassportManager, PlayerCustomizationDummy, Customization and the players'
// saved looks): only the members the plug-in calls. The host builds the menu objects it needs.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Zorro.Core;
using Zorro.UI;

/// <summary>The pause menu's pages: back or pause leaves the current page for its parent.</summary>
public class PauseMenuHandler : UIPageHandler
{
    public InputActionReference backButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        var local = Character.localCharacter;
        var back = (local != null && local.input.pauseWasPressed)
            || (backButton != null && backButton.action != null && backButton.action.WasPressedThisFrame());
        if (!back || currentPage is not IHaveParentPage child) return;
        var (parent, transistion) = child.GetParentPage();
        if (parent != null) TransistionToPage(parent, transistion);
    }
}

public class PauseMenuMainPage : UIPage
{
    public Button m_resumeButton, m_settingsButton, m_accoladesButton, m_controllsButton, m_inviteButton, m_quitButton;
    public Button m_confirmOkButton, m_confirmCancelButton;
    public GameObject confirmWindow;
    public TMP_Text confirmText;

    /// <summary>The confirm window starts closed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (confirmWindow != null) confirmWindow.SetActive(false);
    }
}

public class PauseMenuControlsPage : UIPage
{
    public Button backButton;
}

/// <summary>A row of the controls page that rebinds one key.</summary>
public class PauseMenuRebindButton : MonoBehaviour
{
}

/// <summary>A window that opens over a menu.</summary>
public class MenuWindow : MonoBehaviour
{
    public bool isOpen;

    public void Open()
    {
        isOpen = true;
        gameObject.SetActive(true);
    }

    public void Close()
    {
        isOpen = false;
        gameObject.SetActive(false);
    }
}

/// <summary>The sounds of a menu button.</summary>
public class NicksButtonSFX : MonoBehaviour
{
    public SFX_Instance sfxClick, sfxHover;
}

/// <summary>A text that shows the entry of its key in the current language.</summary>
public class LocalizedText : MonoBehaviour
{
    public enum Language
    {
        English, FR, IT, DE, ES_ES, ES_MX, PT_BR, RU, UK, CH_S, CH_T, JA, KO, PL, TR,
    }

    public static Language CURRENT_LANGUAGE = Language.English;
    public static bool languageSupportsAllCaps = true;

    /// <summary>The loaded table: key (upper case) to the text in each language, English first.</summary>
    public static Dictionary<string, string[]> mainTable = new();

    public string index;
    public bool autoSet = true;

    private void Start()
    {
        var text = GetComponent<TMP_Text>();
        if (autoSet && text != null && !string.IsNullOrEmpty(index)) text.text = GetText(index, true);
    }

    /// <summary>The text of a key in the current language, else in English, else the key itself.</summary>
    public static string GetText(string id, bool printDebug)
    {
        if (string.IsNullOrEmpty(id) || !mainTable.TryGetValue(id.ToUpperInvariant(), out var texts) || texts.Length == 0) return id ?? "";
        var own = (int)CURRENT_LANGUAGE < texts.Length ? texts[(int)CURRENT_LANGUAGE] : null;
        return string.IsNullOrEmpty(own) ? texts[0] : own;
    }
}

/// <summary>The on-screen feed of who joined and left.</summary>
public class PlayerConnectionLog : MonoBehaviour
{
    private const int ShownLines = 8;

    public Color joinedColor = new(0.4f, 1f, 0.4f, 1f), leftColor = new(1f, 0.4f, 0.4f, 1f);
    public SFX_Instance sfxJoin, sfxLeave;
    public TMP_Text text;
    private readonly List<string> messages = new();

    private void Awake()
    {
        if (text == null) text = gameObject.AddComponent<TextMeshProUGUI>();
        // As the game's log comes: its text in the game's font, and the two chimes.
        if (text.font == null) text.font = ScriptableObject.CreateInstance<TMP_FontAsset>();
        if (sfxJoin == null) sfxJoin = ScriptableObject.CreateInstance<SFX_Instance>();
        if (sfxLeave == null) sfxLeave = ScriptableObject.CreateInstance<SFX_Instance>();
    }

    public void AddMessage(string message)
    {
        messages.Add(message);
        if (messages.Count > ShownLines) messages.RemoveAt(0);
        text.text = string.Join("\n", messages);
    }

    public string GetColorTag(Color color) =>
        $"<color=#{Channel(color.r):X2}{Channel(color.g):X2}{Channel(color.b):X2}>";

    private static int Channel(float value) => Mathf.RoundToInt(Mathf.Clamp01(value) * 255f);
}

/// <summary>The passport, where a scout's look is chosen on a dummy seen by its own camera.</summary>
public class PassportManager : MonoBehaviour
{
    public static PassportManager instance;

    public PlayerCustomizationDummy dummy;
    public Camera dummyCamera;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;
}

/// <summary>A figure dressed in a player's saved look.</summary>
public class PlayerCustomizationDummy : MonoBehaviour
{
    public Animator anim;
    public CharacterCustomizationData shown;

    public void UpdateDummy(Photon.Realtime.Player player)
    {
        var saved = GameHandler.GetService<PersistentPlayerDataService>();
        if (player != null && saved != null && saved.PersistentPlayerDatas.TryGetValue(player.ActorNumber, out var data))
            shown = data.customizationData;
    }
}

/// <summary>A player's chosen look: an index into each list of Customization.</summary>
public class CharacterCustomizationData
{
    public int currentSkin, currentAccessory, currentEyes, currentMouth, currentOutfit, currentHat = -1, currentSash, currentMedal;
}

public class CustomizationOption
{
    public Color color = Color.white;
}

/// <summary>Every look a scout may take.</summary>
public class Customization : Singleton<Customization>
{
    public CustomizationOption[] skins = { new() }, accessories = { new() }, eyes = { new() }, mouths = { new() }, fits = { new() }, hats = { new() };
}

/// <summary>What the game keeps about each player in the room, by actor number.</summary>
public class PersistentPlayerDataService
{
    public class PersistentPlayerData
    {
        public CharacterCustomizationData customizationData = new();
    }

    public Dictionary<int, PersistentPlayerData> PersistentPlayerDatas = new();
}
