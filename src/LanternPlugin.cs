/*
 * Client-side BepInEx plugin that turns a marked inventory item into a lantern worn on the
 * backpack or held in the left hand, with fuel, hotkeys and network-published state. Awake binds
 * all configuration, migrates legacy keys and installs Harmony hooks on equip, use, save, death,
 * inventory load and world-item paths; any hook failure sets failed, which disables Start, Update
 * and LateUpdate. The equip hooks route lantern items into Activate and Deactivate, which own the
 * lamp, fuel and handMode fields and publish them to the player's ZDO. Update then runs the
 * per-frame cycle: input, re-activation, fuel burn, throttled saves and attaching LanternRig to
 * players. handTransition guards the plugin's own native EquipItem and UnequipItem calls so its
 * hooks pass them through instead of re-entering.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using OctoPack;
using OctoPack_addon_LanternArm;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace OctoPack_addon_Lantern
{
    /// <summary>
    /// The dependency sets a minimum backpack plugin version, and the incompatibility attribute
    /// stops BepInEx from loading this plugin when the listed plugin GUID is present.
    /// </summary>
    [BepInDependency("OctoPack", "1.7.2")]
    [BepInIncompatibility("Evtemex.BackpackLantern")]
    [BepInPlugin("OctoPack_addon_Lantern", "OctoPack_addon_Lantern", "1.2.3")]
    public sealed class LanternPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set first thing in Awake because the static Harmony hooks and the collider-height lambda
        /// all reach plugin state through it; OnDestroy clears it again.
        /// </summary>
        internal static LanternPlugin Instance;
        /// <summary>
        /// Set only when the standalone arm plugin is absent and initialization succeeds; it is
        /// shut down and destroyed both on a failed Initialize and in OnDestroy.
        /// </summary>
        private Plugin integratedArm;
        internal ConfigEntry<bool> BumpMaps, AuraShadowProxy;
        /// <summary>
        /// One entry per shadow section bound in Awake, in the same order as the seven section
        /// names there, so the index is the lantern variant.
        /// </summary>
        internal readonly ConfigEntry<float>[] LanternShadowStrength = new ConfigEntry<float>[7];
        internal ConfigEntry<float> BumpStrength, AuraShadowProxyScale, Range, Intensity, Mass, Drag, Length, Response, Limit, VisualSmoothing,
            AccelerationSmoothing, ModelHeight, GlassOpacity, CastLightMultiplier, SizeMultiplier, WearerFillMultiplier, HousingShadowStrength, FlickerAmount, FlickerSpeed,
            CrystalGlow;
        internal ConfigEntry<bool> Enabled, Shadows, AllShadowLayers, Reflections, OtherPlayers, ExcludeWearerShadows, Flicker, UseResinCandleFlame;
        internal ConfigEntry<int> ProbeResolution;
        internal ConfigEntry<float> ProbeInterval;
        internal ConfigEntry<float> WispBrightness;
        internal ConfigEntry<Vector3> Offset, HandOffset;
        internal ConfigEntry<KeyboardShortcut> ExtinguishKey, RelightKey, ShadowToggleKey, CarryModeKey;
        /// <summary>
        /// ZDO keys read by remote clients; NetCarryMode holds 0 for none, 1 for backpack mount and
        /// 2 for left hand.
        /// </summary>
        internal const string NetEquipped = "OctoPack_addon_Lantern.Active.v1", NetLit = "OctoPack_addon_Lantern.Lit.v1", NetCarryMode = "OctoPack_addon_Lantern.CarryMode.v1";
        /// <summary>
        /// handMode is true while the lantern sits in the native left-hand slot. handTransition is
        /// raised only around the plugin's own native equip and unequip calls so the Equip,
        /// Unequip, IsEquipped and BeforeStow hooks let those calls through.
        /// </summary>
        private bool handMode, handTransition;
        /// <summary>
        /// Filled when the game unequips the active lantern; the next Update re-mounts it if it is
        /// still in a backpack slot and nothing else became active.
        /// </summary>
        private ItemDrop.ItemData pendingBackpackReturn;
        private ItemDrop.ItemData lamp;
        /// <summary>
        /// Non-null exactly while lamp is non-null: Activate sets both and Deactivate clears both,
        /// which lets Update read fuel.Burning without a null check.
        /// </summary>
        private FuelState fuel;
        private Player owner;
        private Harmony harmony;
        /// <summary>
        /// Realtime deadlines: nextScan paces the 0.5 second LanternRig scan and nextSave forces a
        /// fuel save at least once per second.
        /// </summary>
        private float nextScan, nextSave;
        /// <summary>
        /// Raised by a hook-install error in Awake or any exception in Update; it then stops Start,
        /// Update and LateUpdate.
        /// </summary>
        private bool failed;
        /// <summary>
        /// The field handles read the private hand slots by reflection. IsActive requires both that
        /// the item is the current lamp and that LanternItems.Wanted still accepts it, so a null
        /// item or a lamp that is no longer wanted counts as inactive.
        /// </summary>
        private static readonly FieldInfo RightField = AccessTools.Field(typeof(Humanoid), "m_rightItem"), LeftField = AccessTools.Field(typeof(Humanoid), "m_leftItem"); internal ItemDrop.ItemData Lamp { get { return lamp; } } internal bool IsActive(ItemDrop.ItemData item) { return item != null && item == lamp && LanternItems.Wanted(item); }

        /// <summary>
        /// Binds configuration before the batch-mode check, so a headless instance still writes the
        /// config file but installs no hooks.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            // Legacy configuration is migrated before any Bind call so the new entries read
            // migrated values.
            LegacyMigration.Config(Config);
            LanternAura.Configure(Config); LanternAbilities.Configure(Config);
            // Returns zero unless the add-on is enabled and the item is marked as a lantern;
            // otherwise defaults give 0.24 × 1.25 = 0.30 m of model height, then scaled by the
            // pack's own scale.
            LanternColliderFit.HeightFor = item => Instance && Instance.Enabled.Value && LanternItems.Marked(item.m_itemData) ? Instance.EffectiveHeight * BackpackBridge.PackScale() : 0f;
            LanternColliderFit.Log = text => Logger.LogInfo(text);
            CastLightMultiplier = Number("00 Lighting Controls", "CastLightBrightness", 0.7f, 0f, 2f, "Cast-light multiplier. Default 0.7 makes Lighting / Intensity settings 30 percent dimmer. 1 restores the previous brightness. Does not change crystal glow or aura range.");
            WispBrightness = Number("Wisp Lantern", "CastLightBrightness", 0.37f, 0f, 2f, "Wisp-only cast-light multiplier while lit. Default 0.37 replaces the global cast-light multiplier for this lantern. Resting blue glow remains very dim and does not clear mist.");
            AllShadowLayers = Config.Bind("00 Lighting Controls", "IncludeAllShadowLayers", true, "Include every render layer and disable the optional wearer-shadow exclusion/fill light while enabled.");
            AuraShadowProxy = Config.Bind("00 Lighting Controls", "AuraShadowProxy", true, "Experimental enlarged invisible cage, visible only to its own light. Real lantern is excluded from its own light. Re-equip after changing. Requires two unused unnamed layers per lantern; safely falls back when unavailable.");
            AuraShadowProxyScale = Number("00 Lighting Controls", "AuraShadowProxyScale", 3f, 1f, 6f, "Shadow-only cage enlargement about the centered emitter. Does not resize visible lantern. Re-equip after changing.");
            BumpMaps = BakedDefaults.Bind(Config, "SurfaceDetail", "LanternBumpMaps", true, "Normal maps for forged iron, leather and wick. Glass and flame are untouched. Uses the existing Standard shader.");
            BumpStrength = Number("SurfaceDetail", "LanternBumpStrength", 0.28f, 0f, 1.5f, "Normal-map strength. Zero disables it; changes apply after config reload without re-equipping.");
            Enabled = BakedDefaults.Bind(Config, "General", "Enabled", true, "Enable the separate lantern add-on.");
            OtherPlayers = BakedDefaults.Bind(Config, "General", "ShowOnOtherPlayers", true, "Render lantern state published by players with this add-on.");
            ExtinguishKey = Config.Bind("General", "ExtinguishKey", new KeyboardShortcut(KeyCode.L, KeyCode.LeftShift), "Extinguish the equipped lantern without losing remaining fuel. Default Shift+L accepts either Shift key. Aura and wisp lanterns can be relit anywhere.");
            RelightKey = BakedDefaults.Bind(Config, "General", "RelightKey", new KeyboardShortcut(KeyCode.L), "Ignite the equipped lantern. Aura lanterns light anywhere using refined Eitr in backpack slots (25 minutes each); standard lanterns need resin in backpack slots and another light within 10m. Wisp lanterns need no fuel or nearby light.");
            ExcludeWearerShadows = BakedDefaults.Bind(Config, "Lighting", "ExcludeWearerShadows", false, "Exclude each lantern wearer and attached equipment from that lantern only; other lights retain their shadows. Uses an unused render layer and a shadowless wearer light. Falls back to normal shadows if no layer is available.");
            ShadowToggleKey = BakedDefaults.Bind(Config, "General", "ShadowToggleKey", new KeyboardShortcut(KeyCode.KeypadMultiply), "Toggle wearer-only lantern shadow exclusion. Default: numpad *, also Shift+8 on the main keyboard.");
            CarryModeKey = BakedDefaults.Bind(Config, "General", "CarryModeKey", new KeyboardShortcut(KeyCode.F9), "Switch the equipped lantern between its backpack mount and left hand. Default F9.");
            // A carry-mode shortcut of F9 with either Shift modifier is rewritten to plain F9.
            if (CarryModeKey.Value.Equals(new KeyboardShortcut(KeyCode.F9, KeyCode.LeftShift)) || CarryModeKey.Value.Equals(new KeyboardShortcut(KeyCode.F9, KeyCode.RightShift)))
                CarryModeKey.Value = new KeyboardShortcut(KeyCode.F9);
            HandOffset = BakedDefaults.Bind(Config, "Placement", "HandGripOffset", Vector3.zero, "Lantern hinge offset in left-hand bone coordinates. Adjustable without changing its fuel or item.");
            Offset = BakedDefaults.Bind(Config, "Placement", "BedrollStrapOffset", Vector3.zero, "Extra offset from the left bedroll strap, in moving bedroll coordinates. Zero seats the leather hanger on the actual strap.");
            ModelHeight = Number("Placement", "LanternHeightMetres", 0.24f, 0.1f, 0.5f, "Lantern model height in backpack coordinates.");
            SizeMultiplier = Number("Appearance", "SizeMultiplier", 1.25f, 0.5f, 3f, "Global lantern enlargement, applied consistently to backpack, hand, preview and dropped models. Default 1.25 is 25 percent larger.");
            CrystalGlow = Number("Appearance", "CrystalGlow", 4f, 0f, 10f, "Emission brightness of lit aura crystal, with a 0.50 visual gain to soften the glow. Zero disables crystal glow; does not change area light intensity. Extinguished crystals remain dark with their texture visible.");
            GlassOpacity = Number("Appearance", "GlassOpacity", 0.05f, 0f, 1f, "Glass opacity: 0 hides the panes, 1 is fully opaque. Lower values make the glass clearer. Applies to lanterns you see, including other players, without re-equipping.");
            UseResinCandleFlame = BakedDefaults.Bind(Config, "Appearance", "UseResinCandleFlame", true, "Use the loaded resin candle flame visual, with its extra lights disabled. Falls back to the custom flame if unavailable.");
            // The legacy single ShadowStrength key is bound only to read its value, clamped into
            // 0..1, which becomes the default of each per-variant strength below.
            var oldShadow = Config.Bind("Lighting", "ShadowStrength", 0.75f, "Legacy shadow strength.");
            float defaultShadow = Mathf.Clamp01(oldShadow.Value);
            string[] shadowSections = { "Standard", "EirsMercy", "ThorsFury", "MimirsWisdom", "SkadisStride", "HeimdallsWard", "WispLantern" };
            for (int i = 0; i < shadowSections.Length; i++)
                LanternShadowStrength[i] = BakedDefaults.Bind(Config, "01 Lantern Shadow Strength", shadowSections[i], defaultShadow,
                    new ConfigDescription("Soft realtime shadow strength for " + LanternVariants.Names[i] + ". 0 = no shadow darkness; 1 = full strength. Applies to all shadows cast by this lantern light.",
                        new AcceptableValueRange<float>(0f, 1f)));
            // A legacy value differing from its default (0.75) overrides all seven per-variant
            // entries, including ones already present in the file; a value of 0.4 would set every
            // lantern to 0.4.
            if (oldShadow.Value != (float)oldShadow.DefaultValue) foreach (var strength in LanternShadowStrength) strength.Value = defaultShadow;
            // Both legacy definitions are removed after their values are read, then the file is
            // saved so the new layout is written immediately.
            Config.Remove(oldShadow.Definition);
            var oldSharp = Config.Bind("00 Lighting Controls", "SharpShadows", false, "Removed: all lanterns use soft shadows.");
            Config.Remove(oldSharp.Definition);
            Config.Save();
            Flicker = BakedDefaults.Bind(Config, "Lighting", "Flicker", true, "Subtle flame brightness variation using Valheim's LightFlicker waveform. Respects Reduce Flashing Lights.");
            FlickerAmount = Number("Lighting", "FlickerAmount", 0.1f, 0f, 0.3f, "Maximum fractional brightness variation. Default 0.10 matches the LightFlicker class default, not an inspected prefab value.");
            FlickerSpeed = Number("Lighting", "FlickerSpeed", 10f, 1f, 20f, "Brightness variation speed. Uses the supplied lantern profile default.");
            HousingShadowStrength = Number("Lighting", "HousingShadowStrength", 0.1f, 0f, 1f, "Standard lantern baked frame-shadow strength. Aura lanterns use their individual settings under 01 Lantern Shadow Strength.");
            WearerFillMultiplier = Number("Lighting", "WearerFillIntensityMultiplier", 0f, 0f, 1f, "Optional extra wearer light in exclusion mode. Default 0 prevents the added-light brightness jump. Higher values may affect surroundings in deferred rendering; main intensity is never changed by the shadow toggle.");
            Range = Number("Lighting", "RangeMetres", 10f, 2f, 25f, "Realtime point-light range.");
            Intensity = Number("Lighting", "Intensity", 2f, 0.1f, 8f, "Warm lantern brightness.");
            Shadows = BakedDefaults.Bind(Config, "Lighting", "RealtimeShadows", true, "Soft realtime shadows. Game shadow quality and material support still apply.");
            Reflections = BakedDefaults.Bind(Config, "Lighting", "RealtimeReflections", true, "Local-player realtime reflection probe. Uses existing reflective materials; does not force every surface to reflect.");
            ProbeInterval = Number("Lighting", "ReflectionUpdateSeconds", 2f, 0.5f, 15f, "Probe refresh interval; faces are time-sliced to spread GPU work.");
            // Bound without an acceptable range, so any integer is stored; the description says
            // the value is snapped to 64, 128 or 256.
            ProbeResolution = BakedDefaults.Bind(Config, "Lighting", "ReflectionResolution", 128, "Reflection cubemap resolution, snapped to 64/128/256. Local player only.");
            Mass = Number("Physics", "Mass", 0.18f, 0.025f, 2f, "Cosmetic mass using the backpack's exact CharmPendulum solver.");
            Drag = Number("Physics", "Drag", 0.6f, 0.02f, 2f, "Air/leather damping.");
            Length = Number("Physics", "PendulumLength", 0.12f, 0.025f, 0.25f, "Effective center-of-mass distance.");
            Response = Number("Physics", "MovementResponse", 1.6f, 0f, 4f, "Movement acceleration multiplier.");
            Limit = Number("Physics", "SwingLimitDegrees", 45f, 5f, 75f, "Maximum swing from world down.");
            VisualSmoothing = Number("Physics", "VisualSmoothingSeconds", 0.04f, 0.005f, 0.2f, "Rendered swing smoothing.");
            AccelerationSmoothing = Number("Physics", "AccelerationSmoothingSeconds", 0.1f, 0.02f, 0.5f, "Anchor acceleration smoothing.");
            // Headless instances stop here: no Harmony patches, and Start and Update return early
            // on the same check.
            if (Application.isBatchMode) { Logger.LogInfo("Client-only lantern add-on; no headless server work."); return; }
            try
            {
                // Any missing method, or a GetTooltip lookup that does not find exactly one
                // instance method, throws into the catch below, which unpatches everything
                // installed so far.
                harmony = new Harmony("OctoPack_addon_Lantern");
                Patch(typeof(Humanoid), "UseItem", "Use");
                Patch(typeof(Humanoid), "EquipItem", "Equip");
                Patch(typeof(Humanoid), "UnequipItem", "Unequip");
                // IsItemEquiped gets only a postfix, overriding the answer for the active lantern
                // after native code runs.
                Patch(typeof(Humanoid), "IsItemEquiped", null, "IsEquipped");
                Patch(typeof(Humanoid), "HideHandItems", "BeforeStow");
                // Three database-ready postfixes all call EnsureRecipe, so the recipe is added
                // whichever of these runs last.
                Patch(typeof(ObjectDB), "Awake", null, "DatabaseReady");
                Patch(typeof(ObjectDB), "CopyOtherDB", null, "DatabaseReady");
                Patch(typeof(ZNetScene), "Awake", null, "DatabaseReady");
                Patch(typeof(Player), "GetAvailableRecipes", "Discover");
                // Both Load overloads are patched because either may load an inventory, and each
                // loaded item must pass through LoadedInventory.
                harmony.Patch(AccessTools.Method(typeof(Inventory), "Load", new[] { typeof(ZPackage) }),
                    null, new HarmonyMethod(typeof(LanternPlugin), "LoadedInventory"));
                harmony.Patch(AccessTools.Method(typeof(Inventory), "Load", new[] { typeof(ZPackage), typeof(bool) }),
                    null, new HarmonyMethod(typeof(LanternPlugin), "LoadedInventory"));
                Patch(typeof(VisEquipment), "UpdateVisuals", null, "PreviewVisuals");
                Patch(typeof(ItemDrop), "Start", null, "WorldItem");
                Patch(typeof(ItemDrop), "Load", null, "WorldItem");
                Patch(typeof(ItemDrop), "DropItem", null, "DroppedItem");
                var craft = AccessTools.Method(typeof(InventoryGui), "DoCrafting", null, null);
                harmony.Patch(craft, new HarmonyMethod(typeof(LanternItems), "BeforeCraft"), new HarmonyMethod(typeof(LanternItems), "AfterCraft"));
                // Single throws unless exactly one instance GetTooltip exists, which sends setup
                // to the failure path instead of patching an ambiguous overload.
                var getTooltip = typeof(ItemDrop.ItemData).GetMethods().Single(m => m.Name == "GetTooltip" && !m.IsStatic);
                harmony.Patch(getTooltip, null, new HarmonyMethod(typeof(LanternItems), "Tooltip"));
                harmony.Patch(AccessTools.Method(typeof(Player), "Save"), new HarmonyMethod(typeof(LanternPlugin), "Save"));
                // Ordered to run after the backpack plugin's inventory prefix, so the lantern is
                // deactivated once that hook has done its work on the death path.
                harmony.Patch(AccessTools.Method(typeof(Player), "CreateTombStone"),
                    new HarmonyMethod(typeof(LanternPlugin), "BeforeDeath") { priority = Priority.Normal, after = new[] { "OctoPack.Inventory" } });
                LanternAura.Install(harmony);
                Logger.LogInfo("Lantern add-on hooks ready. Existing backpack DLL remains unchanged.");
            }
            catch (Exception e)
            { failed = true; harmony?.UnpatchAll(harmony.Id); Logger.LogError("Lantern hooks failed: " + e); }
        }
        /// <summary>
        /// Runs after every plugin's Awake, so the Chainloader plugin list is complete when the
        /// standalone arm plugin is checked.
        /// </summary>
        private void Start()
        {
            if (failed || Application.isBatchMode) return;
            PortableLanterns.Initialize();
            // An audio warm-up failure only logs a warning; lantern setup continues.
            try { LanternAbilityVfx.WarmAudio(); }
            catch (Exception problem) { Logger.LogWarning("Ability sound preparation deferred: " + problem.Message); }
            // When the standalone arm plugin is loaded, the integrated arm component is never
            // added and integratedArm stays null.
            if (Chainloader.PluginInfos.ContainsKey("OctoPack_addon_LanternArm"))
            {
                Logger.LogWarning("Standalone Lantern Arm DLL detected. Its arm is retained for this session; close Valheim and remove OctoPack_addon_LanternArm.dll to use the integrated arm. Keep the old config for automatic import.");
                return;
            }
            try
            {
                integratedArm = gameObject.AddComponent<Plugin>();
                integratedArm.Initialize(Config, Logger);
            }
            catch (Exception problem)
            {
                // Cleanup mirrors OnDestroy so a half-initialized arm does not keep running.
                if (integratedArm) { integratedArm.Shutdown(); Destroy(integratedArm); }
                Logger.LogError("Integrated arm initialization failed; lantern remains available: " + problem);
            }
        }
        /// <summary>
        /// Binds a float entry whose acceptable range is lo..hi, so BepInEx clamps values outside
        /// it.
        /// </summary>
        private ConfigEntry<float> Number(string section, string name, float value, float lo, float hi, string text)
            { return BakedDefaults.Bind(Config, section, name, value, new ConfigDescription(text, new AcceptableValueRange<float>(lo, hi))); }
        /// <summary>
        /// Throws MissingMethodException when the named method is absent, which Awake turns into a
        /// full unpatch. Prefixes get Priority.First so lantern handling runs before other mods'
        /// prefixes on the same method; postfixes keep default priority.
        /// </summary>
        private void Patch(Type t, string name, string prefix = null, string postfix = null)
        {
            MethodInfo method = AccessTools.Method(t, name); if (method == null) throw new MissingMethodException(t.Name, name);
            harmony.Patch(method, prefix == null ? null : new HarmonyMethod(typeof(LanternPlugin), prefix) { priority = Priority.First },
                postfix == null ? null : new HarmonyMethod(typeof(LanternPlugin), postfix));
        }

        /// <summary>
        /// The only equip precondition is that the item sits in a backpack slot of that player.
        /// </summary>
        internal bool CanEquip(Player p, ItemDrop.ItemData item) { return BackpackBridge.InBackpack(p, item); }
        /// <summary>
        /// Saves the local owner's fuel into the item first, so the stamp taken from the equipped
        /// pack carries current fuel state.
        /// </summary>
        public static void PreparePortablePack(Player player)
        {
            if (!Instance) return;
            if (player == Instance.owner) Instance.Persist();
            PortableContacts.Stamp(player, BackpackPlugin.GetEquippedPack(player));
        }
        public static void FlushPortablePack(Transform root) { PortableLanterns.Flush(root); }
        /// <summary>
        /// Arm items count whenever they are in the backpack; the lantern counts only while it is
        /// active and mounted, never while held in hand mode.
        /// </summary>
        public static bool IsPortablePackAccessory(Player player, ItemDrop.ItemData item)
        {
            if (!Instance || !player || item == null || !BackpackBridge.Root(player)) return false;
            if (ArmItems.Selected(item)) return BackpackBridge.InBackpack(player, item);
            return Instance.IsActive(item) && !Instance.handMode && BackpackBridge.InBackpack(player, item);
        }
        internal void LoggerInfo(string text) { Logger.LogInfo(text); }
        private static void DatabaseReady() { LanternItems.EnsureRecipe(); }
        /// <summary>
        /// ModelHeight times SizeMultiplier; defaults give 0.24 × 1.25 = 0.30.
        /// </summary>
        internal float EffectiveHeight { get { return ModelHeight.Value * SizeMultiplier.Value; } }

        // Status screens build an observed gear snapshot, not a second player rig; only
        // menu previews outside a running game are dressed here.
        private static void PreviewVisuals(VisEquipment __instance)
        {
            // Game.instance is null outside a running game, so only menu previews are dressed.
            if (!Game.instance && !Application.isBatchMode) MenuLanternRig.Ensure(__instance);
        }

        // Loaded inventories retire legacy lantern hooks on every item.
        private static void LoadedInventory(Inventory __instance)
        { foreach (var item in __instance.GetAllItems()) LegacyHookRetirement.Retire(item); }

        // Covers both the fresh start path and a handle being reused for a different loaded item.
        private static void WorldItem(ItemDrop __instance)
        {
            // Failures are logged as information and do not set failed, so one bad dropped item
            // does not stop the plugin.
            try { LegacyHookRetirement.Retire(__instance.m_itemData); LanternColliderFit.Ensure(__instance); DroppedLantern.Ensure(__instance); }
            catch (Exception problem) { Instance.LoggerInfo("Dropped lantern visual setup failed: " + problem); }
        }
        /// <summary>
        /// DropItem can return null, which is skipped.
        /// </summary>
        private static void DroppedItem(ItemDrop __result) { if (__result) WorldItem(__result); }
        /// <summary>
        /// Runs before recipe gathering so the lantern recipe exists and discovery is refreshed
        /// before the list is built.
        /// </summary>
        private static void Discover(Player __instance) { LanternItems.EnsureRecipe(); LanternItems.RefreshDiscovery(__instance); }
        private static bool Use(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Native UseItem and EquipItem share SetupEquipSlot + m_equipButton, so a single
            // button press can arrive as both calls. Equip owns activation: it still equips
            // a wanted item here. Only the double-press-to-unequip case falls one layer deeper.
            if (LegacyHookRetirement.Retire(item)) return false;
            // Returning true lets native UseItem run; every lantern branch below returns false to
            // skip it.
            var p = __instance as Player; var plugin = Instance;
            // Disabled add-on, remote players and unmarked items fall through to native handling.
            if (!plugin.Enabled.Value || p != Player.m_localPlayer || !LanternItems.Marked(item)) return true;
            // Items used from another inventory, such as an open container, are left to native
            // code.
            if (inventory != null && inventory != p.GetInventory()) return true;
            if (!plugin.CanEquip(p, item))
            {
                // owner is set before Notice, which only messages when owner is set.
                plugin.owner = p;
                plugin.Notice("Put the lantern in an unlocked OctoPack slot first.");
                return false;
            }
            // A second use of the active lantern turns it off and also unequips it from the hand;
            // otherwise it becomes the active lantern.
            if (plugin.IsActive(item)) plugin.Deactivate(true); else plugin.Activate(p, item);
            return false;
        }
        private static bool Equip(Humanoid __instance, ItemDrop.ItemData item, bool triggerEquipEffects, ref bool __result)
        {
            // A retired legacy item is refused: native EquipItem is skipped with the result
            // PreventEquip wrote.
            if (LegacyHookRetirement.PreventEquip(item, ref __result)) return false;
            var p = __instance as Player; var plugin = Instance;
            // The plugin's own nested EquipItem calls pass straight to native code.
            if (plugin.handTransition) return true;
            bool hammer = BuildHammer(item);
            // Record left carry before Valheim's exclusive equip removes the build hammer.
            if (p == Player.m_localPlayer && plugin.handMode && hammer && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool)
            {
                // The hammer's type is changed only for the nested call and restored in finally
                // even if EquipItem throws; SetupEquipment then rebuilds the native hand objects
                // from the slots.
                var old = item.m_shared.m_itemType;
                plugin.handTransition = true;
                try { item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon; __result = p.EquipItem(item, triggerEquipEffects); }
                finally { item.m_shared.m_itemType = old; plugin.handTransition = false; }
                AccessTools.Method(typeof(Humanoid), "SetupEquipment").Invoke(p, null);
                return false;
            }
            // Item type -1 stands for a null item. If HandCarryPolicy reports the incoming item
            // cannot share the hands with the held lantern, the lantern goes back to its mount
            // before native equip continues.
            if (p == Player.m_localPlayer && plugin.handMode && HandCarryPolicy.Incompatible(item == null ? -1 : (int)item.m_shared.m_itemType, hammer)) plugin.MoveToBackpack();
            if (!plugin.Enabled.Value || p != Player.m_localPlayer || !LanternItems.Marked(item)) return true;
            // A lantern outside the backpack reports failure and skips native equip.
            if (!plugin.CanEquip(p, item)) { __result = false; return false; }
            Instance.Activate(p, item);
            Instance.LoggerInfo("Lantern equip accepted from backpack slot.");
            // Legacy held items must arrive through VisEquipment. Native compatibility items
            // still fold through EquipQueue and HideHandItems → EquipItem.
            __result = true;
            // Native EquipItem is skipped; the lantern never enters a native hand slot through
            // this path.
            return false;
        }
        /// <summary>
        /// Native HideHandItems stows hand items, so a held lantern is re-mounted first instead of
        /// being stowed with them.
        /// </summary>
        private static void BeforeStow(Humanoid __instance) { if (__instance == Player.m_localPlayer && !Instance.handTransition && Instance.handMode) Instance.MoveToBackpack(); }
        private static bool Unequip(Humanoid __instance, ItemDrop.ItemData item)
        {
            // Nested unequips issued by the plugin itself go to native code untouched.
            if (Instance.handTransition) return true;
            if (__instance == Player.m_localPlayer && Instance.IsActive(item))
            {
                // Preserve an off-hand carry across Valheim bed sleep: RelaxComfort/MoveAttachToBack
                // briefly unequips the lantern and its restore hook only takes m_lastLeftItem.
                // Detach skips any ToBackWeapon while the user explicitly wanted a hand item.
                bool wasHeld = Instance.handMode;
                // Passes false because native UnequipItem is already in progress; unequipping the
                // hand item again from here would recurse.
                Instance.Deactivate(false);
                // Set after Deactivate, which clears this field, so the next Update can re-mount
                // the item.
                Instance.pendingBackpackReturn = item;
                // A held lantern lets native unequip clear the left slot; a mounted one has no
                // native slot, so the native call is skipped.
                return wasHeld;
            }
            return true;
        }
        /// <summary>
        /// Reports the mounted lantern as equipped to game UI and logic; suppressed during
        /// handTransition so the plugin's nested native calls see the true slot state.
        /// </summary>
        private static void IsEquipped(Humanoid __instance, ItemDrop.ItemData item, ref bool __result) { if (__instance == Player.m_localPlayer && Instance.Enabled.Value && !Instance.handTransition && Instance.IsActive(item)) __result = true; }
        /// <summary>
        /// Runs before Player.Save so the item's custom data holds current fuel when it is written.
        /// </summary>
        private static void Save(Player __instance) { if (__instance == Instance.owner) Instance.Persist(); }
        /// <summary>
        /// LanternDeath.Prepare receives deactivation as a callback, so deactivation happens under
        /// its control on the tombstone path.
        /// </summary>
        private static void BeforeDeath(Player __instance)
        { LanternDeath.Prepare(__instance, () => Instance.Deactivate(true)); }
        /// <summary>
        /// held is true only when SwitchCarry has already placed the item in the left hand. Any
        /// previous lantern is deactivated first, so at most one is active.
        /// </summary>
        private void Activate(Player p, ItemDrop.ItemData item, bool held = false)
        {
            if (IsActive(item)) return;
            Deactivate();
            if (!held)
            {
                // Equip may reorder inventory; remove first, then move inside expanded frame.
                handTransition = true;
                // The mounted lantern is removed from any native slot under handTransition so the
                // Unequip hook does not treat this as a user unequip.
                try { p.UnequipItem(item, false); }
                finally { handTransition = false; }
                AccessTools.Method(typeof(Humanoid), "SetupEquipment").Invoke(p, null);
            }
            owner = p; lamp = item; handMode = held;
            int kind = LanternVariants.Of(item);
            // Fuel state is decoded from item custom data; a missing entry passes null together
            // with the variant.
            string state; fuel = LanternFuelRules.Decode(item.m_customData.TryGetValue(LanternItems.Fuel, out state) ? state : null, kind);
            item.m_customData[LanternItems.Equipped] = "1"; item.m_equipped = true;
            bool wisp = kind == WispRules.Variant;
            // A lantern not awaiting relight is settled with zero elapsed time: wisps through
            // WispRules, others through Advance with the backpack fuel callback and the variant's
            // duration.
            if (!fuel.NeedsRelight) { if (wisp) WispRules.KeepLit(fuel); else fuel.Advance(0, true, ConsumeFuel, LanternFuelRules.Duration(kind)); }
            // Saves fuel to the item and publishes equipped and lit state at once, so remote
            // players see the change.
            Persist(); Publish(true, fuel.Burning);
            // A wisp awaiting relight names the relight key with no fuel, other out lanterns get
            // the fuel hint, and a lit lantern gets the hand or mount message.
            Notice(fuel.NeedsRelight ? wisp ? "The wisp is extinguished. Press " + RelightKey.Value + " to relight; no fuel needed." : FuelNotice(kind) : held ? "Off-hand lantern equipped." : "Lantern equipped. " + CarryModeKey.Value + " switches to off-hand.");
        }
        /// <summary>
        /// Persist must run before fuel is cleared below, or the latest burn time would be lost.
        /// </summary>
        private void Deactivate(bool unequipHeld = true)
        {
            pendingBackpackReturn = null;
            Persist();
            // Item move/equip paths can deactivate without restoring weapon pose.
            // Make the native hand item explicit as well as deselecting the marker.
            if (unequipHeld && handMode && lamp != null && owner && !handTransition) { handTransition = true; try { owner.UnequipItem(lamp, false); } finally { handTransition = false; } }
            // Writing "0" marks the item as no longer wanted equipped, which Update's
            // auto-activation scan checks through Wanted.
            if (lamp != null) { lamp.m_customData[LanternItems.Equipped] = "0"; lamp.m_equipped = false; }
            // Publishing before the fields are cleared makes remote clients see the lantern
            // removed.
            Publish(false, false); lamp = null; fuel = null; handMode = false;
        }
        private static ItemDrop.ItemData RightItem(Humanoid p) { return RightField.GetValue(p) as ItemDrop.ItemData; }
        private static ItemDrop.ItemData LeftItem(Humanoid p) { return LeftField.GetValue(p) as ItemDrop.ItemData; }
        /// <summary>
        /// A tool counts as the build hammer when its drop prefab is named Hammer or its shared
        /// name is the hammer token.
        /// </summary>
        private static bool BuildHammer(ItemDrop.ItemData item)
        { return item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool && (item.m_dropPrefab && item.m_dropPrefab.name == "Hammer" || item.m_shared.m_name == "$item_hammer"); }

        private void MoveToBackpack()
        { if (!handMode || lamp == null) return; var item = lamp; var p = owner; Deactivate(true); if (p && CanEquip(p, item)) { Activate(p, item, false); Notice("Lantern returned to its mount."); } }
        private void SwitchCarry()
        {
            // Without an active lantern there is nothing to switch.
            if (lamp == null) { Notice("Equip a lantern from a backpack slot first."); return; }
            if (handMode) { MoveToBackpack(); return; }
            // Right item type -1 stands for an empty right hand; the left flag covers shields or
            // other left items already held.
            var right = RightItem(owner); var left = LeftItem(owner); bool hammer = BuildHammer(right);
            if (!HandCarryPolicy.CanHold(right == null ? -1 : (int)right.m_shared.m_itemType, left != null, hammer)) { Notice("Put away shields and two-handed weapons.\nUse fists, a one-handed weapon or the build hammer."); return; }
            var item = lamp; var p = owner;
            // Deactivating removes the mounted state before the native equip; Activate below
            // restores it with the final carry mode.
            Deactivate(true);
            var lampType = item.m_shared.m_itemType; var rightType = right == null ? ItemDrop.ItemData.ItemType.None : right.m_shared.m_itemType;
            // handTransition lets the nested EquipItem bypass the Equip hook.
            bool equipped = false; handTransition = true;
            try
            {
                // LeftItem is exclusive with native right-hand/two-hand slots. Only this
                // passthrough type permits simultaneous attack/block with any right item.
                item.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Shield;
                // Valheim hammer/swing2H detection uses m_rightItem; the lantern must leave that native slot.
                if (hammer) right.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
                // Success needs both a true result and the item actually in the left slot.
                equipped = p.EquipItem(item, false) && LeftItem(p) == item;
            }
            catch (Exception problem) { Logger.LogWarning("Native off-hand equip failed; returning to its mount: " + problem); if (LeftItem(p) == item) p.UnequipItem(item, false); equipped = false; }
            finally { item.m_shared.m_itemType = lampType; if (hammer) right.m_shared.m_itemType = rightType; handTransition = false; }
            // Let native SetupEquipment construct the actual right implement for reach,
            // attack, block and stance state. The lantern remains in left-hand state.
            if (equipped) AccessTools.Method(typeof(Humanoid), "SetupEquipment").Invoke(p, null);
            // On success the lantern activates as held; on failure held is false, so Activate
            // unequips any remnant and re-mounts it.
            Activate(p, item, equipped);
            if (!equipped) Notice("Hand equip failed; lantern remains on its mount.");
        }

        /// <summary>
        /// Takes one unit from the first matching stack found in a backpack slot; items elsewhere
        /// in the inventory are ignored. A variant with no fuel resource id never consumes.
        /// </summary>
        private bool ConsumeFuel()
        {
            if (!owner || lamp == null) return false;
            string id = LanternFuelRules.Resource(LanternVariants.Of(lamp));
            if (id == null) return false;
            foreach (var item in owner.GetInventory().GetAllItems())
                if (LanternItems.Is(item, id) && item.m_stack > 0 && BackpackBridge.InBackpack(owner, item))
                    return owner.GetInventory().RemoveItem(item, 1);
            return false;
        }
        private string FuelNotice(int kind)
        {
            // Variants needing another nearby light get the proximity hint; the rest are told they
            // relight anywhere.
            return "Lantern is out. Add " + LanternFuelRules.Name(kind) + " to backpack slots and press "
                + RelightKey.Value + (LanternFuelRules.NeedsNearbyLight(kind) ? " near another light." : " to relight anywhere.");
        }
        private void Persist()
        {
            // No-op without both lamp and fuel, so calls after Deactivate write nothing.
            if (lamp != null && fuel != null) lamp.m_customData[LanternItems.Fuel] = fuel.Encode();
        }
        private void Publish(bool active, bool lit)
        {
            // Only the ZDO owner writes, so each client publishes only its own player's state.
            var nview = owner ? owner.GetComponent<ZNetView>() : null; var z = nview ? nview.GetZDO() : null;
            if (nview && nview.IsOwner() && z != null)
            {
                // Variant 0 is published while inactive.
                int variant = active ? LanternVariants.Of(lamp) : 0;
                // Each value is written only when it differs from the stored one, so frames with
                // unchanged state make no ZDO writes.
                if (z.GetInt(LanternVariants.Key, 0) != variant) z.Set(LanternVariants.Key, variant);
                if (z.GetBool(NetEquipped, false) != active) z.Set(NetEquipped, active);
                if (z.GetBool(NetLit, false) != lit) z.Set(NetLit, lit);
                // Example: an active lantern in hand mode publishes 2, a mounted one 1, none 0.
                int mode = active ? handMode ? 2 : 1 : 0;
                if (z.GetInt(NetCarryMode, 0) != mode) z.Set(NetCarryMode, mode);
            }
        }
        /// <summary>
        /// Messages go to the owner's center HUD; without an owner nothing is shown.
        /// </summary>
        private void Notice(string text) { if (owner) owner.Message(MessageHud.MessageType.Center, text); }

        private void Update()
        {
            // Per-frame order matters: owner change, hotkeys, activation repair, fuel burn,
            // publish, then the LanternRig scan.
            if (failed || Application.isBatchMode) return;
            try
            {
                LanternItems.EnsureRecipe(); Player p = Player.m_localPlayer;
                // A new or missing local player drops the previous owner's lantern before
                // ownership moves.
                if (p != owner) { Deactivate(); owner = p; }
                if (!p) return;
                // Hotkeys are ignored while the console, chat, text input, menu or inventory
                // screen is open.
                bool input = global::Console.IsVisible() || Chat.instance && Chat.instance.HasFocus() || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible();
                // With the default numpad key, Shift+8 with either Shift key also toggles.
                bool shadowHotkey = ShadowToggleKey.Value.IsDown() || ShadowToggleKey.Value.MainKey == KeyCode.KeypadMultiply &&
                    (new KeyboardShortcut(KeyCode.Alpha8, KeyCode.LeftShift).IsDown() || new KeyboardShortcut(KeyCode.Alpha8, KeyCode.RightShift).IsDown());
                LanternAbilities.Input(input);
                if (shadowHotkey && !input)
                {
                    ExcludeWearerShadows.Value = !ExcludeWearerShadows.Value; Config.Save();
                    Notice("Lantern wearer shadows " + (ExcludeWearerShadows.Value ? "excluded" : "enabled") + ".");
                }
                // Keeps each marked item's native equipped flag in line with whether it is the
                // active lantern.
                foreach (var item in p.GetInventory().GetAllItems()) { LanternItems.Decorate(item); if (LanternItems.Marked(item)) item.m_equipped = IsActive(item); }
                // The lantern is switched off while disabled or dead, but its Equipped marker is
                // rewritten to "1" after Deactivate cleared it, so the auto-activation scan can
                // bring it back later.
                if (!Enabled.Value || p.IsDead()) { var wanted = lamp; Deactivate(); if (wanted != null) wanted.m_customData[LanternItems.Equipped] = "1"; return; }
                // A lantern moved out of the backpack slots is switched off.
                if (lamp != null && !CanEquip(p, lamp)) Deactivate();
                if (pendingBackpackReturn != null)
                {
                    var item = pendingBackpackReturn; pendingBackpackReturn = null;
                    // Re-mounts a lantern the game unequipped, unless another lantern is already
                    // active or it left the backpack.
                    if (lamp == null && CanEquip(p, item)) Activate(p, item, false);
                }
                // Activates the first item still marked wanted and found in a backpack slot, so a
                // lantern switched off by the checks above returns without a key press.
                if (lamp == null)
                    foreach (var moved in p.GetInventory().GetAllItems())
                        if (LanternItems.Wanted(moved) && LanternItems.Marked(moved) && CanEquip(p, moved)) { Activate(p, moved, false); break; }
                // Any RestoreCarry marker on the active lantern is removed.
                if (lamp != null && lamp.m_customData.TryGetValue("OctoPack_addon_Lantern.RestoreCarry.v1", out _))
                {
                    lamp.m_customData.Remove("OctoPack_addon_Lantern.RestoreCarry.v1");
                }
                if (CarryModeKey.Value.IsDown() && !input && Enabled.Value) SwitchCarry();
                // If something else has taken the left slot, the held lantern goes back to its
                // mount.
                if (handMode && LeftItem(p) != lamp) MoveToBackpack();
                var root = BackpackBridge.Root(p);
                // Fuel ticks and lantern hotkeys apply only while the backpack root exists.
                if (lamp != null && root)
                {
                    int kind = LanternVariants.Of(lamp); bool wisp = kind == WispRules.Variant; bool was = fuel.Burning;
                    // Wisps are held lit by WispRules; other variants burn real frame time and
                    // draw fuel through ConsumeFuel.
                    bool changed = wisp ? WispRules.KeepLit(fuel) : fuel.Advance(Time.deltaTime, true, ConsumeFuel, LanternFuelRules.Duration(kind));
                    if (was && !fuel.Burning) Notice(FuelNotice(kind));
                    // Saves on any fuel change, otherwise at most once per second.
                    if (changed || Time.realtimeSinceStartup >= nextSave) { Persist(); nextSave = Time.realtimeSinceStartup + 1f; }
                    // When the extinguish key is the default Shift+L, Right Shift with L also
                    // extinguishes.
                    if ((ExtinguishKey.Value.IsDown() || ExtinguishKey.Value.Equals(new KeyboardShortcut(KeyCode.L, KeyCode.LeftShift)) &&
                        new KeyboardShortcut(KeyCode.L, KeyCode.RightShift).IsDown()) && !input)
                    {
                        fuel.Extinguish(); Persist(); Notice("Lantern extinguished.");
                    }
                    else if (RelightKey.Value.IsDown() && !input)
                    {
                        // Checks run in order: already lit, wisp relight with no fuel,
                        // nearby-light requirement within 10 m, then one unit of fuel from the
                        // backpack.
                        if (fuel.Burning) Notice("The lantern is already lit.");
                        else if (wisp) { WispRules.Relight(fuel); Persist(); Notice("The wisp shines again."); }
                        else if (LanternFuelRules.NeedsNearbyLight(kind) && !LanternLight.NearLight(p.transform.position, 10f)) Notice("Move within 10m of another active light to relight.");
                        else if (fuel.Relight(true, ConsumeFuel, LanternFuelRules.Duration(kind))) { Persist(); Notice("Lantern relit."); }
                        else Notice("No " + LanternFuelRules.Name(kind) + " in backpack slots.");
                    }
                }
                // Without a backpack root the lantern publishes as neither equipped nor lit, even
                // while the lamp is active locally.
                Publish(lamp != null && root, fuel != null && fuel.Burning && root);
                if (Time.realtimeSinceStartup >= nextScan)
                {
                    // Every 0.5 seconds each player lacking a LanternRig gets one, which covers
                    // players who joined since the last scan.
                    nextScan = Time.realtimeSinceStartup + .5f;
                    foreach (Player player in FindObjectsByType<Player>(FindObjectsSortMode.None))
                        if (!player.GetComponent<LanternRig>()) player.gameObject.AddComponent<LanternRig>();
                }
            }
            catch (Exception e)
            {
                // Publishes off and destroys every rig; items stay in the inventory.
                failed = true; Publish(false, false); Logger.LogError("Lantern stopped after error; inventory items retained: " + e);
                foreach (var rig in FindObjectsByType<LanternRig>(FindObjectsSortMode.None)) Destroy(rig);
            }
        }

        /// <summary>
        /// The local owner answers from handMode; other players from their published carry mode,
        /// where 2 means hand.
        /// </summary>
        internal bool HeldFor(Player p)
        {
            if (p == owner) return handMode;
            var n = p ? p.GetComponent<ZNetView>() : null;
            var z = n ? n.GetZDO() : null;
            return z != null && z.GetInt(NetCarryMode, 0) == 2;
        }

        /// <summary>
        /// Returns whether a lantern is shown and sets lit; forAura bypasses the ShowOnOtherPlayers
        /// setting so aura effects still see remote lanterns.
        /// </summary>
        internal bool VisualState(Player p, out bool lit, bool forAura = false)
        {
            lit = false;
            if (!Enabled.Value || !p || p.IsDead()) return false;
            // The local owner reads local fields instead of its own ZDO.
            if (p == owner) { lit = fuel != null && fuel.Burning; return lamp != null; }
            if (!forAura && !OtherPlayers.Value) return false;
            var n = p.GetComponent<ZNetView>(); var z = n ? n.GetZDO() : null;
            if (z == null) return false;
            lit = z.GetBool(NetLit, false);
            return z.GetBool(NetEquipped, false);
        }
        private void LateUpdate()
        { if (!failed) try { LanternAura.Tick(); LanternAbilities.Tick(); } catch (Exception e) { LanternAura.Clear(); Logger.LogError("Lantern aura update failed: " + e); } }

        /// <summary>
        /// Tears down in order: subsystems and the arm, previews and collider fits, then the active
        /// lantern, then the hooks, so no patched method runs against disposed state.
        /// </summary>
        private void OnDestroy()
        {
            PortableLanterns.Dispose(); LanternAbilities.Dispose(); LanternAura.Dispose();
            if (integratedArm) { integratedArm.Shutdown(); Destroy(integratedArm); }
            foreach (var preview in FindObjectsByType<MenuLanternRig>(FindObjectsSortMode.None)) Destroy(preview);
            // Collider fits are restored rather than destroyed, so dropped items keep working
            // colliders.
            foreach (var fit in FindObjectsByType<LanternColliderFit>(FindObjectsSortMode.None)) fit.Restore();
            // Deactivate runs before unpatching, so fuel is saved and the off state is published.
            Deactivate();
            harmony?.UnpatchAll(harmony.Id); LanternItems.Dispose(); LanternItems.DisposeIcon(); HousingCookie.Dispose();
            foreach (var dropped in FindObjectsByType<DroppedLantern>(FindObjectsSortMode.None)) Destroy(dropped);
            foreach (var rig in FindObjectsByType<LanternRig>(FindObjectsSortMode.None)) Destroy(rig);
            // Cleared last so callbacks fired during teardown still find the instance.
            Instance = null;
        }
    }
}
