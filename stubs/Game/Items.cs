// Stand-in for the game's items (Item, Backpack and the item behaviours: darts, warps, candles,
// lanterns, binoculars, ropes, vines, hooks, constructables, guidebooks, their effects and
// sounds) and for AntiSphere and Skelleton: only the members the plug-in calls. A held item is
// used by holding the primary button for its use time; each behaviour then does its part.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Item : MonoBehaviourPun
{
    public class ItemUIData
    {
        public bool isShootable, hasMainInteract = true, hasSecondInteract, hideSecondInteract, hasScrollingInteract;
        public string mainInteractPrompt = "USE", secondaryInteractPrompt = "", scrollInteractPrompt = "";
    }

    public Character holderCharacter;
    public ItemInstanceData data = new();
    public ItemUIData UIData = new();
    public Optionable<bool> overrideUsability = Optionable<bool>.None;
    public bool raycastingCharacter, isUsingPrimary, shouldShowCastProgress, finishedCast;
    public float castProgress, progress, usingTimePrimary = 1f;

    public PhotonView view => photonView;

    /// <summary>Held by the local player: holding primary fills the cast, which finishes once full.</summary>
    private void Update()
    {
        if (holderCharacter == null || !holderCharacter.IsLocal) return;
        var input = holderCharacter.input;
        if (input.usePrimaryIsPressed && !finishedCast && CanUsePrimary())
        {
            isUsingPrimary = true;
            castProgress += usingTimePrimary > 0f ? Time.deltaTime / usingTimePrimary : 1f;
            if (castProgress >= 1f) FinishCastPrimary();
        }
        else if (!input.usePrimaryIsPressed)
        {
            isUsingPrimary = finishedCast = false;
            castProgress = 0f;
        }
        progress = castProgress;
        shouldShowCastProgress = isUsingPrimary && usingTimePrimary > 0f;
    }

    public bool CanUsePrimary() => overrideUsability.IsSome ? overrideUsability.Value : holderCharacter != null && holderCharacter.CanDoInput();

    public bool CanUseSecondary() => overrideUsability.IsSome ? overrideUsability.Value : holderCharacter != null && UIData.hasSecondInteract;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FinishCastPrimary()
    {
        finishedCast = true;
        isUsingPrimary = false;
        castProgress = 0f;
        foreach (var part in GetComponentsInChildren<ItemComponent>()) part.OnPrimaryFinishedCast();
    }

    /// <summary>
    /// Asked of the room's authority (the stand-in room is served on this machine): the item goes
    /// into the first free slot that fits it and leaves the world, or the asker is refused.
    /// </summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestPickup(PhotonView characterView)
    {
        var character = characterView.GetComponent<Character>();
        var slot = character == null ? null
            : this is Backpack ? (character.player.backpackSlot.IsEmpty() ? character.player.backpackSlot : null)
            : character.player.itemSlots.FirstOrDefault(free => free.IsEmpty());
        if (slot == null)
        {
            view.RPC("DenyPickupRPC", characterView.Owner);
            return;
        }
        slot.prefab = this;
        slot.data = data;
        gameObject.SetActive(false);
        character.refs.items.OnPickupAccepted(slot.itemSlotID);
    }

    /// <summary>The pickup was refused: nothing was taken, so nothing changes.</summary>
    [PunRPC]
    private void DenyPickupRPC()
    {
    }
}

public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType = BackpackSlot.BackpackType.Backpack;
    public int slotCount = 4;
}

/// <summary>A behaviour on an item (or under it) that acts when a use finishes.</summary>
public abstract class ItemComponent : MonoBehaviour
{
    private Item owner;

    /// <summary>The sound this behaviour plays.</summary>
    public SFX_Instance sfx;

    public Item item => owner != null ? owner : owner = GetComponentInParent<Item>();

    public virtual void OnPrimaryFinishedCast()
    {
    }

