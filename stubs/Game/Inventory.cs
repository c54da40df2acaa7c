// Stand-in for the game's inventory (Player, ItemSlot, BackpackSlot, InventorySyncData,
// ItemInstanceData and its entries, BackpackReference, CharacterItems): slots that hold items,
// sync over RPC, are equipped into the hand and dropped, with only the members the plug-in calls.
// An item slot names its item by the item's GameObject name; any item of that name serves as the
// prefab to copy when the item is equipped or dropped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

/// <summary>A player's inventory: three hand slots, the back slot and the temporary slot.</summary>
public class Player : MonoBehaviourPun
{
    public const byte TempSlot = 250;

    public ItemSlot[] itemSlots = { new(0), new(1), new(2) };
    public BackpackSlot backpackSlot = new(CharacterItems.BackSlot);
    public ItemSlot tempFullSlot = new(TempSlot);
    public Character character;

    public PhotonView view => photonView;

    public ItemSlot GetItemSlot(byte slotID) => slotID switch
    {
        CharacterItems.BackSlot => backpackSlot,
        TempSlot => tempFullSlot,
        _ => slotID < itemSlots.Length ? itemSlots[slotID] : null,
    };

    /// <summary>The whole inventory, sent by the room's authority; the owner takes only a forced one.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SyncInventoryRPC(byte[] data, bool forceSync)
    {
        if (view.IsMine && !forceSync) return;
        var sync = IBinarySerializable.FromManagedArray<InventorySyncData>(data);
        for (var i = 0; i < itemSlots.Length && i < sync.itemSlots.Length; i++) itemSlots[i].CopyFrom(sync.itemSlots[i]);
        backpackSlot.CopyFrom(sync.backpackSlot);
        tempFullSlot.CopyFrom(sync.tempFullSlot);
        if (character != null) character.refs.afflictions.UpdateWeight();
    }
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID) => itemSlotID = slotID;

    public bool IsEmpty() => prefab == null;

    public string GetPrefabName() => IsEmpty() ? "" : prefab.gameObject.name;

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }

    public void CopyFrom(ItemSlot other)
    {
        prefab = other.prefab;
        data = other.data;
    }

    internal void Write(BinaryWriter writer)
    {
        writer.Write(GetPrefabName());
        if (!IsEmpty()) (data ?? new ItemInstanceData()).Write(writer);
    }

    internal void Read(BinaryReader reader)
    {
        var name = reader.ReadString();
        if (name.Length == 0)
        {
            EmptyOut();
            return;
        }
        prefab = Resources.FindObjectsOfTypeAll<Item>().FirstOrDefault(item => item.gameObject.name == name)
            ?? throw new InvalidDataException($"No item named {name}.");
        data = ItemInstanceData.Read(reader);
    }
}

public class BackpackSlot : ItemSlot
{
    /// <summary>The kind of pack: what it is drawn as on the back.</summary>
    public enum BackpackType : byte
    {
        Random,
        Backpack,
        Fannypack,
        Jetpack,
        Rocketpack,
    }

    public BackpackSlot(byte slotID) : base(slotID)
    {
    }
}

/// <summary>An inventory as it travels in SyncInventoryRPC.</summary>
public class InventorySyncData : IBinarySerializable
{
    public ItemSlot[] itemSlots = Array.Empty<ItemSlot>();
    public BackpackSlot backpackSlot = new(CharacterItems.BackSlot);
    public ItemSlot tempFullSlot = new(Player.TempSlot);

    public InventorySyncData()
    {
    }

    public InventorySyncData(ItemSlot[] itemSlots, BackpackSlot backpackSlot, ItemSlot tempFullSlot)
    {
        this.itemSlots = itemSlots;
        this.backpackSlot = backpackSlot;
        this.tempFullSlot = tempFullSlot;
    }

