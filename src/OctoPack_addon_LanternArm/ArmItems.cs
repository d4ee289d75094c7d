/*
 * Adds a craftable lantern-arm item by tagging a cloned Wishbone item with a custom-data marker,
 * and tracks whether that item counts as equipped. Equip, unequip and use calls on marked items
 * are intercepted and turned into a "wanted" flag in the item's custom data. Tick then recomputes
 * m_equipped for the local player and mirrors the result into the player's ZDO, so EquippedFor can
 * answer for remote players too. Tick also keeps a recipe registered in the current ObjectDB, and
 * the craft hooks mark newly crafted items. Dispose removes the recipe, the icon texture and the
 * network flag.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace OctoPack_addon_LanternArm;

internal static class ArmItems
{
    /// <summary>
    /// An item is an arm exactly when this key exists in its m_customData; the stored value is
    /// never read.
    /// </summary>
    private const string Marker = "OctoPack_addon_LanternArm.Item.v1";
    /// <summary>
    /// "1" means the player chose this arm; it only counts as equipped while the item also sits in
    /// a backpack slot.
    /// </summary>
    private const string Wanted = "OctoPack_addon_LanternArm.Equipped.v1";
    /// <summary>
    /// ZDO key holding the local player's computed equipped state, read back for other players in
    /// EquippedFor.
    /// </summary>
    private const string Net = "OctoPack_addon_LanternArm.Equipped.v1";
    private static Recipe recipe;
    private static ObjectDB database;
    private static GameObject cache;
    /// <summary>
    /// Real-time moment before which Tick skips the recipe check.
    /// </summary>
    private static float next;
    private static Sprite icon;
    private static Texture2D texture;

    /// <summary>
    /// Acts only for the local player. A selected arm is deselected; an unselected arm outside the
    /// backpack only gets a message. Otherwise every other arm is cleared first, so at most one arm
    /// carries the "1" flag.
    /// </summary>
    private static void Toggle(Player player, ItemDrop.ItemData item)
    {
        if (!player || (object)player != Player.m_localPlayer)
            return;
        if (Selected(item))
        {
            item.m_customData[Wanted] = "0";
            item.m_equipped = false;
            Tick();
        }
        else if (!InPack(player, item))
        {
            player.Message(MessageHud.MessageType.Center, "Move the lantern arm into a backpack slot first.");
        }
        else
        {
            foreach (ItemDrop.ItemData other in player.GetInventory().GetAllItems())
                if (Is(other))
                    other.m_customData[Wanted] = "0";
            item.m_customData[Wanted] = "1";
            Tick();
        }
    }

    /// <summary>
    /// Returns true to let the game handle non-arm items and false once the arm has been toggled
    /// here instead.
    /// </summary>
    internal static bool Use(Humanoid __instance, ItemDrop.ItemData item)
    {
        if (!Is(item))
            return true;
        Toggle(__instance as Player, item);
        return false;
    }

    /// <summary>
    /// For arms, __result reports success and false is always returned. An already selected arm
    /// only reports whether it is in the backpack, without changing any flags.
    /// </summary>
    internal static bool Equip(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        if (!Is(item))
            return true;
        Player player = __instance as Player;
        __result = false;
        if (!player)
            return false;
        if (Selected(item))
        {
            __result = InPack(player, item);
            return false;
        }
        // A non-local player, or one still loading (read through reflection on the private
        // m_isLoading field), is refused with no flag change.
        if ((object)player != Player.m_localPlayer || (bool)AccessTools.Field(typeof(Player), "m_isLoading").GetValue(player))
            return false;
        if (!InPack(player, item))
        {
            player.Message(MessageHud.MessageType.Center, "Move the lantern arm into a backpack slot first.");
            return false;
        }
        foreach (ItemDrop.ItemData other in player.GetInventory().GetAllItems())
            if (Is(other))
                other.m_customData[Wanted] = "0";
        item.m_customData[Wanted] = "1";
        Tick();
        __result = true;
        return false;
    }

    internal static bool Unequip(Humanoid __instance, ItemDrop.ItemData item)
    {
        if (!Is(item))
            return true;
        Player player = __instance as Player;
        // During loading, or with no player, only m_equipped is cleared. The wanted flag keeps its
        // value, and Tick recomputes m_equipped later.
        if (!player || (bool)AccessTools.Field(typeof(Player), "m_isLoading").GetValue(player))
        {
            item.m_equipped = false;
            return false;
        }
        item.m_customData[Wanted] = "0";
        item.m_equipped = false;
        Tick();
        return false;
    }

    internal static void IsEquipped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
    {
        // Overrides the result only for arms: true when the arm is selected and also in the
        // backpack.
        if (Is(item))
            __result = Selected(item) && InPack(__instance as Player, item);
    }

    internal static bool Is(ItemDrop.ItemData item)
    {
        return item != null && item.m_customData.ContainsKey(Marker);
    }

    internal static bool Selected(ItemDrop.ItemData item)
    {
        string value;
        return Is(item) && item.m_customData.TryGetValue(Wanted, out value) && value == "1";
    }

    private static bool InPack(Player player, ItemDrop.ItemData item)
    {
        return OctoPack_addon_Lantern.BackpackBridge.InBackpack(player, item);
    }

    /// <summary>
    /// For the local player, the answer is derived from the inventory and requires the plugin to be
    /// enabled and the player alive. Other players are answered from the synced ZDO bool, which
    /// defaults to false.
    /// </summary>
    internal static bool EquippedFor(Player player)
    {
        if (!player)
            return false;
        if ((object)player == Player.m_localPlayer)
        {
            if (!Plugin.Instance || !Plugin.Instance.Enabled.Value || player.IsDead())
                return false;
            foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
                if (Selected(item) && InPack(player, item))
                    return true;
            return false;
        }
        var view = player.GetComponent<ZNetView>();
        return view && view.GetZDO() != null && view.GetZDO().GetBool(Net, false);
    }

    /// <summary>
    /// Builds the icon once and caches it. The embedded resource must hold exactly 65536 bytes (128
    /// × 128 pixels × 4 RGBA32 bytes); a shorter stream throws.
    /// </summary>
    private static Sprite Icon()
    {
        if (icon)
            return icon;
        using (Stream input = Assembly.GetExecutingAssembly()
            .GetManifestResourceStream("OctoPack_addon_LanternArm.Icon"))
        {
            // Reads in a loop because Stream.Read may return fewer bytes than requested.
            var data = new byte[65536];
            int count = 0;
            int read;
            while (count < data.Length && (read = input.Read(data, count, data.Length - count)) > 0)
                count += read;
            if (count != data.Length)
                throw new InvalidDataException("Arm icon data");
            // Reverses row order because Unity raw texture data starts at the bottom row. Example:
            // source row 0 lands at offset 127 × 512 = 65024.
            var flipped = new byte[data.Length];
            for (int row = 0; row < 128; row++)
                Array.Copy(data, row * 128 * 4, flipped, (127 - row) * 128 * 4, 128 * 4);
            texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            texture.name = "OctoPack_LanternArmIcon";
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.LoadRawTextureData(flipped);
            // The second argument drops the CPU-side pixel copy, so the texture becomes
            // non-readable.
            texture.Apply(false, true);
            icon = Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 128f);
            return icon;
        }
    }

    /// <summary>
    /// Sets the marker; an existing wanted value is kept, and a missing one starts as "0".
    /// </summary>
    private static void Mark(ItemDrop.ItemData item)
    {
        item.m_customData[Marker] = "1";
        if (!item.m_customData.ContainsKey(Wanted))
            item.m_customData[Wanted] = "0";
        Decorate(item);
    }

    /// <summary>
    /// Gives a marked item its own shallow copy of SharedData, so the renaming and stat changes do
    /// not reach other Wishbone items that share the original object. The name check makes repeated
    /// calls do nothing once the item is already decorated.
    /// </summary>
    internal static void Decorate(ItemDrop.ItemData item)
    {
        if (!Is(item) || item.m_shared.m_name == "OctoPack Lantern Arm")
            return;
        var shared = (ItemDrop.ItemData.SharedData)typeof(object)
            .GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic)
            .Invoke(item.m_shared, null);
        item.m_shared = shared;
        shared.m_name = "OctoPack Lantern Arm";
        shared.m_description = "Equip from a backpack slot to mount the lantern on a forged arm. Unequip to return the lantern to the bedroll strap.\nMade from 1 core wood, 2 iron, and 2 deer hide.";
        shared.m_icons = new[] { Icon() };
        shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
        shared.m_questItem = false;
        shared.m_equipStatusEffect = null;
        shared.m_useDurability = false;
        shared.m_maxStackSize = 1;
        shared.m_maxQuality = 1;
        shared.m_weight = 2f;
    }

    /// <summary>
    /// Re-applies the arm's name, icon and stats to every marked item after an inventory load.
    /// </summary>
    internal static void Loaded(Inventory __instance)
    {
        foreach (ItemDrop.ItemData item in __instance.GetAllItems())
            Decorate(item);
    }

    /// <summary>
    /// The recipe check runs at most every 2 s of real time. Example: a run at 10.0 s sets next to
    /// 12.0, so a call at 11.5 skips it and a call at 12.0 runs it.
    /// </summary>
    internal static void Tick()
    {
        Player player = Player.m_localPlayer;
        if (Time.realtimeSinceStartup >= next)
        {
            next = Time.realtimeSinceStartup + 2f;
            EnsureRecipe();
            if (player && recipe)
                AccessTools.Method(typeof(Player), "UpdateKnownRecipesList").Invoke(player, null);
        }
        if (!player)
            return;
        bool any = false;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
        {
            if (!Is(item))
                continue;
            Decorate(item);
            // The !any guard lets only the first qualifying arm become equipped. Example: with two
            // selected arms in the backpack, the first gets true and the second false.
            bool active = !any && Selected(item) && InPack(player, item) &&
                          Plugin.Instance.Enabled.Value && !player.IsDead();
            item.m_equipped = active;
            any |= active;
        }
        var view = player.GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        // Only the ZDO owner writes, and only when the stored value differs from the new one.
        if (view && view.IsOwner() && zdo != null && zdo.GetBool(Net, false) != any)
            zdo.Set(Net, any);
    }

    internal static void BeforeDeath(Player __instance)
    {
        // When either death-related global key is set, nothing changes. Otherwise every arm in the
        // inventory is marked unequipped.
        if (ZoneSystem.instance && (ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped) || ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip))) return;
        foreach (ItemDrop.ItemData item in __instance.GetInventory().GetAllItems())
            if (Is(item))
                item.m_equipped = false;
    }

    private static Piece.Requirement Cost(GameObject go, int amount)
    {
        // Per-level cost is zero; the arm's max quality is set to 1 in Decorate.
        return new Piece.Requirement { m_resItem = go.GetComponent<ItemDrop>(), m_amount = amount, m_amountPerLevel = 0 };
    }

    private static void EnsureRecipe()
    {
        ObjectDB data = ObjectDB.instance;
        // Returns early while the same ObjectDB instance still lists the recipe. A new ObjectDB,
        // or a recipe removed from the list, triggers a rebuild.
        if (!data || (database == data && recipe && data.m_recipes.Contains(recipe)))
            return;
        GameObject wishbone = data.GetItemPrefab("Wishbone");
        GameObject wood = data.GetItemPrefab("RoundLog");
        GameObject iron = data.GetItemPrefab("Iron");
        GameObject hide = data.GetItemPrefab("DeerHide");
        GameObject forge = ZNetScene.instance ? ZNetScene.instance.GetPrefab("forge") : null;
        CraftingStation station = forge ? forge.GetComponent<CraftingStation>() : null;
        // If any prefab or the forge station is not available yet, nothing is built and a later
        // Tick tries again.
        if (!wishbone || !wood || !iron || !hide || !station)
            return;
        DisposeRecipe();
        database = data;
        // The holder is inactive and survives scene loads, so the child prefab carrying the
        // recipe's item data never becomes active in a scene.
        cache = new GameObject("OctoPack_LanternArmRecipe");
        cache.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(cache);
        var prefab = new GameObject("Wishbone");
        prefab.SetActive(false);
        prefab.transform.SetParent(cache.transform, false);
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData = wishbone.GetComponent<ItemDrop>().m_itemData.Clone();
        // The drop prefab points at the real Wishbone; AfterCraft recognises crafted copies by
        // that prefab's name.
        drop.m_itemData.m_dropPrefab = wishbone;
        // A fresh dictionary is assigned before marking, so the marker goes into a dictionary
        // owned only by this item data.
        drop.m_itemData.m_customData = new Dictionary<string, string>();
        Mark(drop.m_itemData);
        recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_OctoPack_addon_LanternArm";
        recipe.m_item = drop;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_craftingStation = recipe.m_repairStation = station;
        recipe.m_minStationLevel = 1;
        // Costs are 1 RoundLog, 2 Iron and 2 DeerHide at a level-1 forge.
        recipe.m_resources = new[] { Cost(wood, 1), Cost(iron, 2), Cost(hide, 2) };
        data.m_recipes.Add(recipe);
    }

    /// <summary>
    /// Snapshots the inventory only when the GUI's selected craft recipe is this one; otherwise
    /// __state is null and AfterCraft does nothing.
    /// </summary>
    internal static void BeforeCraft(InventoryGui __instance, Player player,
        out HashSet<ItemDrop.ItemData> __state)
    {
        __state = recipe && AccessTools.Field(typeof(InventoryGui), "m_craftRecipe").GetValue(__instance) == recipe && player
            ? new HashSet<ItemDrop.ItemData>(player.GetInventory().GetAllItems()) : null;
    }

    /// <summary>
    /// Every item absent from the snapshot whose drop prefab is named "Wishbone" is marked as an
    /// arm.
    /// </summary>
    internal static void AfterCraft(Player player, HashSet<ItemDrop.ItemData> __state)
    {
        if (!player || __state == null)
            return;
        foreach (ItemDrop.ItemData item in player.GetInventory().GetAllItems())
            if (!__state.Contains(item) && item.m_dropPrefab && item.m_dropPrefab.name == "Wishbone")
                Mark(item);
    }

    /// <summary>
    /// Removes the recipe from the ObjectDB it was added to, which may differ from the current
    /// instance.
    /// </summary>
    private static void DisposeRecipe()
    {
        if (database && recipe)
            database.m_recipes.Remove(recipe);
        if (recipe)
            UnityEngine.Object.Destroy(recipe);
        if (cache)
            UnityEngine.Object.Destroy(cache);
        recipe = null;
        cache = null;
        database = null;
    }

    /// <summary>
    /// Clears the synced flag first, so EquippedFor reports false for this player on other clients,
    /// then releases the recipe, sprite and texture.
    /// </summary>
    internal static void Dispose()
    {
        Player player = Player.m_localPlayer;
        var view = player ? player.GetComponent<ZNetView>() : null;
        if (view && view.IsOwner() && view.GetZDO() != null)
            view.GetZDO().Set(Net, false);
        DisposeRecipe();
        if (icon)
            UnityEngine.Object.Destroy(icon);
        if (texture)
            UnityEngine.Object.Destroy(texture);
        icon = null;
        texture = null;
    }
}