    protected Vector3 Aim => MainCamera.instance != null ? MainCamera.instance.transform.forward : item.holderCharacter.data.lookDirection;

    protected Vector3 Eye => MainCamera.instance != null ? MainCamera.instance.transform.position : item.holderCharacter.GetCameraPos(0f);

    protected void PlaySound()
    {
        if (sfx != null) sfx.Play(transform.position);
    }
}

public class Action_RaycastDart : ItemComponent
{
    public float maxDistance = 30f, statusAmount = 0.1f;

    public override void OnPrimaryFinishedCast() => FireDart();

    /// <summary>The dart flies along the aim; a body it hits grows drowsy.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireDart()
    {
        PlaySound();
        if (Physics.Raycast(Eye, Aim, out var hit, maxDistance, HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysical))
            && hit.transform != null && hit.transform.GetComponentInParent<Character>() is { } target)
            target.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Drowsy, statusAmount);
    }
}

public class Action_WarpToRandomPlayer : ItemComponent
{
    public override void OnPrimaryFinishedCast() => RunAction();

    /// <summary>The holder is warped beside another living player, picked at random.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RunAction()
    {
        var holder = item.holderCharacter;
        var others = Character.AllCharacters.Where(c => c != null && c != holder && !c.data.dead).ToList();
        if (holder == null || others.Count == 0) return;
        PlaySound();
        var target = others[Random.Range(0, others.Count)];
        holder.photonView.RPC("WarpPlayerRPC", RpcTarget.All, target.Center + Vector3.up, true);
    }
}

public class Candle : ItemComponent
{
    public bool lit;

    public override void OnPrimaryFinishedCast() => ToggleCandle();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ToggleCandle()
    {
        lit = !lit;
        PlaySound();
    }
}

public class Lantern : ItemComponent
{
    public bool lit;

    public override void OnPrimaryFinishedCast() => ToggleLantern();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ToggleLantern()
    {
        lit = !lit;
        PlaySound();
    }
}

/// <summary>The post-processing a binocular view turns on.</summary>
public class ScreenFeature
{
    public bool active;

    public void setFeatureActive(bool value) => active = value;
}

/// <summary>A camera setting that replaces the main camera's (a zoomed view).</summary>
public class CameraOverride
{
    public float fov = 20f;

    public void AdjustFOV(float amount) => fov = Mathf.Clamp(fov + amount, 5f, 60f);
}

public class Actions_Binoculars : ItemComponent
{
    public CameraOverride cameraOverride = new();
    public float scrollSpeed = 5f, scrollSpeedButton = 20f;

    /// <summary>While looking through them, the local holder zooms with the scroll wheel.</summary>
    private void Update()
    {
        var holder = item.holderCharacter;
        if (holder != null && holder.IsLocal && MainCamera.instance != null && MainCamera.instance.camOverride == cameraOverride)
            cameraOverride.AdjustFOV(-holder.input.scrollInput * scrollSpeed);
    }
}

public class Action_ShowBinocularOverlay : ItemComponent
{
    public bool isProp;
    public ScreenFeature featureManager = new();
    public CameraOverride cameraOverride = new();

    private void Start()
    {
        var binoculars = GetComponent<Actions_Binoculars>();
        if (binoculars != null) cameraOverride = binoculars.cameraOverride;
    }

    /// <summary>The local holder's secondary button raises or lowers them, for everyone.</summary>
    private void Update()
    {
        var holder = item.holderCharacter;
        if (!isProp && holder != null && holder.IsLocal && holder.input.useSecondaryWasPressed)
            item.view.RPC("ToggleUseRPC", RpcTarget.All, !featureManager.active);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ToggleUseRPC(bool open)
    {
        featureManager.setFeatureActive(open);
        var holder = item.holderCharacter;
        if (holder == null || !holder.IsLocal || MainCamera.instance == null) return;
        if (open) MainCamera.instance.SetCameraOverride(cameraOverride);
        else if (MainCamera.instance.camOverride == cameraOverride) MainCamera.instance.SetCameraOverride(null);
    }
}

public class Action_ConstructableScoutCannonScroll : ItemComponent
{
    private const float StepDegrees = 5f;