    public void Serialize(BinaryWriter writer)
    {
        writer.Write((byte)itemSlots.Length);
        foreach (var slot in itemSlots) slot.Write(writer);
        backpackSlot.Write(writer);
        tempFullSlot.Write(writer);
    }

    public void Deserialize(BinaryReader reader)
    {
        itemSlots = new ItemSlot[reader.ReadByte()];
        for (var i = 0; i < itemSlots.Length; i++)
        {
            itemSlots[i] = new ItemSlot((byte)i);
            itemSlots[i].Read(reader);
        }
        backpackSlot.Read(reader);
        tempFullSlot.Read(reader);
    }
}

public enum DataEntryKey : byte
{
    Fuel,
    BackpackData,
}

public abstract class DataEntryValue
{
}

public class FloatItemData : DataEntryValue
{
    public float Value;
}

/// <summary>The slots inside a backpack.</summary>
public class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots;

    public BackpackData(int slotCount) =>
        itemSlots = Enumerable.Range(0, slotCount).Select(i => new ItemSlot((byte)i)).ToArray();
}

/// <summary>What one item carries with it: who it is and its entries (fuel, a pack's contents).</summary>
public class ItemInstanceData
{
    public Guid guid = Guid.NewGuid();
    public Dictionary<DataEntryKey, DataEntryValue> data = new();

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        value = data.TryGetValue(key, out var entry) ? entry as T : null;
        return value != null;
    }

    internal void Write(BinaryWriter writer)
    {
        writer.Write(guid.ToByteArray());
        writer.Write((byte)data.Count);
        foreach (var (key, value) in data)
        {
            writer.Write((byte)key);
            if (value is FloatItemData number) writer.Write(number.Value);
            else
            {
                var slots = ((BackpackData)value).itemSlots;
                writer.Write((byte)slots.Length);
                foreach (var slot in slots) slot.Write(writer);
            }
        }
    }

    internal static ItemInstanceData Read(BinaryReader reader)
    {
        var read = new ItemInstanceData { guid = new Guid(reader.ReadBytes(16)) };
        for (int count = reader.ReadByte(), i = 0; i < count; i++)
        {
            var key = (DataEntryKey)reader.ReadByte();
            if (key == DataEntryKey.Fuel)
            {
                read.data[key] = new FloatItemData { Value = reader.ReadSingle() };
                continue;
            }
            var pack = new BackpackData(reader.ReadByte());
            foreach (var slot in pack.itemSlots) slot.Read(reader);
            read.data[key] = pack;
        }
        return read;
    }
}

/// <summary>A backpack the wheel opens: worn on a character's back, or lying in the world as an item.</summary>
public struct BackpackReference
{
    public enum BackpackType
    {
        Item,
        Equipped,
    }

    public BackpackType type;
    public PhotonView view;
    private Character wearer;
    private Item item;

    public bool exists => type == BackpackType.Equipped
        ? wearer != null && wearer.player.backpackSlot.prefab is Backpack
        : item != null;

    public static BackpackReference GetFromEquippedBackpack(Character character) =>
        new() { type = BackpackType.Equipped, view = character.photonView, wearer = character };

    public static BackpackReference GetFromBackpackItem(Item item) =>
        new() { type = BackpackType.Item, view = item.view, item = item };

    /// <summary>The pack's slots, made on first use.</summary>
    public BackpackData GetData()
    {
        var slot = type == BackpackType.Equipped ? wearer.player.backpackSlot : null;
        var instance = slot != null ? slot.data ??= new ItemInstanceData() : item.data;
        if (!instance.TryGetDataEntry(DataEntryKey.BackpackData, out BackpackData pack))
        {
            var prefab = (slot != null ? slot.prefab : item) as Backpack;
            instance.data[DataEntryKey.BackpackData] = pack = new BackpackData(prefab != null ? prefab.slotCount : 0);
        }
        return pack;
    }
}

