/*
 * Adds a lantern arm to OctoPack backpack rigs, adding an ArmRig component to each rig's root
 * transform and offering that rig's anchor as the attachment point for lanterns. Initialize binds
 * the placement and motion settings through a config migration, then patches the rig's
 * initialization, several item, inventory and crafting methods, and registers an attachment
 * provider. Finally it sets up any rigs that already exist. If patching or registration fails, the
 * provider is unregistered and all patches are removed. Update ticks ArmItems only after a
 * successful setup. Shutdown undoes the setup in reverse and removes every ArmRig.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using OctoPack_addon_Lantern;
using UnityEngine;

namespace OctoPack_addon_LanternArm;

sealed class Plugin : MonoBehaviour
{
    internal static Plugin Instance;
    /// <summary>
    /// throwOnError is true, so a missing rig type makes this class's static initialization fail on
    /// first use.
    /// </summary>
    internal static readonly Type RigType = typeof(OctoPack.BackpackPlugin).Assembly.GetType("OctoPack.BackpackRig", true);
    static readonly FieldInfo RigRoot = AccessTools.Field(RigType, "root");
    BepInEx.Configuration.ConfigFile Config;
    ManualLogSource Logger;
    internal BepInEx.Configuration.ConfigEntry<bool> Enabled, Sway;
    internal BepInEx.Configuration.ConfigEntry<float> Height, Reach, Side, LoopLift, MotionAmount, Spring, Damping, MaxSwing;
    internal BepInEx.Configuration.ConfigEntry<Vector3> Offset;
    internal int Revision;
    bool ready;
    readonly Func<Player, Transform, Transform> provider = GetAttachment;
    Harmony harmony;

    internal void Initialize(BepInEx.Configuration.ConfigFile config, ManualLogSource logger)
    {
        Config = config;
        Logger = logger;
        // Every setting is bound through the migration, and migration.Complete runs only after all
        // of them are bound.
        var migration = new ArmConfigMigration(config, Path.Combine(Paths.ConfigPath, "OctoPack_addon_LanternArm.cfg"));
        Instance = this;
        Enabled = migration.Bind("General", "Enabled", true, "Show the crafted lantern arm only when equipped in backpack slots; hang backpack-carried lanterns from it. Off-hand mode stays unchanged.");
        Height = Number(migration, "PostHeight", 1f, .76f, 1.35f, "Top of the upright in unscaled pack coordinates.");
        Reach = Number(migration, "ForwardReach", .36f, .16f, .70f, "Arm reach forward over the left shoulder, in unscaled pack coordinates.");
        Side = Number(migration, "SidePosition", -.215f, -.40f, -.18f, "Left-side position of the upright. More negative moves it outward.");
        Offset = migration.Bind("Placement", "Offset", Vector3.zero, "Move the whole arm and lantern hinge together in pack coordinates.");
        LoopLift = Number(migration, "LanternLoopLift", .008f, -.02f, .04f, "Raise the lantern loop slightly within the hook, in unscaled pack metres.");
        Sway = migration.Bind("Motion", "Enabled", true, "Independent, restrained flex of the upper post and arm. The sewn leather sleeve stays attached to the pack.");
        MotionAmount = migration.Bind("Motion", "MovementResponse", .45f, new BepInEx.Configuration.ConfigDescription("Degrees of arm response per metre/second squared of movement acceleration.", new BepInEx.Configuration.AcceptableValueRange<float>(0, 2)));
        Spring = migration.Bind("Motion", "SpringStrength", 38f, new BepInEx.Configuration.ConfigDescription("Restoring spring strength.", new BepInEx.Configuration.AcceptableValueRange<float>(10, 100)));
        Damping = migration.Bind("Motion", "Damping", .72f, new BepInEx.Configuration.ConfigDescription("Damping ratio; larger values settle sooner.", new BepInEx.Configuration.AcceptableValueRange<float>(.2f, 2f)));
        MaxSwing = migration.Bind("Motion", "MaxSwingDegrees", 3.5f, new BepInEx.Configuration.ConfigDescription("Maximum combined independent arm deflection.", new BepInEx.Configuration.AcceptableValueRange<float>(0, 6)));
        // Settings change events are subscribed before the batch-mode return, so they are wired up
        // even in batch mode.
        Config.SettingChanged += SettingsChanged;
        migration.Complete();
        // Batch mode stops here: settings exist, but nothing is patched and Update never ticks.
        if (Application.isBatchMode) return;
        harmony = new Harmony("OctoPack_addon_LanternArm");
        try
        {
            var initialize = AccessTools.Method(RigType, "Initialize", new[] { typeof(VisEquipment), BackpackBridge.CoreType });
            // Patching requires a void Initialize that takes exactly these parameter types;
            // anything else aborts the whole activation.
            if (initialize == null || initialize.ReturnType != typeof(void)) throw new MissingMethodException("OctoPack rig initialization contract changed.");
            harmony.Patch(initialize, postfix: new HarmonyMethod(typeof(Plugin), nameof(PackReady)));
            ItemHook(typeof(Humanoid), "UseItem", "Use");
            ItemHook(typeof(Humanoid), "EquipItem", "Equip");
            ItemHook(typeof(Humanoid), "UnequipItem", "Unequip");
            // IsItemEquiped receives only a postfix, since before is null.
            ItemHook(typeof(Humanoid), "IsItemEquiped", null, "IsEquipped");
            ItemHook(typeof(Player), "CreateTombStone", "BeforeDeath");
            harmony.Patch(AccessTools.Method(typeof(Inventory), "Load", new[] { typeof(ZPackage), typeof(bool) }), postfix: new HarmonyMethod(typeof(ArmItems), nameof(ArmItems.Loaded)));
            harmony.Patch(AccessTools.Method(typeof(InventoryGui), "DoCrafting"), new HarmonyMethod(typeof(ArmItems), nameof(ArmItems.BeforeCraft)), new HarmonyMethod(typeof(ArmItems), nameof(ArmItems.AfterCraft)));
            LanternAttachments.Register(this, provider);
            this.ready = true;
            // Rigs created before this plugin loaded never hit the postfix, so each existing one
            // is set up here. ready is set first.
            foreach (var item in UnityEngine.Object.FindObjectsByType(RigType, FindObjectsSortMode.None)) PackReady(item);
            Logger.LogInfo("Lantern arm ready. Equip the crafted arm from a backpack slot to use the hook; F9 off-hand carry stays available.");
        }
        catch (Exception e)
        {
            LanternAttachments.Unregister(this);
            harmony.UnpatchAll(harmony.Id);
            Logger.LogError("Lantern arm activation failed; original bedroll attachment retained: " + e);
        }
    }
    BepInEx.Configuration.ConfigEntry<float> Number(ArmConfigMigration migration, string name, float value, float min, float max, string text)
    {
        return migration.Bind("Placement", name, value, new BepInEx.Configuration.ConfigDescription(text, new BepInEx.Configuration.AcceptableValueRange<float>(min, max)));
    }
    void SettingsChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs e)
    {
        // Only placement settings advance Revision; the Sway and motion settings never change it.
        if (e.ChangedSetting == Height || e.ChangedSetting == Reach || e.ChangedSetting == Side || e.ChangedSetting == LoopLift || e.ChangedSetting == Offset) Revision++;
    }

    /// <summary>
    /// Harmony fills __instance with the rig being initialised. Its private root field is read
    /// through reflection.
    /// </summary>
    static void PackReady(object __instance)
    {
        if (!Instance) return;
        var root = RigRoot.GetValue(__instance) as Transform;
        if (root) Ensure(root);
    }
    static ArmRig Ensure(Transform root)
    {
        // Ensure on the rig runs only when the component is first added, so calling this again for
        // the same root does nothing.
        var r = root.GetComponent<ArmRig>();
        if (!r)
        {
            r = root.gameObject.AddComponent<ArmRig>();
            r.Ensure();
        }
        return r;
    }
    internal static ArmRig Portable(Transform root, bool equipped, PortableContacts.GroundSettings ground = null)
    {
        if (!Instance || !root) return null;
        var rig = root.GetComponent<ArmRig>();
        // Unlike Ensure, this adds the component without calling rig.Ensure, and it reapplies
        // SetPortable on every call.
        if (!rig) rig = root.gameObject.AddComponent<ArmRig>();
        rig.SetPortable(equipped, ground);
        return rig;
    }
    static Transform GetAttachment(Player player, Transform root)
    {
        // Returns null when the arm is disabled, the plugin is gone or the root is missing.
        if (!Instance || !Instance.Enabled.Value || !root) return null;
        return Ensure(root).Anchor;
    }
    internal static Material PackMaterial()
    {
        var pack = BackpackBridge.Asset;
        if (pack == null) return null;
        var materials = AccessTools.Field(pack.GetType(), "Materials").GetValue(pack) as List<Material>;
        // Returns the first asset named OctoPack_Leather, or null if the list or a match is
        // absent.
        if (materials != null) foreach (var item in materials) if (item && item.name == "OctoPack_Leather") return item;
        return null;
    }
    internal static Mesh PackMesh()
    {
        var pack = BackpackBridge.Asset;
        if (pack == null) return null;
        var meshes = AccessTools.Field(pack.GetType(), "Meshes").GetValue(pack) as List<Mesh>;
        if (meshes != null) foreach (var item in meshes) if (item && item.name == "OctoPack_Leather") return item;
        return null;
    }
    internal void Warn(Exception e)
    {
        Logger.LogWarning("Lantern arm visual unavailable; original lantern attachment will be used: " + e);
    }
    /// <summary>
    /// before and after name ArmItems methods used as prefix and postfix; null leaves that side
    /// unpatched.
    /// </summary>
    void ItemHook(Type type, string name, string before, string after = null)
    {
        harmony.Patch(AccessTools.Method(type, name),
            before == null ? null : new HarmonyMethod(typeof(ArmItems), before),
            after == null ? null : new HarmonyMethod(typeof(ArmItems), after));
    }
    void Update()
    {
        if (!ready || Application.isBatchMode) return;
        // Exceptions from a tick are logged as warnings and not rethrown, so later frames keep
        // ticking.
        try { ArmItems.Tick(); }
        catch (Exception e) { Warn(e); }
    }
    void OnDestroy()
    {
        Shutdown();
    }
    internal void Shutdown()
    {
        // Only the current instance shuts down. Instance is cleared at the end, so a second call,
        // for example from OnDestroy after an explicit Shutdown, does nothing.
        if (Instance != this) return;
        ready = false;
        Config.SettingChanged -= SettingsChanged;
        ArmItems.Dispose();
        LanternAttachments.Unregister(this);
        harmony?.UnpatchAll(harmony.Id);
        // Rigs on inactive objects are included, so no ArmRig outlives the plugin.
        foreach (var rig in UnityEngine.Object.FindObjectsByType<ArmRig>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            rig.Shutdown();
            Destroy(rig);
        }
        Instance = null;
    }
}