    public float angle;

    public void Scrolled(float amount) => angle += amount * StepDegrees;
}

/// <summary>Something placed where the holder aims, shown first as a preview.</summary>
public class Constructable : ItemComponent
{
    public float maxDistance = 6f;
    public bool isAngleable, valid;
    public GameObject currentPreview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var holder = item.holderCharacter;
        if (holder == null || !holder.IsLocal) return;
        TryUpdatePreview();
        item.overrideUsability = valid ? Optionable<bool>.None : Optionable<bool>.Some(false);
    }

    /// <summary>The preview stands on the ground the camera looks at; the spot is valid when there is one.</summary>
    public void TryUpdatePreview()
    {
        var hit = HelperFunctions.LineCheck(Eye, Eye + Aim * maxDistance, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
        valid = hit.transform != null;
        if (currentPreview == null) currentPreview = new GameObject(name + " Preview");
        currentPreview.SetActive(valid);
        if (valid) currentPreview.transform.position = hit.point;
    }
}

public class RescueHook : ItemComponent
{
    public float range = 40f;

    /// <summary>The local holder sees whether the hook would catch a body.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var holder = item.holderCharacter;
        if (holder == null || !holder.IsLocal) return;
        var hit = GetHit(out _);
        item.raycastingCharacter = hit.transform != null && hit.transform.GetComponentInParent<Character>() != null;
    }

    public RaycastHit GetHit(out float distance)
    {
        Physics.Raycast(Eye, Aim, out var hit, range, HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysical));
        distance = hit.transform != null ? Vector3.Distance(Eye, hit.point) : range;
        return hit;
    }

    public override void OnPrimaryFinishedCast() => Fire();

    /// <summary>A caught body is pulled to the holder.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Fire()
    {
        PlaySound();
        var hit = GetHit(out _);
        if (hit.transform != null && hit.transform.GetComponentInParent<Character>() is { } caught && caught != item.holderCharacter)
            caught.photonView.RPC("WarpPlayerRPC", RpcTarget.All, item.holderCharacter.Center + Vector3.up, false);
    }
}

public class RopeShooter : ItemComponent
{
    public float maxLength = 30f;

    private void Update()
    {
        var holder = item.holderCharacter;
        if (holder != null && holder.IsLocal) item.overrideUsability = Optionable<bool>.Some(WillAttach());
    }