/// <summary>The climbing spike a character holds ready, with its preview distances.</summary>
public class ClimbingSpikeComponent : MonoBehaviour
{
    public float climbingSpikePreviewDisableDistance = 3f, climbingSpikePreviewDisableDistanceGrounded = 2f;
    public float climbingSpikeStartDistance = 2f, climbingSpikeStartDistanceGrounded = 1.5f;
    public GameObject climbingSpikePreviewPrefab;
}

/// <summary>What a character holds in its hands and how it switches, throws and drops.</summary>
public class CharacterItems : MonoBehaviourPun
{
    public const byte BackSlot = 3;

    public Character character;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;
    public float throwChargeLevel, climbingSpikeCastProgress;
    public ClimbingSpikeComponent currentClimbingSpikeComponent;
    public ItemSlot currentClimbingSpikeItemSlot;
    public bool climbingSpikeSelected;

    /// <summary>The hotbar keys select their slot, or put away the item when pressed again.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoSwitching()
    {
        for (byte key = 0; key <= BackSlot; key++)
        {
            if (!character.input.HotbarKeyWasPressed(key)) continue;
            var same = currentSelectedSlot.IsSome && currentSelectedSlot.Value == key;
            EquipSlot(same ? Optionable<byte>.None : Optionable<byte>.Some(key));
            return;
        }
        if (character.input.unselectSlotWasPressed) EquipSlot(Optionable<byte>.None);
    }

    /// <summary>Puts away what is held and takes the item of the slot into the hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipSlot(Optionable<byte> slotID)
    {
        if (character.data.currentItem != null)
        {
            Destroy(character.data.currentItem.gameObject);
            character.data.currentItem = null;
        }
        currentSelectedSlot = slotID;
        // The back holds one thing: taking the back slot puts down the body carried there.
        if (slotID.IsSome && slotID.Value == BackSlot && character.data.carriedPlayer != null)
            character.refs.carriying.Drop(character.data.carriedPlayer);
        var slot = slotID.IsSome ? character.player.GetItemSlot(slotID.Value) : null;
        if (slot == null || slot.IsEmpty()) return;
        var held = Instantiate(slot.prefab);
        held.gameObject.SetActive(true);
        held.data = slot.data ??= new ItemInstanceData();
        held.holderCharacter = character;
        character.data.currentItem = held;
    }

    /// <summary>The room's authority gave this character the item it asked for: it goes to the hand.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPickupAccepted(byte slotID) => EquipSlot(Optionable<byte>.Some(slotID));

    public void UpdateClimbingSpikeCount(ItemSlot[] slots)
    {
        currentClimbingSpikeItemSlot = slots.FirstOrDefault(slot => !slot.IsEmpty() && slot.prefab.GetComponent<ClimbingSpikeComponent>() != null);
        currentClimbingSpikeComponent = currentClimbingSpikeItemSlot?.prefab.GetComponent<ClimbingSpikeComponent>();
        character.data.climbingSpikeCount = slots.Count(slot => !slot.IsEmpty() && slot.prefab.GetComponent<ClimbingSpikeComponent>() != null);
    }

    [PunRPC]
    private void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPosition, Vector3 velocity, Quaternion rotation,
        ItemInstanceData itemInstanceData, bool unequip) => DropFrom(slotID, spawnPosition);

    [PunRPC]
    internal void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition) => DropFrom(slotID, spawnPosition);

    /// <summary>The slot's item leaves the inventory and lies at the spot; a held one leaves the hand.</summary>
    private void DropFrom(byte slotID, Vector3 spawnPosition)
    {
        var slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID) EquipSlot(Optionable<byte>.None);
        var dropped = Instantiate(slot.prefab);
        dropped.gameObject.SetActive(true);
        dropped.data = slot.data ?? new ItemInstanceData();
        dropped.transform.position = spawnPosition;
        slot.EmptyOut();
        character.refs.afflictions.UpdateWeight();
    }
}
