/*
 * Adds a family of lantern items to the game's object database. Each one is crafted as the stock
 * "Lantern" prefab and told apart only by custom-data keys. EnsureRecipe builds hidden template
 * items and recipes: a base recipe, up to five aura variants at a second station, and a wisp
 * variant. It records which variant each recipe yields, and Dispose removes them all before a
 * rebuild. BeforeCraft snapshots the inventory and AfterCraft tags any newly appeared Lantern with
 * that variant, so the two must bracket the same craft. Decorate and Tooltip then give marked
 * items their per-variant name, icon, description and fuel status.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OctoPack_addon_Lantern;

internal static class LanternItems
{
    /// <summary>
    /// Only the presence of this key marks an item as one of these lanterns; Marked never reads its
    /// value.
    /// </summary>
    internal const string Marker = "OctoPack_addon_Lantern.Item.v1";
    internal const string Fuel = "OctoPack_addon_Lantern.Fuel.v1";
    /// <summary>
    /// Holds "1" when the lantern should be worn; AfterCraft writes "0" on newly crafted items.
    /// </summary>
    internal const string Equipped = "OctoPack_addon_Lantern.Equipped.v1";
    internal static Recipe Recipe;
    /// <summary>
    /// Maps each extra recipe to its variant kind; the base Recipe is kept out of it and is treated
    /// as kind 0 by BeforeCraft.
    /// </summary>
    private static readonly Dictionary<Recipe, int> variants = new();
    /// <summary>
    /// Inactive root kept across scene loads that parents the template item objects; Dispose
    /// destroys it with all its children.
    /// </summary>
    private static GameObject cache;
    /// <summary>
    /// ObjectDB the recipes were added to, so EnsureRecipe can detect a new database and Dispose
    /// removes recipes from the right one.
    /// </summary>
    private static ObjectDB database;
    private static Sprite icon;
    private static Texture2D iconTexture;
    /// <summary>
    /// One cached description per kind 0–6, filled lazily by Decorate and never cleared.
    /// </summary>
    private static readonly string[] descriptions = new string[7];
    /// <summary>
    /// Together with nextDiscovery, limits RefreshDiscovery to one run per player every two
    /// seconds.
    /// </summary>
    private static Player discoveredPlayer;
    private static float nextDiscovery;
    /// <summary>
    /// Carried from BeforeCraft to AfterCraft through Harmony's __state; Before holds the item
    /// references present before the craft.
    /// </summary>
    internal sealed class CraftState { internal HashSet<ItemDrop.ItemData> Before; internal int Kind; }
    internal static bool Is(ItemDrop.ItemData item, string name) => item != null && item.m_dropPrefab && item.m_dropPrefab.name == name;
    /// <summary>
    /// LegacyMigration runs on the custom data before the check, so any Marked call may rewrite
    /// older keys.
    /// </summary>
    internal static bool Marked(ItemDrop.ItemData item)
    { if (item == null) return false; LegacyMigration.Item(item.m_customData); return item.m_customData.ContainsKey(Marker); }
    internal static bool Wanted(ItemDrop.ItemData item) => Marked(item) && item.m_customData.TryGetValue(Equipped, out var v) && v == "1";
    /// <summary>
    /// An existing fuel entry is kept, so marking an item again does not reset its fuel.
    /// </summary>
    internal static void Mark(ItemDrop.ItemData item)
    { item.m_customData[Marker] = "1"; if (!item.m_customData.ContainsKey(Fuel)) item.m_customData[Fuel] = new FuelState().Encode(); Decorate(item); }
    internal static void Decorate(ItemDrop.ItemData item)
    {
        // Items that Retire handles get no further decoration.
        if (LegacyHookRetirement.Retire(item)) return;
        if (!Marked(item)) return; int kind = LanternVariants.Of(item); Sprite currentIcon = LanternVariants.Icon(kind);
        // The wisp gets relight-key text, while other kinds get their fuel instructions; the
        // result is cached in descriptions by kind.
        string description = descriptions[kind] ??= LanternVariants.Description(kind)+" "+(kind==WispRules.Variant?"Press L to relight the wisp; Shift+L extinguishes it.":LanternFuelRules.Instructions(kind));
        // A matching name and description means this item already has its own SharedData, so only
        // the type and icon are refreshed.
        if (item.m_shared.m_name == LanternVariants.Names[kind] && item.m_shared.m_description == description)
        {
            item.m_shared.m_itemType=ItemDrop.ItemData.ItemType.Torch;
            if (item.m_shared.m_icons == null || item.m_shared.m_icons.Length != 1 || item.m_shared.m_icons[0] != currentIcon) item.m_shared.m_icons=new[]{currentIcon};
            return;
        }
        // Shallow-clones SharedData through reflection. The renames below then land on a copy
        // instead of the object this item referenced before, which other items may also reference.
        item.m_shared = (ItemDrop.ItemData.SharedData)typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic).Invoke(item.m_shared,null);
        item.m_shared.m_name=LanternVariants.Names[kind]; item.m_shared.m_description=description; item.m_shared.m_itemType=ItemDrop.ItemData.ItemType.Torch; item.m_shared.m_useDurability=false; item.m_shared.m_icons=new[]{currentIcon};
    }

    internal static Sprite Icon()
    {
        // Built once; DisposeIcon clears the cache.
        if (icon) return icon;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("OctoPack_addon_Lantern.Icon") ?? throw new System.IO.FileNotFoundException("Custom lantern icon missing");
        using var reader = new System.IO.BinaryReader(stream);
        // The resource must be exactly 128×128 pixels of 4 bytes each, 65536 bytes; a short read
        // throws instead of loading a partial image.
        byte[] raw = reader.ReadBytes(65536);
        if (raw.Length != 65536) throw new System.IO.EndOfStreamException();
        byte[] oriented = new byte[raw.Length];
        // Reverses row order with 512 bytes per row, so stream row 0 becomes texture row 127,
        // because raw texture data is laid out bottom row first.
        for (int row = 0; row < 128; row++) Array.Copy(raw, row * 512, oriented, (127 - row) * 512, 512);
        var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
        texture.name = "OctoPack_LanternIcon";
        texture.filterMode = FilterMode.Point;
        texture.wrapMode = TextureWrapMode.Clamp;
        iconTexture = texture;
        // Apply without mipmaps and marks the texture no longer readable, which drops its CPU-side
        // copy.
        iconTexture.LoadRawTextureData(oriented); iconTexture.Apply(false, true);
        icon = Sprite.Create(iconTexture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 128);
        icon.name = "OctoPack_LanternIcon";
        return icon;
    }

    internal static void DisposeIcon()
    {
        if (icon) UnityEngine.Object.Destroy(icon);
        if (iconTexture) UnityEngine.Object.Destroy(iconTexture);
        icon = null; iconTexture = null;
    }
    internal static void EnsureRecipe()
    {
        // Returns early when there is no ObjectDB or the same database still holds the recipe;
        // anything else rebuilds every recipe.
        var db = ObjectDB.instance; if (!db || (database == db && Recipe && db.m_recipes.Contains(Recipe))) return;
        var lantern = db.GetItemPrefab("Lantern"); var iron = db.GetItemPrefab("Iron"); var crystal = db.GetItemPrefab("Crystal");
        var chain = db.GetItemPrefab("Chain"); var wick = db.GetItemPrefab("CandleWick"); var resin = db.GetItemPrefab("Resin");
        // If any base ingredient is missing, nothing changes, and recipes from an earlier run stay
        // registered.
        if (!lantern || !iron || !crystal || !chain || !wick || !resin) return;
        GameObject stationPrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("piece_artisanstation") : null;
        var station = stationPrefab ? stationPrefab.GetComponent<CraftingStation>() : null;
        // Falls back to a search of children, inactive ones included, when the station prefab's
        // root has no CraftingStation.
        if (!station && stationPrefab) station = stationPrefab.GetComponentInChildren<CraftingStation>(true);
        if (!station) return;

        // Removes recipes from the previous database first, so repeated runs never register
        // duplicates.
        Dispose(); database = db;
        cache = new GameObject("OctoPack_LanternRecipeTemplate"); cache.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(cache);
        var itemObject = new GameObject("Lantern"); itemObject.SetActive(false);
        itemObject.transform.SetParent(cache.transform, false); itemObject.name = "Lantern"; itemObject.SetActive(false);
        var item = itemObject.AddComponent<ItemDrop>();
        // Clones the stock item data and gives it a fresh custom-data dictionary so marking the
        // template cannot touch the prefab's data. m_dropPrefab stays the stock lantern so
        // Is(item, "Lantern") matches crafted results.
        item.m_itemData = lantern.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_itemData.m_customData = new();
        item.m_itemData.m_dropPrefab = lantern;
        Mark(item.m_itemData);
        Recipe = ScriptableObject.CreateInstance<Recipe>();
        Recipe.name = "Recipe_OctoPack_addon_Lantern";
        Recipe.m_item = item; Recipe.m_amount = 1; Recipe.m_enabled = true; Recipe.m_minStationLevel = 1;
        Recipe.m_craftingStation = station; Recipe.m_repairStation = station;
        Recipe.m_resources = new Piece.Requirement[] { Cost(iron,10), Cost(chain,1), Cost(crystal,4), Cost(wick,1), Cost(resin,20) };
        db.m_recipes.Add(Recipe);
        LanternPlugin.Instance.LoggerInfo("OctoPack Lantern recipe ready: artisan table, 10 iron + 1 chain + 4 crystal + 1 candle wick + 20 resin.");

        GameObject forgePrefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(LanternFuelRules.AuraStation) : null;
        var auraStation = forgePrefab ? forgePrefab.GetComponent<CraftingStation>() : null;
        // These four arrays are indexed by kind 1–5; index 0 is unused.
        string[] cores = { "", "RoyalJelly", "SurtlingCore", "Softtissue", "WolfPelt", "Carapace" };
        int[] coreCost = { 0, 4, 5, 5, 2, 4 };
        string[] special = { "", "Bloodbag", "Thunderstone", "Sap", "FreezeGland", "BlackMetal" };
        int[] specialCost = { 0, 10, 1, 10, 10, 10 };
        var wood = db.GetItemPrefab("YggdrasilWood"); var eitr = db.GetItemPrefab("Eitr");
        for (int kind = 1; kind <= 5; kind++)
        {
            var specialItem = db.GetItemPrefab(special[kind]); var core = db.GetItemPrefab(cores[kind]);
            // A variant with any missing station or ingredient is skipped silently, so variants
            // may hold fewer than five aura recipes.
            if (!auraStation || !wood || !eitr || !specialItem || !core) continue;
            var auraObject = new GameObject("Lantern"); auraObject.SetActive(false); auraObject.transform.SetParent(cache.transform, false);
            var auraItem = auraObject.AddComponent<ItemDrop>();
            auraItem.m_itemData = lantern.GetComponent<ItemDrop>().m_itemData.Clone();
            auraItem.m_itemData.m_dropPrefab = lantern;
            // The variant key is set before Mark so that Decorate names and decorates the right
            // kind.
            auraItem.m_itemData.m_customData = new() { [LanternVariants.Key] = kind.ToString() };
            Mark(auraItem.m_itemData);
            var auraRecipe = ScriptableObject.CreateInstance<Recipe>();
            auraRecipe.name = "Recipe_OctoPack_AuraLantern_" + kind; auraRecipe.m_item = auraItem; auraRecipe.m_amount = 1;
            auraRecipe.m_enabled = true; auraRecipe.m_minStationLevel = LanternFuelRules.AuraStationLevel; auraRecipe.m_craftingStation = auraRecipe.m_repairStation = auraStation;
            auraRecipe.m_resources = new Piece.Requirement[] {Cost(iron,10), Cost(chain,1), Cost(crystal,6), Cost(wood,10), Cost(eitr,15), Cost(specialItem,specialCost[kind]), Cost(core,coreCost[kind])};
            variants.Add(auraRecipe, kind); db.m_recipes.Add(auraRecipe);
        }

        // One missing wisp material abandons the whole wisp recipe, not just that cost.
        var wispCosts = new Piece.Requirement[WispRecipe.Materials.Length];
        bool wispAvailable = true;
        for (int i = 0; i < wispCosts.Length; i++)
        {
            var material = db.GetItemPrefab(WispRecipe.Materials[i]);
            if (!material) { wispAvailable = false; break; }
            wispCosts[i] = Cost(material, WispRecipe.Amounts[i]);
        }
        if (wispAvailable)
        {
            var wispObject = new GameObject("Lantern"); wispObject.SetActive(false); wispObject.transform.SetParent(cache.transform, false);
            var wispItem = wispObject.AddComponent<ItemDrop>();
            wispItem.m_itemData = lantern.GetComponent<ItemDrop>().m_itemData.Clone();
            wispItem.m_itemData.m_dropPrefab = lantern;
            wispItem.m_itemData.m_customData = new() { [LanternVariants.Key] = "6" };
            Mark(wispItem.m_itemData);
            var wispRecipe = ScriptableObject.CreateInstance<Recipe>();
            wispRecipe.name = "Recipe_OctoPack_WispLantern"; wispRecipe.m_item = wispItem; wispRecipe.m_amount = 1; wispRecipe.m_enabled = true;
            wispRecipe.m_minStationLevel = 1; wispRecipe.m_craftingStation = wispRecipe.m_repairStation = station;
            wispRecipe.m_resources = wispCosts;
            variants.Add(wispRecipe, WispRules.Variant); db.m_recipes.Add(wispRecipe);
            LanternPlugin.Instance.LoggerInfo("Wisp Lantern recipe ready: artisan table, 10 Yggdrasil wood + 5 black metal + 3 wisps; no fuel required.");
        }
        // Resets the throttle so the refresh below runs at once against the new recipes.
        discoveredPlayer = null; nextDiscovery = 0f;
        RefreshDiscovery(Player.m_localPlayer);
    }

    internal static void RefreshDiscovery(Player player)
    {
        // Works only for the local player once a game and the base recipe exist.
        if (!player || player != Player.m_localPlayer || !Game.instance || !Recipe) return;
        if (player == discoveredPlayer && Time.realtimeSinceStartup < nextDiscovery) return;
        discoveredPlayer = player; nextDiscovery = Time.realtimeSinceStartup + 2f;
        // Reads the player's private known-material set and matches Eitr by its shared name.
        var known = AccessTools.Field(typeof(Player), "m_knownMaterial")?.GetValue(player) as HashSet<string>;
        var eitr = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Eitr") : null;
        bool hasEitr = eitr && known != null && known.Contains(eitr.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        foreach (var pair in variants) pair.Key.m_enabled = WispRecipe.Enabled(pair.Value, hasEitr);
        // Rebuilds the player's known-recipe list so the changed m_enabled flags take effect.
        AccessTools.Method(typeof(Player), "UpdateKnownRecipesList").Invoke(player, null);
    }

    /// <summary>
    /// m_amountPerLevel 0 means higher quality levels ask for no extra material.
    /// </summary>
    private static Piece.Requirement Cost(GameObject item, int amount) => new()
    { m_resItem = item.GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = 0 };

    /// <summary>
    /// Reads the selected recipe from InventoryGui's private m_craftRecipe; __state stays null
    /// unless it is one of these recipes.
    /// </summary>
    internal static void BeforeCraft(InventoryGui __instance, Player player, out CraftState __state)
    {
        var selected = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe").GetValue(__instance) as Recipe;
        __state = null;
        if (!player || !selected) return;
        int kind;
        if (selected == Recipe) kind = 0;
        else if (!variants.TryGetValue(selected, out kind)) return;
        __state = new() { Before = new(player.GetInventory().GetAllItems()), Kind = kind };
    }

    internal static void AfterCraft(Player player, CraftState __state)
    {
        if (__state == null || !player) return;
        // Only items missing from the snapshot are tagged. If two lanterns were held and a third
        // is crafted, only the third gets the kind.
        foreach (var item in player.GetInventory().GetAllItems())
            if (!__state.Before.Contains(item) && Is(item, "Lantern"))
            {
                item.m_customData[LanternVariants.Key] = __state.Kind.ToString(); Mark(item);
                // Newly crafted lanterns start out not wanted as equipped.
                item.m_customData[Equipped] = "0";
            }
    }

    /// <summary>
    /// Removes and destroys every recipe and the template root; the icon is released separately by
    /// DisposeIcon.
    /// </summary>
    internal static void Dispose()
    {
        foreach (var pair in variants)
        { if (database) database.m_recipes.Remove(pair.Key); if (pair.Key) UnityEngine.Object.Destroy(pair.Key); }
        variants.Clear();
        if (database && Recipe) database.m_recipes.Remove(Recipe);
        if (Recipe) UnityEngine.Object.Destroy(Recipe); if (cache) UnityEngine.Object.Destroy(cache);
        Recipe = null; cache = null; database = null;
    }

    /// <summary>
    /// Runs after the game builds a tooltip and appends lantern status to it; unmarked items are
    /// left untouched.
    /// </summary>
    internal static void Tooltip(ItemDrop.ItemData __instance, ref string __result)
    {
        if (!Marked(__instance)) return;
        int kind = LanternVariants.Of(__instance);
        // A missing fuel entry passes null to Decode along with the kind.
        FuelState state = LanternFuelRules.Decode(__instance.m_customData.TryGetValue(Fuel, out string raw) ? raw : null, kind);
        if (kind == WispRules.Variant)
        {
            __result += "\n<color=#8cd1ff>Wisp Lantern</color>\nClears Mistlands mist within 25m while equipped and lit.\nNo fuel required. " +
                (state.NeedsRelight ? "Extinguished — press " + LanternPlugin.Instance.RelightKey.Value.ToString() + " to relight." : "The wisp is ready to shine.") +
                "\nEquip/unequip by using it from a backpack slot.";
            return;
        }
        string fuel = LanternFuelRules.Name(kind);
        // Shows one of three states: out of fuel, loaded fuel in whole minutes rounded up, or
        // never lit. For example, Remaining 90 gives Math.Ceiling(1.5) = 2 min.
        __result += "\n<color=#ffce72>OctoPack Lantern</color>\n" + (state.NeedsRelight ? "Out — add backpack " + fuel + ", then press " + LanternPlugin.Instance.RelightKey.Value + (LanternFuelRules.NeedsNearbyLight(kind) ? " near another light." : " to relight anywhere.") :
            state.Remaining > 0 ? "Loaded fuel: " + Math.Ceiling(state.Remaining / 60d) + " min" : "Ready for first lighting with backpack " + fuel + ".") +
            "\nEquip/unequip by using it from a backpack slot. Relight key: " + LanternPlugin.Instance.RelightKey.Value.ToString();
    }
}
