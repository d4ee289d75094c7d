/*
 * Outside a running game, swaps the native Lantern shown in a player preview's hand for the mod's
 * lantern model. Ensure attaches the component once to a player's VisEquipment; each LateUpdate
 * looks for a marked item in the left hand, then the right, whose visual prefab is named Lantern.
 * It then hides that instance, builds a mount and model under the hand, and updates facing, glass
 * opacity and lit state. Release restores the hidden instance's previous active state and destroys
 * what was built. A failure releases everything and pauses attempts for 10 seconds.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace OctoPack_addon_Lantern
{
    // Outside a game, replaces the native Lantern held by a player's character preview with
    // the mod's own lantern model on an ordinary hand transform.
    [DefaultExecutionOrder(3200)]
    internal sealed class MenuLanternRig : MonoBehaviour
    {
        VisEquipment vis;
        GameObject native;
        /// <summary>
        /// Active state of the native instance before it was hidden, restored by Release.
        /// </summary>
        bool wasActive;
        Transform mount;
        LanternModel model;
        /// <summary>
        /// Height the current model was built for; a change of more than .001 forces a rebuild.
        /// </summary>
        float height;
        /// <summary>
        /// Realtime timestamp before which LateUpdate skips work after an exception.
        /// </summary>
        float nextRetry;

        internal static void Ensure(VisEquipment v)
        {
            // A live Game instance means a world is loaded, so no rig is added there or on armor
            // stands.
            if (!v || Game.instance || v.m_isArmorStand) return;
            if (!v.GetComponentInParent<Player>()) return;
            if (!v.GetComponent<MenuLanternRig>()) v.gameObject.AddComponent<MenuLanternRig>().vis = v;
        }

        void LateUpdate()
        {
            var plugin = LanternPlugin.Instance;
            // Once a game starts, the plugin is gone or the equipment is destroyed, the native
            // lantern is restored and the component removes itself.
            if (!plugin || Game.instance || !vis) { Release(); Destroy(this); return; }
            // When disabled the component stays attached, so enabling the plugin again resumes
            // replacement.
            if (!plugin.Enabled.Value) { Release(); return; }
            if (Time.realtimeSinceStartup < nextRetry) return;
            try
            {
                var player = vis.GetComponentInParent<Player>();
                if (!player || !ObjectDB.instance) { Release(); return; }
                GameObject source = null; Transform anchor = null; ItemDrop.ItemData lantern = null;
                foreach (string side in new[] { "Left", "Right" })
                {
                    // Field names are built from the side, giving m_leftItem and m_rightItem.
                    var item = AccessTools.Field(typeof(Humanoid), "m_" + side.ToLowerInvariant() + "Item").GetValue(player) as ItemDrop.ItemData;
                    if (!LanternItems.Marked(item)) continue;
                    int hash = (int)AccessTools.Field(typeof(VisEquipment), "m_current" + side + "ItemHash").GetValue(vis);
                    var prefab = ObjectDB.instance.GetItemPrefab(hash);
                    // A marked item is only replaced when the shown prefab is the native Lantern;
                    // otherwise the other hand is tried.
                    if (!prefab || prefab.name != "Lantern") continue;
                    source = AccessTools.Field(typeof(VisEquipment), "m_" + side.ToLowerInvariant() + "ItemInstance").GetValue(vis) as GameObject;
                    anchor = side == "Left" ? vis.m_leftHand : vis.m_rightHand;
                    lantern = item;
                    break;
                }
                if (!source || !anchor) { Release(); return; }
                float replacementHeight = plugin.EffectiveHeight * BackpackBridge.PackScale();
                if (model == null || native != source || Mathf.Abs(height - replacementHeight) > .001f)
                {
                    // Release runs first so any previously hidden instance gets its state back
                    // before the new one's state is captured.
                    Release(); native = source; wasActive = source.activeSelf; height = replacementHeight;
                    Material opaqueMaterial = null;
                    // Picks a material from the native lantern whose render queue is below 2500
                    // and passes it to the model; it stays null when none qualifies.
                    var renderers = source.GetComponentsInChildren<MeshRenderer>(true);
                    foreach (var renderer in renderers)
                        foreach (var material in renderer.sharedMaterials)
                            if (material && material.renderQueue < 2500) { opaqueMaterial = material; break; }
                    mount = new GameObject("OctoPack_MenuLantern").transform;
                    mount.SetParent(anchor, false);
                    mount.localPosition = plugin.HandOffset.Value;
                    // Counteracts the hand's world scale so the model size depends only on height.
                    mount.localScale = LanternSizing.Compensate(Vector3.one, anchor.lossyScale);
                    model = LanternModel.Load(mount, gameObject.layer, height, new List<Vector3>(), opaqueMaterial, LanternVariants.Of(lantern));
                }
                native.SetActive(false);
                // Faces the player's forward with world up, ignoring the hand's own rotation.
                mount.rotation = Quaternion.LookRotation(player.transform.forward, Vector3.up);
                model.SetGlassOpacity(plugin.GlassOpacity.Value);
                int kind = LanternVariants.Of(lantern);
                var fuel = lantern.m_customData.TryGetValue(LanternItems.Fuel, out var saved) ? saved : null;
                var fuelState = LanternFuelRules.Decode(fuel, kind);
                // The wisp kind counts as lit unless its fuel state needs a relight; other kinds
                // are lit only while burning.
                model.SetLit(kind == WispRules.Variant ? !fuelState.NeedsRelight : fuelState.Burning, true);
            }
            catch (Exception error) { Release(); nextRetry = Time.realtimeSinceStartup + 10f; plugin.LoggerInfo("Menu lantern replacement failed: " + error); }
        }

        void Release()
        {
            if (native) native.SetActive(wasActive);
            native = null;
            if (mount) Destroy(mount.gameObject);
            mount = null;
            if (model != null) model.Dispose();
            model = null;
        }
        void OnDestroy() => Release();
    }
}
