// Stand-in for Valheim's items, inventories, object database, recipes and crafting (assembly_valheim):
// items cloned from prefabs, inventories on a grid that save and load, ObjectDB and ZNetScene lookups,
// and crafting that takes the resources and adds the recipe's item. Not Valheim's code; written from the
// plug-in's calls. Patched methods are NoInlining so that Harmony's patches are always reached.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same between runs (string.GetHashCode does not).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // Values differ from Valheim's GetStableHashCode, which mixes two running hashes over
            // alternating characters, so hashes made by the game don't match these.
            int hash = 5381;
            foreach (char c in text) hash = hash * 33 ^ c;
            return hash;
        }
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load() { }

    /// <summary>Drops a copy of the item into the world as an instance of its prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var drop = UnityEngine.Object.Instantiate(item.m_dropPrefab).GetComponent<ItemDrop>();
        drop.transform.position = position;
        drop.transform.rotation = rotation;
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        drop.gameObject.SetActive(true);
        drop.Load();
        return drop;
    }

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            // Helmet, Chest, Legs, Utility and Ammo count as not equipable here; Valheim treats
            // them as equipable.
            return t == ItemType.Tool || t == ItemType.OneHandedWeapon || t == ItemType.TwoHandedWeapon || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Bow
                || t == ItemType.Shield || t == ItemType.Torch || t == ItemType.Shoulder || t == ItemType.Attach_Atgeir;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
        {
            // Only description and weight; Valheim's tooltip also lists damage, durability,
            // quality and more, and localises its text.
            return m_shared.m_description + "\nWeight: " + (m_shared.m_weight * (stackOverride < 0 ? m_stack : stackOverride)).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
        }

        public enum ItemType
        {
            None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9,
            Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17,
            Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22
        }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public bool m_useDurability;
            public bool m_questItem;
            public StatusEffect m_equipStatusEffect;
        }
    }
}

/// <summary>A byte buffer that items and players are saved into; it travels as base64.</summary>
public class ZPackage
{
    readonly System.IO.MemoryStream stream;
    readonly System.IO.BinaryWriter writer;
    readonly System.IO.BinaryReader reader;
    public ZPackage() : this(new byte[0]) { }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    ZPackage(byte[] data)
    {
        stream = new System.IO.MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new System.IO.BinaryWriter(stream); reader = new System.IO.BinaryReader(stream);
    }
    public void Write(int value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public int ReadInt() => reader.ReadInt32();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public int Size() => (int)stream.Length;
    public string GetBase64() => Convert.ToBase64String(stream.ToArray());
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public int m_width, m_height;
    public string m_name;

    public Inventory(string name, Sprite bkg, int w, int h) { m_name = name; m_width = w; m_height = h; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetHeight() => m_height;
    public int GetWidth() => m_width;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);
    public ItemDrop.ItemData GetItemAt(int x, int y) => m_inventory.FirstOrDefault(i => i.m_gridPos.x == x && i.m_gridPos.y == y);
    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    Vector2i? FreeSlot()
    {
        for (int y = 0; y < m_height; y++) for (int x = 0; x < m_width; x++) if (GetItemAt(x, y) == null) return new Vector2i(x, y);
        return null;
    }

    /// <summary>Adds <paramref name="stack"/> of the ObjectDB item <paramref name="name"/>, stacking first.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false)
    {
        // variant, crafterID, crafterName and pickedUp are ignored, so items carry no crafter,
        // unlike in Valheim.
        var prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab) return null;
        ItemDrop.ItemData last = null;
        while (stack > 0)
        {
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab; item.m_quality = quality;
            item.m_stack = Math.Min(stack, item.m_shared.m_maxStackSize);
            if (!AddItem(item)) return last;
            stack -= item.m_stack;
            last = item;
        }
        return last;
    }

    public bool AddItem(ItemDrop.ItemData item)
    {
        foreach (var other in m_inventory)
        {
            if (item.m_stack <= 0) break;
            if (other.m_dropPrefab != item.m_dropPrefab || other.m_customData.Count > 0 || item.m_customData.Count > 0 || other.m_stack >= other.m_shared.m_maxStackSize) continue;
            int moved = Math.Min(item.m_stack, other.m_shared.m_maxStackSize - other.m_stack);
            other.m_stack += moved; item.m_stack -= moved;
        }
        if (item.m_stack <= 0) return true;
        var slot = FreeSlot();
        if (slot == null) return false;
        item.m_gridPos = slot.Value;
        m_inventory.Add(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item) || amount <= 0) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    public bool RemoveItem(string name, int amount)
    {
        foreach (var item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int taken = Math.Min(amount, item.m_stack);
            RemoveItem(item, taken);
            amount -= taken;
            if (amount == 0) return true;
        }
        return amount == 0;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (var item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack); pkg.Write(item.m_quality); pkg.Write(item.m_equipped);
            pkg.Write(item.m_gridPos.x); pkg.Write(item.m_gridPos.y);
            pkg.Write(item.m_customData.Count);
            foreach (var pair in item.m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg) => Load(pkg, true);

    /// <summary>Reads items saved by <see cref="Save"/>; <paramref name="keepEquipped"/> keeps their saved equipped flag.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, bool keepEquipped)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            var prefab = ObjectDB.instance.GetItemPrefab(pkg.ReadString());
            var item = prefab ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt(); item.m_quality = pkg.ReadInt(); item.m_equipped = pkg.ReadBool() && keepEquipped;
            item.m_gridPos = new Vector2i(pkg.ReadInt(), pkg.ReadInt());
            int data = pkg.ReadInt();
            for (int d = 0; d < data; d++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            m_inventory.Add(item);
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i && i.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i && i.name.GetStableHashCode() == hash);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p && p.name == name);
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public static bool m_visible;
    public Recipe m_craftRecipe;

    private void Awake() { instance = this; }
    public static bool IsVisible() => m_visible;

    /// <summary>Crafts the selected recipe when the player has its resources: takes them and adds a new item made from the recipe item's prefab.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        var recipe = m_craftRecipe;
        if (!recipe || !recipe.m_item || !player.HaveRequirements(recipe, false, 1)) return;
        foreach (var r in recipe.m_resources) player.GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.m_amount);
        player.GetInventory().AddItem(recipe.m_item.gameObject.name, recipe.m_amount, 1, 0, 0, player.GetPlayerName());
    }
}
