// Stand-in for the game's own types that the shop plugin uses (global namespace, Zorro.Core and
// Zorro.Core.Serizalization): luggage and its event, biomes and the climb's progress, items and their
// database, the local character's inventory, its backpack and the inventory sync.

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        public static T? Instance => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
    }

    public class SingletonAsset<T> : UnityEngine.Object where T : UnityEngine.Object
    {
        public static T? Instance => Resources.FindObjectsOfTypeAll<T>().FirstOrDefault();
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinaryWriter writer);

        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable
        {
            var stream = new MemoryStream();
            using (var writer = new BinaryWriter(stream)) value.Serialize(writer);
            return stream.ToArray();
        }
    }
}

public enum SpawnPool
{
    None = 0,
    LuggageAncient,
    LuggageCursed,
    RespawnCoffin
}

public class Luggage : MonoBehaviour
{
    public SpawnPool spawnPool;
}

public static class GlobalEvents
{
    // The game calls this when a character opens luggage; mods add to it with Harmony.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void TriggerLuggageOpened(Luggage luggage, Character character)
    {
    }
}

public class Biome : MonoBehaviour
{
    public enum BiomeType
    {
        Shore,
        Tropics,
        Alpine,
        Mesa,
        Volcano,
        Kiln
    }

    public BiomeType biomeType;
}

public class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    public ProgressPoint[] progressPoints = Array.Empty<ProgressPoint>();

    public class ProgressPoint
    {
        public Biome.BiomeType biome;
        public bool Reached;
    }
}

public class Item : UnityEngine.Object
{
    public ushort itemID;
    public ItemUIData UIData = new();
}

public class ItemUIData
{
    public Texture2D? icon;
    public Texture2D? GetIcon() => icon;
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new();

    public static bool TryGetItem(ushort itemID, [NotNullWhen(true)] out Item? item)
    {
        item = Instance?.Objects.FirstOrDefault(candidate => candidate.itemID == itemID);
        return item != null;
    }
}

public class Character : MonoBehaviour
{
    public static Character? localCharacter;
    public Player player = new();
    public CharacterRefs refs = new();

    public class CharacterRefs
    {
        public CharacterItems items = new();
    }
}

public class CharacterItems
{
    public string? currentItem;

    public void SpawnItemInHand(string itemPrefabName) => currentItem = itemPrefabName;
}

public class Player
{
    public ItemSlot[] itemSlots = { new(0), new(1), new(2) };
    public BackpackSlot backpackSlot = new(3);
    public ItemSlot tempFullSlot = new(250);
    public PhotonView photonView = new();

    // Into the first empty pocket.
    public bool AddItem(ushort itemID, ItemInstanceData? instanceData, out ItemSlot? slot)
    {
        slot = itemSlots.FirstOrDefault(pocket => pocket.IsEmpty());
        if (slot == null || !ItemDatabase.TryGetItem(itemID, out var item)) return false;
        slot.item = item;
        slot.data = instanceData ?? new ItemInstanceData(Guid.NewGuid());
        return true;
    }
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item? item;
    public ItemInstanceData? data;

    public ItemSlot(byte itemSlotID) => this.itemSlotID = itemSlotID;

    public bool IsEmpty() => item == null;
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType
    {
        None,
        Backpack
    }

    public BackpackType backpackType;

    public BackpackSlot(byte itemSlotID) : base(itemSlotID)
    {
    }
}

public enum DataEntryKey
{
    BackpackData
}

public class ItemInstanceData
{
    public Guid guid;
    private readonly Dictionary<DataEntryKey, object> _entries = new();

    public ItemInstanceData(Guid guid) => this.guid = guid;

    public bool TryGetDataEntry<T>(DataEntryKey key, ref T? value) where T : class
    {
        if (!_entries.TryGetValue(key, out var entry)) return false;
        value = (T)entry;
        return true;
    }

    public T RegisterNewEntry<T>(DataEntryKey key) where T : class, new()
    {
        var entry = new T();
        _entries[key] = entry;
        return entry;
    }
}

public class BackpackData
{
    public ItemSlot[] itemSlots = { new(0), new(1), new(2), new(3) };

    public void AddItem(Item item, ItemInstanceData data, byte index)
    {
        itemSlots[index].item = item;
        itemSlots[index].data = data;
    }
}

public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> Instances = new();

    public static void AddInstanceData(ItemInstanceData data) => Instances[data.guid] = data;
}

public class InventorySyncData : IBinarySerializable
{
    private readonly ItemSlot[] _slots;

    public InventorySyncData(ItemSlot[] itemSlots, BackpackSlot backpackSlot, ItemSlot tempFullSlot) =>
        _slots = itemSlots.Append(backpackSlot).Append(tempFullSlot).ToArray();

    // Each slot's item id, ushort.MaxValue for an empty one.
    public void Serialize(BinaryWriter writer)
    {
        foreach (var slot in _slots) writer.Write(slot.item?.itemID ?? ushort.MaxValue);
    }
}