    /// <summary>A shot attaches when the shooter stands or climbs and the aim meets terrain within reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool WillAttach()
    {
        var local = Character.localCharacter;
        if (local == null || !(local.data.isGrounded || local.data.isClimbingAnything)) return false;
        return HelperFunctions.LineCheck(Eye, Eye + Aim * maxLength, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnPrimaryFinishedCast() => PlaySound();
}

public class VineShooter : ItemComponent
{
    public float maxLength = 30f;

    private void Update()
    {
        var holder = item.holderCharacter;
        if (holder != null && holder.IsLocal) item.overrideUsability = Optionable<bool>.Some(WillAttach());
    }

    /// <summary>A vine attaches when the shooter stands or climbs and the aim meets terrain within reach.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool WillAttach()
    {
        var local = Character.localCharacter;
        if (local == null || !(local.data.isGrounded || local.data.isClimbingAnything)) return false;
        return HelperFunctions.LineCheck(Eye, Eye + Aim * maxLength, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore).transform != null;
    }
}

/// <summary>A rope as segments.</summary>
public class Rope
{
    public List<Vector3> segments = new();

    public List<Vector3> GetRopeSegments() => segments;
}

/// <summary>A spool of rope: the holder's scroll pays rope out or reels it in, on the physics step.</summary>
public class RopeSpool : MonoBehaviourPun
{
    private const float SegmentLength = 0.25f;

    public Item item;
    public RopeTier ropeTier;
    public Rope rope = new();
    public float scroll;
    public bool isAntiRope;

    private void Awake()
    {
        item = GetComponent<Item>();
        ropeTier = GetComponent<RopeTier>();
        if (ropeTier == null) ropeTier = gameObject.AddComponent<RopeTier>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        var holder = item != null ? item.holderCharacter : null;
        scroll = holder != null && holder.IsLocal ? holder.input.scrollInput : 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (scroll > 0f) rope.segments.Add(transform.position + Vector3.down * (rope.segments.Count * SegmentLength));
        else if (scroll < 0f && rope.segments.Count > 0) rope.segments.RemoveAt(rope.segments.Count - 1);
    }
}

/// <summary>How a rope item places its anchor.</summary>
public class RopeTier : MonoBehaviour
{
    public bool LookingToPlaceAnchor;
    public float maxAnchorGhostDistance = 6f, maxAnchorDistance = 4f, castTime = 2f;
    public GameObject anchorPreview;
}

public class RopeAnchor : MonoBehaviour
{
    public GameObject anchorPoint;
    public bool Ghost;
}

/// <summary>The book a scout reads: opened by a use, held before the holder's eyes.</summary>
public class Guidebook : ItemComponent
{
    public bool isOpen;
    public Character holderCharacter;
    public Transform bookTransform;
    public float readingDistance = 0.5f;

    public override void OnPrimaryFinishedCast() => isOpen = !isOpen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        holderCharacter = item != null ? item.holderCharacter : null;
        if (bookTransform == null) bookTransform = transform;
        if (isOpen && holderCharacter != null) bookTransform.position = holderCharacter.GetCameraPos(readingDistance);
    }
}

/// <summary>An item's effects, growing with its cast and shaking once when the cast is done.</summary>
public class ItemVFX : ItemComponent
{
    public float shownProgress;
    private bool shaken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        shownProgress = item.isUsingPrimary ? item.castProgress : 0f;
        if (item.finishedCast && !shaken) Shake();
        shaken = item.finishedCast;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Shake()
    {
        shaken = true;
        PlaySound();
    }
}

/// <summary>The warp compass's glow while its use charges.</summary>
public class WarpCompassVFX : ItemComponent
{
    public float glow;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() => glow = item.isUsingPrimary ? item.castProgress : 0f;
}

/// <summary>The sound of a character's throw charging, pitched by the charge.</summary>
public class ItemAudioManager : MonoBehaviour
{
    public Character character;
    public float chargePitch = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (character != null) chargePitch = 1f + character.refs.items.throwChargeLevel;
    }
}

/// <summary>A bubble of anti-gravity: the local character inside it gets the screen tint.</summary>
public class AntiSphere : MonoBehaviour
{
    public SphereCollider coll;
    public List<Character> ACTIVE_CHARACTERS = new();

    private void Awake()
    {
        coll = GetComponent<SphereCollider>();
        if (coll == null) coll = gameObject.AddComponent<SphereCollider>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        var reach = coll.enabled ? coll.radius * transform.lossyScale.x : -1f;
        var local = Character.localCharacter;
        var wasInside = local != null && ACTIVE_CHARACTERS.Contains(local);
        ACTIVE_CHARACTERS = Character.AllCharacters
            .Where(c => c != null && Vector3.Distance(c.Center, transform.position) <= reach).ToList();
        var inside = local != null && ACTIVE_CHARACTERS.Contains(local);
        if (inside == wasInside || GUIManager.instance == null) return;
        if (inside) GUIManager.instance.StartAnti();
        else GUIManager.instance.EndAnti();
    }
}

/// <summary>The remains of a dead character.</summary>
public class Skelleton : MonoBehaviour
{
    public Character spawnedFromCharacter;
}
