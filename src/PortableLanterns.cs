/*
 * Connects portable backpack visuals to the core mod through reflection: Initialize registers
 * Refresh and Release with a token, and Dispose unregisters it. Refresh puts a PortableLanternRig
 * on each visual root and hands it the item, contents and commit callback. Release and Dispose
 * flush, shut down and destroy rigs. Accumulate reads the rigs in Active to compute aura strength
 * per kind for a target point.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    /// Registers portable backpack visuals with the core mod and tracks the active portable lantern rigs.
    internal static class PortableLanterns
    {
        internal static readonly HashSet<PortableLanternRig> Active =
            new HashSet<PortableLanternRig>();
        private static MethodInfo unregister;
        private static object token;

        internal static void Initialize()
        {
            var api = BackpackBridge.CoreType;
            if (api == null) return;
            // Exact parameter types are required; if either method is missing, nothing is
            // registered and token stays null.
            var register = AccessTools.Method(api, "RegisterPortableVisuals", new[]
                { typeof(object), typeof(Action<Transform, ItemDrop.ItemData, Inventory, Action>), typeof(Action<Transform>) });
            unregister = AccessTools.Method(api, "UnregisterPortableVisuals", new[] { typeof(object) });
            if (register == null || unregister == null) return;
            try
            {
                // This object identifies the registration for the later unregister call.
                token = new object();
                register.Invoke(null, new object[] { token, (Action<Transform, ItemDrop.ItemData, Inventory, Action>)Refresh, (Action<Transform>)Release });
                LanternPlugin.Instance.LoggerInfo(
                    "Portable backpack lantern and arm bridge ready; only network owners consume stored fuel.");
            }
            catch (Exception ex)
            {
                // Clearing the token stops Dispose from unregistering a registration that failed.
                token = null;
                LanternPlugin.Instance.LoggerInfo(
                    "Portable backpack lighting is unavailable; worn lanterns remain available: " + ex);
            }
        }

        private static void Refresh(Transform root, ItemDrop.ItemData item, Inventory contents, Action commit)
        {
            if (!root || item == null || contents == null) return;
            try
            {
                var rig = root.GetComponent<PortableLanternRig>();
                // One rig per root, added on the first refresh and reused afterwards.
                if (!rig) rig = root.gameObject.AddComponent<PortableLanternRig>();
                rig.Refresh(item, contents, commit);
            }
            catch (Exception ex) { LanternPlugin.Instance?.LoggerInfo("Portable lantern state could not be refreshed: " + ex); }
        }

        private static void Release(Transform root)
        {
            if (!root) return;
            var rig = root.GetComponent<PortableLanternRig>();
            if (!rig) return;
            // Destroy removes the component at the end of the frame, after Flush and Shutdown have
            // run.
            rig.Flush(); rig.Shutdown(); UnityEngine.Object.Destroy(rig);
        }

        internal static void Flush(Transform root)
        {
            if (!root) return;
            var rig = root.GetComponent<PortableLanternRig>();
            if (rig) rig.Flush();
        }

        /// <summary>
        /// best and scales are indexed by rig Kind and must cover every kind. Each in-range,
        /// visible rig raises scales[kind] to 1 plus ArmBoost for arm rigs, or to 1 otherwise, and
        /// merges its strength into best[kind].
        /// </summary>
        internal static void Accumulate(Vector3 target, float[] best, float[] scales)
        {
            foreach (var rig in Active)
            {
                if (!rig || !rig.AuraReady) continue;
                int kind = rig.Kind;
                bool arm = rig.OnArm;
                float maximum = arm ? LanternAura.ArmRange.Value : LanternAura.Range.Value;
                // The squared-distance range check runs first, so the visibility test runs only
                // for rigs within the arm or normal range.
                if (!AuraRules.InRange((target - rig.EmitterPosition).sqrMagnitude, maximum) ||
                    !LanternAura.Visible(rig.EmitterPosition, target)) continue;
                scales[kind] = Mathf.Max(scales[kind], arm ? 1f + LanternAura.ArmBoost.Value : 1f);
                best[kind] = AuraRules.Merge(best[kind], AuraRules.Strength(
                    LanternAura.Amount[kind].Value, arm, LanternAura.ArmBoost.Value));
            }
        }

        internal static void Dispose()
        {
            if (token != null) try { unregister?.Invoke(null, new[] { token }); }
                catch (Exception ex) { LanternPlugin.Instance?.LoggerInfo("Portable lantern bridge shutdown: " + ex.Message); }
            token = null; unregister = null;
            // Iterates a snapshot, so changes to Active during shutdown cannot break the loop;
            // Active is cleared afterwards.
            foreach (var rig in new List<PortableLanternRig>(Active))
                if (rig) { rig.Flush(); rig.Shutdown(); UnityEngine.Object.Destroy(rig); }
            Active.Clear();
        }
    }
}
