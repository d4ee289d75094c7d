/*
 * Unequips items that carry the belt marker and turns each into an inert single-stack material.
 * Each item gets its own shallow copy of the shared item data before it is edited, so the shared
 * data other items point to stays untouched. PreventEquip wraps this and forces the equip result
 * to false for marked items.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    // The belt mount is retired. Existing marked hooks remain inventory objects; giving the
    // item its own altered copy of the shared data keeps any path from equipping them again.
    internal static class LegacyHookRetirement
    {
        internal const string Marker = "OctoPack_addon_Lantern.BeltItem.v1";
        internal const string Name = "Retired Lantern Hook";
        internal const string Description = "A retired lantern belt hook. The belt mount is unavailable in this version. This item has no equipment effect and may be stored or discarded.";
        /// <summary>
        /// MemberwiseClone is protected, so it is reached by reflection; it gives a shallow copy.
        /// </summary>
        static readonly MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static bool Retire(ItemDrop.ItemData item)
        {
            // Unmarked items, or items with no custom data, are left unchanged and report false.
            if (item?.m_customData == null || !item.m_customData.ContainsKey(Marker)) return false;
            item.m_equipped = false;
            var shared = item.m_shared;
            // Without shared data the item still counts as retired once unequipped.
            if (shared == null) return true;
            // A copy that already carries all the retired values is kept, so repeated calls do not
            // clone again.
            if (shared.m_name == Name && shared.m_description == Description
                && shared.m_itemType == ItemDrop.ItemData.ItemType.Material && !shared.m_questItem
                && shared.m_equipStatusEffect == null && !shared.m_useDurability) return true;
            shared = (ItemDrop.ItemData.SharedData)clone.Invoke(shared, null);
            item.m_shared = shared;
            shared.m_name = Name;
            shared.m_description = Description;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Material;
            shared.m_questItem = false;
            shared.m_equipStatusEffect = null;
            shared.m_useDurability = false;
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = .5f;
            return true;
        }

        /// <summary>
        /// Returns true only when result was overridden to false; false leaves result as the caller
        /// had it.
        /// </summary>
        internal static bool PreventEquip(ItemDrop.ItemData item, ref bool result)
        {
            if (!Retire(item)) return false;
            result = false;
            return true;
        }
    }
}
