// Stand-in for the game's HUD (GUIManager, InventoryItemUI, UI_UseItemProgress, the rope counter,
// BackpackWheel and BackpackWheelSlice): HUD state kept up each frame for the observed character,
// with only the members the plug-in calls. A GUIManager added to a GameObject builds the HUD
// objects it lacks under itself; nothing is drawn.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.ControllerSupport;
using Zorro.Core;

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public BackpackWheel backpackWheel;
    public bool wheelActive, windowBlockingInput;
    public GameObject bar;
    public PauseMenuMainPage pauseMenuMainPage;

    public GameObject lastReticle, reticleDefault, reticleShoot, reticleGrasp;
    public List<GameObject> reticleList;
    public Image reticleDefaultImage, reticleShootImage;
    public Color reticleColorHighlight = Color.white, reticleColorDefault = new(1f, 1f, 1f, 0.5f);
    public GameObject throwGO;
    public Image throwBar;
    public Gradient throwGradient = new();
    public UI_Rope ui_rope;
    public int ROPE_INVERT = Shader.PropertyToID("_RopeInvert");
    public InventoryItemUI backpack, temporaryItem;
    public InventoryItemUI[] items;
    public GameObject interactPromptPrimary, interactPromptSecondary, interactPromptHold;
    public TMP_Text itemPromptMain, itemPromptSecondary, itemPromptScroll;

    /// <summary>The screen effects playing now.</summary>
    public bool sugarRush, energyDrink, heat, sunscreen, numb, anti;

    /// <summary>Status effects flashed on the screen, with their amounts, newest last.</summary>
    public List<(CharacterAfflictions.STATUSTYPE, float)> statusFX = new();

    private void Awake()
    {
        instance = this;
        if (pauseMenuMainPage == null) pauseMenuMainPage = GetComponentInChildren<PauseMenuMainPage>(true);
        if (bar == null) bar = Child("Bar");
        if (reticleDefault == null)
        {
            reticleDefaultImage = Child<Image>("ReticleDefault");
            reticleShootImage = Child<Image>("ReticleShoot");
            reticleDefault = reticleDefaultImage.gameObject;
            reticleShoot = reticleShootImage.gameObject;
            reticleGrasp = Child<Animator>("ReticleGrasp").gameObject;
            reticleList = new List<GameObject> { reticleDefault, reticleShoot, reticleGrasp };
        }
        if (throwGO == null)
        {
            throwBar = Child<Image>("Throw");
            throwGO = throwBar.gameObject;
        }
        if (ui_rope == null) ui_rope = Child<UI_Rope>("Rope");
        if (items == null)
        {
            items = Enumerable.Range(0, 3).Select(i => Child<InventoryItemUI>("Item" + i)).ToArray();
            backpack = Child<InventoryItemUI>("Backpack");
            temporaryItem = Child<InventoryItemUI>("TemporaryItem");
        }
        if (interactPromptPrimary == null)
        {
            interactPromptPrimary = Child("InteractPrimary");
            interactPromptSecondary = Child("InteractSecondary");
            interactPromptHold = Child("InteractHold");
        }
        if (itemPromptMain == null)
        {
            itemPromptMain = Child<TextMeshProUGUI>("ItemPromptMain");
            itemPromptSecondary = Child<TextMeshProUGUI>("ItemPromptSecondary");
            itemPromptScroll = Child<TextMeshProUGUI>("ItemPromptScroll");
        }
        if (GetComponentInChildren<UI_UseItemProgress>(true) == null) Child<UI_UseItemProgress>("UseItemProgress");
        if (backpackWheel == null)
        {
            backpackWheel = Child<BackpackWheel>("BackpackWheel");
            backpackWheel.gameObject.SetActive(false);
        }
    }

    private GameObject Child(string childName)
    {
        var child = new GameObject(childName);
        child.transform.SetParent(transform, false);
        return child;
    }

    private T Child<T>(string childName) where T : Component => Child(childName).AddComponent<T>();

    /// <summary>The HUD follows the observed character, after everything moved this frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        UpdateItemSelections();
        UpdateItemPrompts();
        UpdateReticle();
        UpdateThrow();
        UpdateRope();
        RefreshInteractablePrompt();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OpenBackpackWheel(BackpackReference backpackReference, int slotCount, BackpackSlot.BackpackType backpackType)
    {
        if (wheelActive || windowBlockingInput || !backpackReference.exists) return;
        wheelActive = true;
        backpackWheel.gameObject.SetActive(true);
        backpackWheel.InitWheel(backpackReference, slotCount, backpackType);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CloseBackpackWheel()
    {
        wheelActive = false;
        backpackWheel.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartAnti() => anti = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndAnti() => anti = false;

    public void StartSugarRush() => sugarRush = true;

    public void EndSugarRush() => sugarRush = false;

    public void StartEnergyDrink() => energyDrink = true;

    public void EndEnergyDrink() => energyDrink = false;

    public void StartHeat() => heat = true;

    public void EndHeat() => heat = false;

    public void StartSunscreen() => sunscreen = true;

    public void EndSunscreen() => sunscreen = false;

    public void StartNumb() => numb = true;

    public void StopNumb() => numb = false;

    public void AddStatusFX(CharacterAfflictions.STATUSTYPE type, float amount) => statusFX.Add((type, amount));

    /// <summary>The hotbar shows the observed character's slots and which one is selected.</summary>
    public void UpdateItemSelections()
    {
        var observed = Character.observedCharacter;
        if (observed == null) return;
        for (var i = 0; i < items.Length && i < observed.player.itemSlots.Length; i++) items[i].SetItem(observed.player.itemSlots[i]);
        backpack.SetItem(observed.player.backpackSlot);
        temporaryItem.SetItem(observed.player.tempFullSlot);
        foreach (var ui in items.Append(backpack).Append(temporaryItem)) ui.SetSelected();
    }

    /// <summary>The prompts for the held item's uses.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateItemPrompts()
    {
        var observed = Character.observedCharacter;
        var item = observed != null ? observed.data.currentItem : null;
        itemPromptMain.gameObject.SetActive(item != null && item.UIData.hasMainInteract && item.CanUsePrimary());
        itemPromptSecondary.gameObject.SetActive(item != null && item.UIData.hasSecondInteract && !item.UIData.hideSecondInteract && item.CanUseSecondary());
        itemPromptScroll.gameObject.SetActive(item != null && item.UIData.hasScrollingInteract);
        if (item == null) return;
        itemPromptMain.text = GetMainInteractPrompt(item);
        itemPromptSecondary.text = GetSecondaryInteractPrompt(item);
        itemPromptScroll.text = LocalizedText.GetText(item.UIData.scrollInteractPrompt, true);
    }

    public string GetMainInteractPrompt(Item item) => LocalizedText.GetText(item.UIData.mainInteractPrompt, true);

    public string GetSecondaryInteractPrompt(Item item) => LocalizedText.GetText(item.UIData.secondaryInteractPrompt, true);

    /// <summary>Shoot reticle for a usable shooting item, grasp over a body in reach, else the default one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateReticle()
    {
        var observed = Character.observedCharacter;
        if (observed == null) return;
        var item = observed.data.currentItem;
        var hovered = observed.GetComponent<Interaction>().hoveredCharacter != null;
        reticleDefaultImage.color = hovered ? reticleColorHighlight : reticleColorDefault;
        if (item != null && item.UIData.isShootable && item.CanUsePrimary())
        {
            reticleShootImage.color = item.raycastingCharacter ? reticleColorHighlight : reticleColorDefault;
            SetReticle(reticleShoot);
        }
        else SetReticle(hovered ? reticleGrasp : reticleDefault);
    }

    public void SetReticle(GameObject reticle)
    {
        foreach (var each in reticleList) each.SetActive(each == reticle);
        lastReticle = reticle;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateThrow()
    {
        var observed = Character.observedCharacter;
        var charge = observed != null ? observed.refs.items.throwChargeLevel : 0f;
        throwGO.SetActive(charge > 0f);
        if (charge <= 0f) return;
        throwBar.fillAmount = charge;
        throwBar.color = throwGradient.Evaluate(charge);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateRope()
    {
        var observed = Character.observedCharacter;
        var spool = observed != null && observed.data.currentItem != null ? observed.data.currentItem.GetComponent<RopeSpool>() : null;
        ui_rope.gameObject.SetActive(spool != null);
        if (spool == null) return;
        ui_rope.UpdateRope(spool.rope.GetRopeSegments().Count);
        Shader.SetGlobalFloat(ROPE_INVERT, spool.isAntiRope ? 1 : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RefreshInteractablePrompt()
    {
        var observed = Character.observedCharacter;
        var hovered = observed != null ? observed.GetComponent<Interaction>().hoveredCharacter : null;
        interactPromptPrimary.SetActive(hovered != null && hovered.GetComponent<CharacterInteractible>().CanBeCarried());
        interactPromptSecondary.SetActive(false);
        interactPromptHold.SetActive(false);
    }
}

/// <summary>The HUD's rope counter.</summary>
public class UI_Rope : MonoBehaviour
{
    public int segments;

    public void UpdateRope(int count) => segments = count;
}

/// <summary>One slot of the HUD hotbar.</summary>
public class InventoryItemUI : MonoBehaviour
{
    public GameObject fuelBar;
    public Image fuelBarFill;
    public ItemSlot slot;
    public string shownName = "";
    public bool isSelected;

    private void Awake()
    {
        if (fuelBarFill != null) return;
        fuelBarFill = new GameObject("FuelBar").AddComponent<Image>();
        fuelBar = fuelBarFill.gameObject;
        fuelBar.transform.SetParent(transform, false);
        fuelBar.SetActive(false);
    }

    /// <summary>Shows the slot's item; the back slot of someone carrying shows the body carried.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItem(ItemSlot itemSlot)
    {
        slot = itemSlot;
        var observed = Character.observedCharacter;
        var carried = observed != null && itemSlot is BackpackSlot ? observed.data.carriedPlayer : null;
        shownName = carried != null ? carried.characterName : itemSlot.GetPrefabName();
        TrySetFuel(carried == null && !itemSlot.IsEmpty() ? itemSlot.data : null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSelected()
    {
        var observed = Character.observedCharacter;
        var selected = observed != null ? observed.refs.items.currentSelectedSlot : Optionable<byte>.None;
        isSelected = slot != null && selected.IsSome && selected.Value == slot.itemSlotID;
    }

    /// <summary>The fuel bar shows an item's fuel; the item in the observed character's hand shows it live.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TrySetFuel(ItemInstanceData data)
    {
        var held = Character.observedCharacter != null ? Character.observedCharacter.data.currentItem : null;
        if (data != null && held != null && held.data != null && held.data.guid == data.guid) data = held.data;
        var hasFuel = data != null && data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData _);
        fuelBar.SetActive(hasFuel);
        if (hasFuel && data.TryGetDataEntry(DataEntryKey.Fuel, out FloatItemData fuel)) fuelBarFill.fillAmount = Mathf.Clamp01(fuel.Value);
    }
}

/// <summary>The ring that fills while the observed character's use charges.</summary>
public class UI_UseItemProgress : MonoBehaviour
{
    public Image fill;

    private void Awake()
    {
        if (fill != null) return;
        fill = new GameObject("Fill").AddComponent<Image>();
        fill.transform.SetParent(transform, false);
    }

    private void Update() => fill.enabled = UpdateFillAmount();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateFillAmount()
    {
        var observed = Character.observedCharacter;
        var item = observed != null ? observed.data.currentItem : null;
        var progress = Mathf.Max(item != null && item.shouldShowCastProgress ? item.progress : 0f,
            observed != null ? observed.refs.items.climbingSpikeCastProgress : 0f);
        fill.fillAmount = Mathf.Clamp01(progress);
        return progress > 0f;
    }
}

/// <summary>
/// The wheel of a backpack's slots: open while interact is held, a slice hovered by the pointer
/// (or the stick) is chosen when interact is let go. It acts for the local character.
/// </summary>
public class BackpackWheel : MonoBehaviour
{
    private const int SlotSlices = 6;

    public Optionable<BackpackWheelSlice.SliceData> chosenSlice = Optionable<BackpackWheelSlice.SliceData>.None;
    public BackpackReference backpack;
    public BackpackWheelSlice[] slices;
    public BackpackWheelSlice jetpackSlice;
    public TMP_Text chosenItemText;

    private void Awake()
    {
        if (slices != null) return;
        chosenItemText = Part("ChosenItem").AddComponent<TextMeshProUGUI>();
        slices = Enumerable.Range(0, SlotSlices).Select(i => Part("Slice" + i))
            .Append(Part("Wear")).Append(Part("Stash")).Select(part => part.AddComponent<BackpackWheelSlice>()).ToArray();
        jetpackSlice = Part("JetpackFuel").AddComponent<BackpackWheelSlice>();
        slices[SlotSlices].isBackpackWear = true;
        slices[SlotSlices + 1].isBackpackWear = slices[SlotSlices + 1].stashSlice = true;
        jetpackSlice.jetpackFuelSlice = true;
    }

    // Not generic: the plug-in reads the IL of every method declared here.
    private GameObject Part(string partName)
    {
        var part = new GameObject(partName);
        part.transform.SetParent(transform, false);
        return part;
    }

    /// <summary>
    /// Shows a slice for each of the pack's slots; the local character may take a pack off the
    /// ground onto its back (wear) or stash its held item, and fuel a jetpack it wears.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitWheel(BackpackReference backpackReference, int slotCount, BackpackSlot.BackpackType backpackType)
    {
        backpack = backpackReference;
        chosenSlice = Optionable<BackpackWheelSlice.SliceData>.None;
        chosenItemText.text = "";
        var local = Character.localCharacter;
        var worn = backpackReference.type == BackpackReference.BackpackType.Equipped;
        for (var i = 0; i < SlotSlices; i++) slices[i].Init(this, (byte)i, i < slotCount);
        slices[SlotSlices].Init(this, 0xFF, !worn && local != null && local.player.backpackSlot.IsEmpty());
        slices[SlotSlices + 1].Init(this, 0xFF, local != null && local.data.currentItem != null);
        jetpackSlice.Init(this, 0xFF, worn && backpackType == BackpackSlot.BackpackType.Jetpack);
    }

    /// <summary>While interact is held the wheel stays and the stick may steer; letting go chooses and closes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var local = Character.localCharacter;
        if (local != null && local.input.interactIsPressed)
        {
            TestSelectSliceGamepad();
            return;
        }
        Choose();
        GUIManager.instance.CloseBackpackWheel();
    }

    /// <summary>With a gamepad, the stick points at a slice.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TestSelectSliceGamepad()
    {
        var local = Character.localCharacter;
        if (local == null) return;
        var stick = local.input.lookInput;
        if (InputHandler.GetCurrentUsedInputScheme() != InputScheme.Gamepad || stick.magnitude < 0.5f) return;
        var shown = slices.Where(slice => slice.gameObject.activeSelf).ToArray();
        if (shown.Length == 0) return;
        var turn = (System.MathF.Atan2(stick.x, stick.y) * Mathf.Rad2Deg + 360f) % 360f;
        shown[(int)(turn / (360f / shown.Length)) % shown.Length].Hover();
    }

    /// <summary>A slice is accepted when the local character can act and it names something to do.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hover(BackpackWheelSlice.SliceData sliceData)
    {
        var local = Character.localCharacter;
        if (local == null || !backpack.exists) return;
        var slots = backpack.GetData().itemSlots;
        var slot = sliceData.isBackpackWear || sliceData.isJetpackFuelSlice || sliceData.slotID >= slots.Length ? null : slots[sliceData.slotID];
        chosenSlice = Optionable<BackpackWheelSlice.SliceData>.Some(sliceData);
        chosenItemText.text = sliceData.isStashSlice ? local.data.currentItem?.name ?? "" : slot?.GetPrefabName() ?? "";
    }

    /// <summary>Does what the chosen slice says, for the local character.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Choose()
    {
        var local = Character.localCharacter;
        if (!chosenSlice.IsSome || local == null || !backpack.exists) return;
        var choice = chosenSlice.Value;
        chosenSlice = Optionable<BackpackWheelSlice.SliceData>.None;
        var pack = backpack.GetData().itemSlots;
        var items = local.refs.items;
        if (choice.isStashSlice)
        {
            var into = pack.FirstOrDefault(slot => slot.IsEmpty());
            var held = items.currentSelectedSlot.IsSome ? local.player.GetItemSlot(items.currentSelectedSlot.Value) : null;
            if (into == null || held == null || held.IsEmpty()) return;
            into.CopyFrom(held);
            held.EmptyOut();
            items.EquipSlot(Optionable<byte>.None);
        }
        else if (choice.isBackpackWear)
        {
            if (backpack.view != null && backpack.view.TryGetComponent(out Item lying)) lying.RequestPickup(local.photonView);
        }
        else if (!choice.isJetpackFuelSlice && choice.slotID < pack.Length && !pack[choice.slotID].IsEmpty())
        {
            var free = local.player.itemSlots.FirstOrDefault(slot => slot.IsEmpty());
            if (free == null) return;
            free.CopyFrom(pack[choice.slotID]);
            pack[choice.slotID].EmptyOut();
            items.EquipSlot(Optionable<byte>.Some(free.itemSlotID));
        }
    }
}

/// <summary>One slice of the backpack wheel.</summary>
public class BackpackWheelSlice : MonoBehaviour
{
    public struct SliceData
    {
        public bool isBackpackWear, isStashSlice, isJetpackFuelSlice;
        public BackpackReference backpackReference;
        public byte slotID;
    }

    public bool isBackpackWear, stashSlice, jetpackFuelSlice;
    public byte backpackSlot;
    public Button button;
    private BackpackWheel wheel;

    private void Awake()
    {
        if (button == null) button = gameObject.AddComponent<Button>();
    }

    internal void Init(BackpackWheel owner, byte slotID, bool shown)
    {
        wheel = owner;
        backpackSlot = slotID;
        gameObject.SetActive(shown);
    }

    private SliceData Data => new()
    {
        isBackpackWear = isBackpackWear && !stashSlice,
        isStashSlice = stashSlice,
        isJetpackFuelSlice = jetpackFuelSlice,
        backpackReference = wheel.backpack,
        slotID = backpackSlot,
    };

    public void Hover() => wheel.Hover(Data);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerEnter(PointerEventData eventData) => Hover();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerExit(PointerEventData eventData)
    {
        if (wheel.chosenSlice.IsSome && wheel.chosenSlice.Value.slotID == backpackSlot
            && wheel.chosenSlice.Value.isStashSlice == stashSlice) wheel.chosenSlice = Optionable<BackpackWheelSlice.SliceData>.None;
    }
}
