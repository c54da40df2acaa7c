// Stand-in for the game's character (Character and its parts: CharacterData, CharacterInput,
// CharacterCarrying, CharacterAfflictions, CharacterRagdoll, CharacterClimbing,
// CharacterInteractible, CharacterBackpackHandler, HideTheBody, Interaction, PlayerHandler): a
// body that walks, looks, carries, dies and revives, with only the members the plug-in calls.
// A Character added to a GameObject with a PhotonView adds its missing parts, the inventory
// (Player) and CharacterItems to that object, so one object answers every RPC of the body.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Zorro.Core;

public class Character : MonoBehaviourPun
{
    private const float WalkSpeed = 4f;

    /// <summary>The character this machine plays.</summary>
    public static Character localCharacter;

    public static List<Character> AllCharacters = new();

    /// <summary>The character the camera follows: the spectated one, else the local one.</summary>
    public static Character observedCharacter
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => MainCameraMovement.IsSpectating && MainCameraMovement.specCharacter != null
            ? MainCameraMovement.specCharacter
            : localCharacter;
    }

    public CharacterData data;
    public CharacterInput input;
    public Player player;
    public CharacterRefs refs = new();
    public bool isBot;
    public bool warping;

    public class CharacterRefs
    {
        public CharacterItems items;
        public CharacterCarrying carriying;
        public CharacterAfflictions afflictions;
        public HideTheBody hideTheBody;
        public CharacterBackpackHandler backpackHandler;
        public CharacterRagdoll ragdoll;
    }

    public bool IsLocal => photonView != null && photonView.IsMine;

    public string characterName => photonView != null && photonView.Owner != null ? photonView.Owner.NickName : name;

    public Vector3 Center => transform.position;

    public Vector3 HipPos() => transform.position;

    private void Awake()
    {
        data = Part<CharacterData>();
        input = Part<CharacterInput>();
        player = Part<Player>();
        refs.items = Part<CharacterItems>();
        refs.carriying = Part<CharacterCarrying>();
        refs.afflictions = Part<CharacterAfflictions>();
        refs.hideTheBody = Part<HideTheBody>();
        refs.backpackHandler = Part<CharacterBackpackHandler>();
        refs.ragdoll = Part<CharacterRagdoll>();
        data.character = input.character = player.character = refs.items.character = refs.carriying.character =
            refs.afflictions.character = refs.hideTheBody.character = refs.backpackHandler.character =
            refs.ragdoll.character = Part<CharacterClimbing>().character = Part<CharacterInteractible>().character =
            Part<Interaction>().character = Part<ItemAudioManager>().character = this;
        AllCharacters.Add(this);
        if (IsLocal) localCharacter = this;
        RecalculateLookDirections();
    }

    // The owner may be set after the body was added; by its first frame it is known.
    private void Start()
    {
        if (IsLocal) localCharacter = this;
    }

    private T Part<T>() where T : Component
    {
        var part = GetComponent<T>();
        return part != null ? part : gameObject.AddComponent<T>();
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
    }

    // A carried body rides on its carrier's back; the local body reads its input, turns and walks.
    private void Update()
    {
        data.fullyConscious = !data.dead && !data.passedOut && !data.fullyPassedOut;
        if (data.isCarried && data.carrier != null)
            transform.position = data.carrier.Center + Vector3.up * 0.2f - data.carrier.data.lookDirection * 0.3f;
        if (!IsLocal) return;
        input.Sample(CanDoInput());
        refs.items.DoSwitching();
        data.lookValues += input.lookInput;
        RecalculateLookDirections();
        CalculateWorldMovementDir();
    }

    public bool CanDoInput() => !data.dead && !data.fullyPassedOut
        && (GUIManager.instance == null || !GUIManager.instance.windowBlockingInput);

    /// <summary>Turns the look angles (x yaw, y pitch, in degrees) into a direction.</summary>
    public void RecalculateLookDirections()
    {
        float yaw = data.lookValues.x * Mathf.Deg2Rad, pitch = data.lookValues.y * Mathf.Deg2Rad;
        data.lookDirection = new Vector3(Mathf.Sin(yaw) * Mathf.Cos(pitch), Mathf.Sin(pitch), Mathf.Cos(yaw) * Mathf.Cos(pitch));
    }

    /// <summary>Moves the body along the ground by the movement input, relative to where it looks.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CalculateWorldMovementDir()
    {
        if (data.dead || data.isCarried) return;
        var forward = new Vector3(data.lookDirection.x, 0f, data.lookDirection.z).normalized;
        var right = new Vector3(forward.z, 0f, -forward.x);
        var step = (forward * input.movementInput.y + right * input.movementInput.x) * (WalkSpeed * Time.deltaTime);
        transform.position = transform.position + step;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetCameraPos(float forwardOffset) => Center + Vector3.up * 0.6f + data.lookDirection * forwardOffset;

    /// <summary>The owner reports its own death to everyone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DieInstantly()
    {
        if (IsLocal && !data.dead) photonView.RPC("RPCA_Die", RpcTarget.All, Center);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCA_Die(Vector3 itemSpawnPoint, PhotonMessageInfo info) => DieInstantlyLocal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DieInstantlyLocal()
    {
        if (!data.dead) GoDeadMode();
    }

    /// <summary>The body is dead: it lets go of whom it carries and of whoever carries it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoDeadMode()
    {
        data.dead = true;
        data.passedOut = data.fullyPassedOut = false;
        if (data.carriedPlayer != null)
        {
            data.carriedPlayer.data.carrier = null;
            data.carriedPlayer.data.isCarried = false;
            data.carriedPlayer = null;
        }
        if (data.carrier != null) data.carrier.data.carriedPlayer = null;
        data.carrier = null;
        data.isCarried = false;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int statueSegment)
    {
        transform.position = position;
        data.dead = data.passedOut = data.fullyPassedOut = false;
        // Without the status penalty the revived come back clear.
        if (!applyStatus) refs.afflictions.ClearAllStatus(false, false);
    }

    [PunRPC]
    private void ReviveCharacter(bool applyStatus) => RPCA_ReviveAtPosition(Center, applyStatus, -1);

    [PunRPC]
    private void WarpPlayerRPC(Vector3 position, bool poof)
    {
        warping = true;
        refs.ragdoll.ToggleCollision(false);
        transform.position = position;
        refs.ragdoll.ToggleCollision(true);
        warping = false;
    }

    /// <summary>The run is over: everyone leaves the island.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCEndGame() => GameHandler.IsOnIsland = false;

    public static bool CheckWinCondition(Character character) =>
        character != null && !character.data.dead && MapHandler.CurrentSegmentNumber == Segment.Peak;

    public void ClampStamina() => data.currentStamina = Mathf.Clamp(data.currentStamina, 0f, 1f - data.extraStamina);

    public void SetExtraStamina(float amount) => data.extraStamina = Mathf.Clamp01(amount);
}

/// <summary>What a character is and does now.</summary>
public class CharacterData : MonoBehaviourPun
{
    public Character character;
    public bool dead, passedOut, fullyPassedOut, fullyConscious = true;
    public bool isClimbingAnything, isCarried, isGrounded = true, isSkeleton;
    public Character carrier, carriedPlayer;
    public Vector2 lookValues;
    public Vector3 lookDirection;
    public Item currentItem;
    public float currentStamina = 1f, extraStamina, currentRagdollControll = 1f, petrifyAmount;
    public int climbingSpikeCount;
    public bool _cannibalismPermitted;

    public bool cannibalismPermitted => _cannibalismPermitted;

    /// <summary>A newcomer learns the state of a character already in the room.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SyncOnJoin(bool dead, bool passedOut, bool cannibalismPermitted, bool isSkeleton)
    {
        this.dead = dead;
        this.passedOut = passedOut;
        _cannibalismPermitted = cannibalismPermitted;
        this.isSkeleton = isSkeleton;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPCA_SyncCanBeCannibalized(bool canBeCannibalized) => _cannibalismPermitted = canBeCannibalized;
}

/// <summary>The local player's buttons and sticks, read once a frame by Sample.</summary>
public class CharacterInput : MonoBehaviour
{
    /// <summary>The hotbar keys: three item slots, then the back slot.</summary>
    public static InputAction[] hotbarActions = { new(), new(), new(), new() };
    public static InputAction action_usePrimary = new();
    public static InputAction action_interact = new();

    public Character character;
    public bool usePrimaryWasPressed, usePrimaryIsPressed, usePrimaryWasReleased;
    public bool useSecondaryWasPressed, useSecondaryIsPressed, useSecondaryWasReleased;
    public bool scrollForwardWasPressed, scrollForwardIsPressed, scrollBackwardWasPressed, scrollBackwardIsPressed;
    public bool crouchIsPressed, crouchWasPressed, crouchToggleWasPressed;
    public bool sprintIsPressed, sprintToggleIsPressed, sprintWasPressed, sprintToggleWasPressed;
    public bool jumpWasPressed, jumpIsPressed;
    public bool interactWasPressed, interactIsPressed, interactWasReleased;
    public bool dropWasPressed, dropIsPressed, dropWasReleased;
    public bool selectSlotForwardWasPressed, selectSlotBackwardWasPressed, unselectSlotWasPressed, selectBackpackWasPressed;
    public bool emoteIsPressed, pingWasPressed, pauseWasPressed;
    public bool itemSwitchBlocked;
    public float scrollInput;
    public Vector2 movementInput, lookInput;

    /// <summary>
    /// Reads the actions the stand-in host drives (use and interact); the other fields keep what
    /// the host set. Without movement everything reads released.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample(bool playerMovementActive)
    {
        var use = playerMovementActive && action_usePrimary.IsPressed();
        var interact = playerMovementActive && action_interact.IsPressed();
        usePrimaryWasPressed = use && action_usePrimary.WasPressedThisFrame();
        usePrimaryWasReleased = usePrimaryIsPressed && !use;
        usePrimaryIsPressed = use;
        interactWasPressed = interact && action_interact.WasPressedThisFrame();
        interactWasReleased = interactIsPressed && !interact;
        interactIsPressed = interact;
        if (playerMovementActive) return;
        movementInput = lookInput = Vector2.zero;
        scrollInput = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HotbarKeyWasPressed(int key) => !itemSwitchBlocked && hotbarActions[key].WasPressedThisFrame();

    public bool HotbarKeyIsPressed(int key) => hotbarActions[key].IsPressed();
}

/// <summary>Picking up, holding and putting down another body.</summary>
public class CharacterCarrying : MonoBehaviour
{
    public Character character;

    /// <summary>The owner lets go of a body that woke up or that it can no longer hold, and notices a carrier gone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (character == null || !character.IsLocal) return;
        var data = character.data;
        if (data.isCarried && (data.carrier == null || data.carrier.data.dead)) CarrierGone();
        var carried = data.carriedPlayer;
        if (carried != null && (data.dead || data.passedOut || carried.data.fullyConscious))
            Drop(carried);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartCarry(Character target)
    {
        // A link that only one side still holds is carried again.
        if (target == null || target == character || character.data.carriedPlayer != null && character.data.carriedPlayer != target
            || target.data.isCarried) return;
        character.photonView.RPC("RPCA_StartCarry", RpcTarget.All, target.photonView);
    }

    /// <summary>The body goes onto the back: whatever was worn there is dropped.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_StartCarry(PhotonView targetView)
    {
        var target = targetView.GetComponent<Character>();
        if (character.IsLocal && !character.player.backpackSlot.IsEmpty())
            character.refs.items.DropItemFromSlotRPC(CharacterItems.BackSlot, character.Center);
        character.data.carriedPlayer = target;
        target.data.carrier = character;
        target.data.isCarried = true;
        target.refs.ragdoll.ToggleCollision(false);
        character.refs.afflictions.UpdateWeight();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Drop(Character target)
    {
        if (target != null) character.photonView.RPC("RPCA_Drop", RpcTarget.All, target.photonView);
    }

    [PunRPC]
    private void RPCA_Drop(PhotonView targetView)
    {
        var target = targetView.GetComponent<Character>();
        if (character.data.carriedPlayer == target) character.data.carriedPlayer = null;
        target.data.carrier = null;
        target.data.isCarried = false;
        target.transform.position = character.Center + new Vector3(character.data.lookDirection.x, 0f, character.data.lookDirection.z).normalized;
        target.refs.ragdoll.ToggleCollision(true);
        character.refs.afflictions.UpdateWeight();
    }

    /// <summary>The carrier left: the link to it goes (the carried flag is not touched here).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CarrierGone() => character.data.carrier = null;
}

/// <summary>The statuses that fill a character's bar, and what takes hold of it.</summary>
public class CharacterAfflictions : MonoBehaviour
{
    private const float SlotWeight = 0.05f, BodyWeight = 0.4f;

    public enum STATUSTYPE
    {
        Injury, Hunger, Cold, Poison, Heat, Curse, Drowsy, Weight, Thorns, Spores, Sting, Web, Crab, Haste, Ghost,
    }

    public Character character;
    public float[] currentStatuses = new float[15];
    public List<Affliction> afflictionList = new();

    private void Update()
    {
        if (character != null && character.IsLocal) UpdateWeight();
    }

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false)
    {
        if (amount <= 0f || character.data.dead) return false;
        SetStatus(statusType, GetCurrentStatus(statusType) + amount);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStatus(STATUSTYPE statusType, float amount, bool pushStatuses = true)
    {
        currentStatuses[(int)statusType] = Mathf.Clamp01(amount);
        if (pushStatuses) PushStatuses();
    }

    /// <summary>What the body holds weighs on it: every filled slot and a carried body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWeight()
    {
        var inventory = character.player;
        var filled = inventory.itemSlots.Count(slot => !slot.IsEmpty()) + (inventory.backpackSlot.IsEmpty() ? 0 : 1);
        var weight = filled * SlotWeight + (character.data.carriedPlayer != null ? BodyWeight : 0f);
        var before = GetCurrentStatus(STATUSTYPE.Weight);
        SetStatus(STATUSTYPE.Weight, weight, false);
        if (!Mathf.Approximately(before, GetCurrentStatus(STATUSTYPE.Weight))) PushStatuses();
    }

    public void ClearAllStatus(bool excludeWeight, bool pushStatuses)
    {
        for (var i = 0; i < currentStatuses.Length; i++)
            if (!excludeWeight || i != (int)STATUSTYPE.Weight) currentStatuses[i] = 0f;
        if (pushStatuses) PushStatuses();
    }

    /// <summary>The owner tells the others (or one of them) its statuses.</summary>
    public void PushStatuses(Photon.Realtime.Player target = null)
    {
        if (!character.IsLocal) return;
        if (target == null) character.photonView.RPC("RPC_SyncStatuses", RpcTarget.Others, (object)currentStatuses);
        else character.photonView.RPC("RPC_SyncStatuses", target, (object)currentStatuses);
    }

    [PunRPC]
    private void RPC_SyncStatuses(float[] statuses) => statuses.CopyTo(currentStatuses, 0);
}

/// <summary>The body's colliders.</summary>
public class CharacterRagdoll : MonoBehaviour
{
    public Character character;
    public List<Collider> colliderList = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToggleCollision(bool enableCollision)
    {
        foreach (var collider in colliderList) collider.enabled = enableCollision;
    }
}

/// <summary>Climbing walls: a jump in the air grabs the wall ahead.</summary>
public class CharacterClimbing : MonoBehaviour
{
    public Character character;
    public float sinceLastClimbStarted = float.PositiveInfinity;
    public bool climbToggledOn;

    private void Update()
    {
        sinceLastClimbStarted += Time.deltaTime;
        if (character != null && character.IsLocal && character.input.jumpWasPressed && !character.data.isGrounded)
            TryToStartWallClimb();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryToStartWallClimb()
    {
        if (character.data.isClimbingAnything || character.data.isCarried) return;
        character.data.isClimbingAnything = true;
        sinceLastClimbStarted = 0f;
    }
}

/// <summary>What another player's interact does to this body.</summary>
public class CharacterInteractible : MonoBehaviour
{
    public Character character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanBeCarried() => !character.data.dead && !character.data.isCarried
        && (character.data.passedOut || character.data.fullyPassedOut);
}

/// <summary>The local player's interact: it reaches the nearest body in front and picks it up.</summary>
public class Interaction : MonoBehaviour
{
    private const float Reach = 2f;

    public Character character;
    public Character hoveredCharacter;

    private void Update()
    {
        if (character == null || !character.IsLocal) return;
        DoInteractableRaycasts();
        if (character.input.interactWasPressed && hoveredCharacter != null
            && hoveredCharacter.GetComponent<CharacterInteractible>().CanBeCarried())
            character.refs.carriying.StartCarry(hoveredCharacter);
    }

    /// <summary>
    /// Finds the nearest other body within reach and ahead, passing over bodies whose colliders
    /// the own ragdoll ignores. Someone carrying reaches nothing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoInteractableRaycasts()
    {
        hoveredCharacter = null;
        if (character.data.carriedPlayer != null) return;
        var own = character.refs.ragdoll.colliderList;
        hoveredCharacter = Character.AllCharacters
            .Where(other => other != null && other != character
                && !other.refs.ragdoll.colliderList.Any(own.Contains)
                && Vector3.Distance(other.Center, character.Center) <= Reach
                && Vector3.Dot(other.Center - character.Center, character.data.lookDirection) >= 0f)
            .OrderBy(other => Vector3.Distance(other.Center, character.Center))
            .FirstOrDefault();
    }
}

/// <summary>The things worn on the back, as others see them.</summary>
public class CharacterBackpackHandler : MonoBehaviour
{
    public Character character;
    public BackpackOnBackVisuals backpackVisuals, fannypackVisuals, jetpackVisuals, rocketpackVisuals;

    // Every body has a visual of each kind of pack under it, shown only while that kind is worn.
    private void Awake()
    {
        if (backpackVisuals != null) return;
        backpackVisuals = Visuals("Backpack");
        fannypackVisuals = Visuals("Fannypack");
        jetpackVisuals = Visuals("Jetpack");
        rocketpackVisuals = Visuals("Rocketpack");
    }

    private BackpackOnBackVisuals Visuals(string kind)
    {
        var visuals = new GameObject(kind + "Visuals");
        visuals.transform.SetParent(transform, false);
        return visuals.AddComponent<BackpackOnBackVisuals>();
    }

    /// <summary>Shows the visual of the kind worn on the back, and hides the others.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (character == null) return;
        var worn = character.player.backpackSlot.prefab as Backpack;
        Show(backpackVisuals, worn != null && worn.backpackType == BackpackSlot.BackpackType.Backpack);
        Show(fannypackVisuals, worn != null && worn.backpackType == BackpackSlot.BackpackType.Fannypack);
        Show(jetpackVisuals, worn != null && worn.backpackType == BackpackSlot.BackpackType.Jetpack);
        Show(rocketpackVisuals, worn != null && worn.backpackType == BackpackSlot.BackpackType.Rocketpack);
    }

    private static void Show(BackpackOnBackVisuals visuals, bool worn)
    {
        if (visuals != null) visuals.SetViewActive(worn);
    }
}

/// <summary>A worn pack drawn on the back, with the items hanging from it.</summary>
public class BackpackOnBackVisuals : MonoBehaviour
{
    public Dictionary<byte, Item> spawnedVisualItems = new();

    public void SetViewActive(bool active) => gameObject.SetActive(active);
}

/// <summary>Hides the local player's own body from its camera (the stand-in draws nothing: only the state).</summary>
public class HideTheBody : MonoBehaviour
{
    public Character character;
    public bool isShowing = true;
    public GameObject shadowCaster, shadowCasterHat;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (character == null) return;
        var own = character.IsLocal && !MainCameraMovement.IsSpectating;
        if (isShowing == own) Toggle(show: !own);
    }

    public void Toggle(bool show) => isShowing = show;
}

/// <summary>Finds a player's character by actor number.</summary>
public static class PlayerHandler
{
    public static bool TryGetCharacter(int actor, out Character character)
    {
        character = Character.AllCharacters.FirstOrDefault(c => c != null && c.photonView.Owner?.ActorNumber == actor);
        return character != null;
    }
}
