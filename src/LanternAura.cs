/*
 * Runs the lantern aura system and a few lantern helpers. Configure binds the aura settings, and
 * Install adds Harmony prefixes that shrink stamina and eitr costs. Tick polls about five times a
 * second: it scans every armed aura lantern in range and in sight, keeps the strongest value per
 * kind, adds the portable lanterns, then refreshes status effects, healing and eitr on the local
 * player. Static arrays indexed by kind 1–5 (slot 0 unused) hold that per-kind state between
 * calls, so Configure must run before Tick reads any entry. The remaining types swap a lantern's
 * colliders for a fitted box, unequip lanterns on death, set fuel rules and build the glass ring
 * mesh and material.
 */
using System;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
namespace OctoPack_addon_Lantern;

internal static class LanternAura
{
    /// <summary>
    /// Only slots 1–5 are bound; slot 0 stays null, so Amount[0] must never be read.
    /// </summary>
    internal static readonly ConfigEntry<float>[] Amount = new ConfigEntry<float>[6];
    /// <summary>
    /// active holds the blessing currently on the recipient for each kind. templates holds the
    /// ScriptableObjects passed to AddStatusEffect; they are created on first need and destroyed
    /// only in Dispose.
    /// </summary>
    private static readonly LanternBlessing[] active = new LanternBlessing[6], templates = new LanternBlessing[6];
    /// <summary>
    /// Merged strength per kind, zeroed and rebuilt on each scan.
    /// </summary>
    private static readonly float[] best = new float[6];
    /// <summary>
    /// Shared raycast buffer for Visible; 64 is the most hits one check can inspect.
    /// </summary>
    private static readonly RaycastHit[] hits = new RaycastHit[64];
    /// <summary>
    /// Highest multiplier per kind on this scan: 1 in hand, 1 + ArmBoost on an arm, 0 when absent.
    /// It is also used as the heal and eitr amount per second.
    /// </summary>
    private static readonly float[] scales = new float[6];
    private static Player recipient;
    /// <summary>
    /// next is the realtime of the next allowed scan; lastRecovery is the time of the previous scan
    /// and is used to get dt.
    /// </summary>
    private static float next, lastRecovery;
    internal static ConfigEntry<bool> Enabled, BlockWalls;
    internal static ConfigEntry<float> Range, ArmRange, ArmBoost;

    internal static void Configure(ConfigFile config)
    {
        Enabled = config.Bind("Auras", "Enabled", true, "Enable the five lantern blessings. Recipients need this add-on installed.");
        BlockWalls = config.Bind("Auras", "SolidObjectsBlockLight", true, "Require a clear physics line from lantern to player chest. Ignores characters and triggers. Independent of graphics shadow settings.");
        Range = Number(config, "BaseRange", 15f, 1, 30, "Base aura and light range in metres.");
        ArmRange = Number(config, "ArmRange", 20f, 1, 40, "Aura and light range when mounted on an equipped arm (not held in hand).");
        ArmBoost = Number(config, "ArmBonus", .45f, 0, 1, "Fractional passive buff increase on the arm. 0.45 makes a 20% buff 29%. Does not increase activated abilities.");
        // Index 0 is a placeholder so that defaults[kind] lines up with Amount[kind].
        float[] defaults = { 0, .25f, .15f, .2f, .2f, .2f };
        for (int i = 1; i <= 5; i++)
            Amount[i] = Number(config, "Strength" + i, defaults[i], 0, .6f, LanternVariants.Names[i] + ": fractional " + LanternVariants.Effects[i] + ". Duplicate sources use the strongest, never sum.");
        ConfigEntry<int> revision = config.Bind("Auras", "BalanceRevision", 0, "Migration marker for the approved lantern balance.");
        // Runs once per config file: it overwrites ArmBoost and all five strengths with the
        // defaults even if the user edited them, then stores revision 1 and saves.
        if (revision.Value < 1)
        {
            ArmBoost.Value = .45f;
            for (int i = 1; i <= 5; i++) Amount[i].Value = defaults[i];
            revision.Value = 1;
            config.Save();
        }
    }

    private static ConfigEntry<float> Number(ConfigFile c, string n, float d, float lo, float hi, string desc)
    { return c.Bind("Auras", n, d, new ConfigDescription(desc, new AcceptableValueRange<float>(lo, hi))); }

    /// <summary>
    /// Counts as on the arm only when the plugin reports no hand-held lantern and an arm item is
    /// equipped.
    /// </summary>
    internal static bool OnArm(Player p)
    { return !LanternPlugin.Instance.HeldFor(p) && OctoPack_addon_LanternArm.ArmItems.EquippedFor(p); }
    internal static float Radius(Player p)
    {
        return !OnArm(p) ? Range.Value : ArmRange.Value;
    }

    internal static void Install(Harmony h)
    {
        // Both the check (Have*) and the spend (Use*) get the prefix, so they see the same reduced
        // cost.
        foreach (string n in new[] { "UseStamina", "HaveStamina" })
            h.Patch(AccessTools.Method(typeof(Player), n, new[] { typeof(float) }),
                prefix: new HarmonyMethod(typeof(LanternAura), nameof(Stamina)));
        foreach (string n in new[] { "UseEitr", "HaveEitr" })
            h.Patch(AccessTools.Method(typeof(Player), n, new[] { typeof(float) }),
                prefix: new HarmonyMethod(typeof(LanternAura), nameof(Eitr)));
    }

    /// <summary>
    /// Only the tracked recipient with an active kind-4 blessing pays less stamina; Eitr does the
    /// same with kind 3.
    /// </summary>
    private static void Stamina(Player __instance, ref float __0)
    { if (__instance == recipient && active[4]) __0 = AuraRules.Cost(__0, active[4].Power); }

    private static void Eitr(Player __instance, ref float __0)
    { if (__instance == recipient && active[3]) __0 = AuraRules.Cost(__0, active[3].Power); }

    /// <summary>
    /// Returns true when blocking is off or the points are under 2 cm apart. Hits on characters and
    /// item drops do not block; any other collider does.
    /// </summary>
    internal static bool Visible(Vector3 from, Vector3 to)
    {
        if (!BlockWalls.Value) return true;
        Vector3 d = to - from;
        float n = d.magnitude;
        if (n < .02f) return true;
        int count = Physics.RaycastNonAlloc(from, d / n, hits, n, ~0, QueryTriggerInteraction.Ignore);
        // A full buffer may hide further hits, so it counts as blocked.
        if (count == hits.Length) return false;
        for (int i = 0; i < count; i++)
        {
            Collider c = hits[i].collider;
            if (c && !c.GetComponentInParent<Character>() && !c.GetComponentInParent<ItemDrop>()) return false;
        }
        return true;
    }

    internal static void Tick()
    {
        Player p = Player.m_localPlayer; LanternPlugin plugin = LanternPlugin.Instance;
        // When the local player changes, effects are cleared from the old one and next = 0 forces
        // an immediate scan.
        if (p != recipient) { Clear(); recipient = p; next = 0; }
        if (!p || !plugin || !plugin.Enabled.Value || !Enabled.Value || p.IsDead() || p.IsTeleporting())
        { Clear(); return; }
        float now = Time.realtimeSinceStartup;
        // Realtime throttle of 0.2 s, so at most five scans a second whatever the frame rate.
        if (now < next) return;
        next = now + .2f;
        Array.Clear(best, 0, best.Length); Array.Clear(scales, 0, scales.Length);
        // The listener point is 1.1 m above the player's position, the chest point the BlockWalls
        // description refers to.
        Vector3 listener = p.transform.position + Vector3.up * 1.1f;
        foreach (Player source in Player.GetAllPlayers())
        {
            if (!source || source.IsDead() || source.IsTeleporting() || source.InGhostMode()) continue;
            int kind = LanternVariants.For(source);
            bool armed;
            // A source must have an aura kind and a visual state that reports it armed.
            if (!WispRules.IsAura(kind) || !plugin.VisualState(source, out armed, true) || !armed) continue;
            LanternRig rig = source.GetComponent<LanternRig>();
            if (!rig || !rig.EmitterReady) continue;
            Vector3 e = rig.EmitterPosition;
            float range = Radius(source);
            if (!AuraRules.InRange((listener - e).sqrMagnitude, range) || !Visible(e, listener)) continue;
            // With ArmBoost 0.45 an arm lantern gives scale 1.45 and a hand lantern 1; the largest
            // wins per kind.
            float scale = OnArm(source) ? 1 + ArmBoost.Value : 1;
            scales[kind] = Mathf.Max(scales[kind], scale);
            // Merge folds each source into the running value, so several lanterns of one kind do
            // not stack past AuraRules' rule.
            best[kind] = AuraRules.Merge(best[kind], AuraRules.Strength(Amount[kind].Value, OnArm(source), ArmBoost.Value));
        }
        // Portable lanterns add to the same best and scales arrays after the player sources.
        PortableLanterns.Accumulate(listener, best, scales);
        SEMan man = p.GetSEMan(); string message = "";
        for (int kind = 1; kind <= 5; kind++)
        {
            // With no source for this kind, any existing blessing is removed and the slot emptied.
            if (best[kind] <= 0)
            { if (active[kind]) man.RemoveStatusEffect(active[kind], true); active[kind] = null; continue; }
            if (!templates[kind])
            {
                LanternBlessing t = ScriptableObject.CreateInstance<LanternBlessing>();
                t.name = "OctoPack_LanternBlessing_" + kind; t.Kind = kind; t.m_name = LanternVariants.Names[kind];
                t.m_icon = LanternVariants.Icon(kind); t.m_ttl = .65f; templates[kind] = t;
            }
            // Checked before re-adding, so the message fires only for a new blessing or a power
            // change above 0.0001.
            bool changed = !active[kind] || Math.Abs(active[kind].Power - best[kind]) > .0001f;
            // Re-adding every 0.2 s against a 0.65 s ttl keeps the blessing running; once scans
            // stop, it runs out on its own.
            man.AddStatusEffect(templates[kind], true);
            // Power, Kind and Scale are written onto whatever effect the manager holds under the
            // template's name hash.
            LanternBlessing current = man.GetStatusEffect(templates[kind].NameHash()) as LanternBlessing;
            if (current)
            {
                current.Power = best[kind]; current.Kind = kind; current.Scale = scales[kind];
                if (changed) message += (message.Length > 0 ? "\n\n" : "") + AuraRules.BlessingMessage(kind, best[kind]);
            }
            active[kind] = current;
        }
        // dt is capped at 0.3 s and is 0 on the first scan after Clear. Example: scans 0.2 s apart
        // with scales[1] = 1.45 heal 0.29.
        float dt = lastRecovery > 0 ? Mathf.Min(.3f, now - lastRecovery) : 0;
        lastRecovery = now;
        if (scales[1] > 0) p.Heal(dt * scales[1], false);
        // Kind 3 adds eitr only to players whose max eitr is above zero.
        if (scales[3] > 0 && p.GetMaxEitr() > 0) p.AddEitr(dt * scales[3]);
        if (message.Length > 0) p.Message(MessageHud.MessageType.Center, message, 0, null);
    }

    internal static void Clear()
    {
        // Effects are removed before the recipient is dropped. The timers reset, so the next Tick
        // scans at once and grants no recovery for the gap.
        if (recipient)
        {
            SEMan man = recipient.GetSEMan();
            for (int i = 1; i <= 5; i++) if (active[i]) man.RemoveStatusEffect(active[i], true);
        }
        Array.Clear(active, 0, active.Length);
        recipient = null; next = 0; lastRecovery = 0;
    }

    internal static void Dispose()
    {
        Clear();
        // Templates live across recipients, so only Dispose destroys them.
        for (int i = 1; i <= 5; i++) { if (templates[i]) UnityEngine.Object.Destroy(templates[i]); templates[i] = null; }
        LanternVariants.Dispose();
    }
}

/// <summary>
/// Replaces the item's solid colliders with a single box sized from HeightFor. All collider access
/// goes through reflection, and the first exception restores the originals and stops further
/// attempts.
/// </summary>
internal sealed class LanternColliderFit : MonoBehaviour
{
    private ItemDrop item;
    private Component box;
    private readonly System.Collections.Generic.Dictionary<Component, bool> originals = new System.Collections.Generic.Dictionary<Component, bool>();
    private float lastHeight = -1;
    private Vector3 basePoint;
    private bool captured, failed;
    /// <summary>
    /// Supplies the target height; a value of 0 or less keeps the native colliders.
    /// </summary>
    internal static Func<ItemDrop, float> HeightFor;
    internal static Action<string> Log;

    /// <summary>
    /// Adds the component at most once, and only while the height is positive.
    /// </summary>
    internal static void Ensure(ItemDrop item)
    {if (!item || HeightFor == null || HeightFor(item) <= 0 || item.GetComponent<LanternColliderFit>()) return; item.gameObject.AddComponent<LanternColliderFit>().item = item;}
    private static object Get(Component c, string p) { var q = c.GetType().GetProperty(p); return q?.GetValue(c, null); }
    private static void Set(Component c, string p, object value)
    { var q = c.GetType().GetProperty(p); if (q != null && q.CanWrite) q.SetValue(c, value, null); }
    /// <summary>
    /// Transforms all eight corners of each mesh's bounds into item space and skips meshes named
    /// OctoPack_. It returns the bottom centre, or zero when no mesh counts.
    /// </summary>
    internal static Vector3 NativeBase(ItemDrop item)
    {
        Vector3 min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
        Vector3 max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
        foreach (MeshFilter f in item.GetComponentsInChildren<MeshFilter>(true))
        {
            if (!f.sharedMesh || f.sharedMesh.name.StartsWith("OctoPack_", StringComparison.Ordinal)) continue;
            Bounds b = f.sharedMesh.bounds;
            for (int x = 0; x < 2; x++) for (int y = 0; y < 2; y++) for (int z = 0; z < 2; z++)
            {
                Vector3 p = item.transform.InverseTransformPoint(f.transform.TransformPoint(new Vector3(x == 0 ? b.min.x : b.max.x, y == 0 ? b.min.y : b.max.y, z == 0 ? b.min.z : b.max.z)));
                min = Vector3.Min(min, p); max = Vector3.Max(max, p);
            }
        }
        return float.IsInfinity(min.y) ? Vector3.zero : new Vector3((min.x + max.x) * .5f, min.y, (min.z + max.z) * .5f);
    }

    private void Update()
    {
        if (failed || !item) return;
        float height = HeightFor == null ? 0 : HeightFor(item);
        if (height <= 0) { Restore(); return; }
        try
        {
            // One-time capture: each non-trigger UnityEngine collider is recorded with its enabled
            // state, and the first one's physics material goes onto the new box.
            if (!captured)
            {
                basePoint = NativeBase(item);
                Type type = null;
                // The BoxCollider type is looked up by name across the loaded assemblies, not
                // referenced directly.
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
                {type = a.GetType("UnityEngine.BoxCollider", false); if (type != null) break;}
                if (type == null) throw new InvalidOperationException("BoxCollider module missing");
                object material = null;
                foreach (Component c in item.GetComponentsInChildren<Component>(true))
                {
                    if (!c || c.GetType().Namespace != "UnityEngine" || !c.GetType().Name.EndsWith("Collider", StringComparison.Ordinal)) continue;
                    object trigger = Get(c, "isTrigger");
                    // Skips triggers and anything whose isTrigger is not a bool.
                    if (!(trigger is bool) || (bool)trigger) continue;
                    originals.Add(c, Convert.ToBoolean(Get(c, "enabled")));
                    if (material == null) material = Get(c, "sharedMaterial");
                }
                box = item.gameObject.AddComponent(type);
                Set(box, "isTrigger", false);
                if (material != null) Set(box, "sharedMaterial", material);
                captured = true;
            }
            // Restore sets lastHeight to -1, which forces a resize here.
            if (lastHeight != height)
            {
                // Width and depth are fixed ratios of height: height 0.5 gives about 0.209 × 0.5 ×
                // 0.208, before Compensate adjusts for the item's world scale.
                Vector3 size = LanternSizing.Compensate(new Vector3(height * .417918f, height, height * .41519085f), item.transform.lossyScale);
                Set(box, "size", size);
                // The centre is raised by half the height so the box bottom sits on basePoint.
                Set(box, "center", basePoint + Vector3.up * (size.y * .5f));
                lastHeight = height;
            }
            // Runs every frame, so the recorded colliders stay off while the box is on.
            foreach (var pair in originals) if (pair.Key) Set(pair.Key, "enabled", false);
            Set(box, "enabled", true);
        }
        catch (Exception exception)
        {Restore(); failed = true; if (Log != null) Log("Lantern collider fit failed; native collider restored: " + exception);}
    }
    /// <summary>
    /// Disables the box and puts back each recorded enabled state; the box is kept so Update can
    /// reuse it.
    /// </summary>
    internal void Restore()
    {
        if (box) Set(box, "enabled", false);
        foreach (var pair in originals) if (pair.Key) Set(pair.Key, "enabled", pair.Value);
        lastHeight = -1;
    }
    private void OnDestroy() { Restore(); if (box) UnityEngine.Object.Destroy(box); }
}

internal static class LanternDeath
{
    /// <summary>
    /// Acts only for the local player, and not when either death-item global key is set. Otherwise
    /// it deactivates the lantern and unequips every marked item.
    /// </summary>
    internal static void Prepare(Player player, Action deactivate)
    {
        if (!player || player != Player.m_localPlayer) return;
        if (ZoneSystem.instance && (ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped) || ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip))) return;
        deactivate();
        foreach (ItemDrop.ItemData i in player.GetInventory().GetAllItems())
            if (LanternItems.Marked(i)) i.m_equipped = false;
    }
}

/// <summary>
/// Per-kind fuel rules: aura kinds burn Eitr, other kinds burn resin, the wisp variant has no
/// resource (null), and only kind 0 needs a nearby light to relight.
/// </summary>
internal static class LanternFuelRules
{
    /// <summary>
    /// 25 × 60 = 1500 seconds per Eitr.
    /// </summary>
    internal const double SecondsPerEitr = 25d * 60d;
    internal const string AuraStation = "blackforge";
    internal const int AuraStationLevel = 1;
    internal static string Resource(int kind) { return kind == WispRules.Variant ? null : WispRules.IsAura(kind) ? "Eitr" : "Resin"; }
    internal static string Name(int kind) { return WispRules.IsAura(kind) ? "refined Eitr" : "resin"; }
    internal static double Duration(int kind) { return WispRules.IsAura(kind) ? SecondsPerEitr : FuelState.SecondsPerResin; }
    internal static bool NeedsNearbyLight(int kind) { return kind == 0; }
    internal static FuelState Decode(string text, int kind) { return FuelState.Decode(text, Duration(kind)); }
    internal static string Instructions(int kind)
    { return !WispRules.IsAura(kind) ? "One resin lasts 10 minutes. Press L near another light to relight." : "One refined Eitr from your backpack slots lasts 25 minutes. Press L to relight anywhere."; }
}

internal static class LanternGlass
{
    /// <summary>
    /// Builds eight quads forming a ring that narrows from radius 0.052 at y -0.241 to 0.045 at y
    /// -0.141, all multiplied by scale.
    /// </summary>
    internal static void Build(float scale, out Vector3[] vertices, out Vector3[] normals, out Vector2[] uv, out int[] indices)
    {
        vertices = new Vector3[32]; normals = new Vector3[32]; uv = new Vector2[32]; indices = new int[48];
        for (int i = 0; i < 8; i++)
        {
            // Segments are π/4 wide and offset by half a step, so their edges fall at 22.5°, 67.5°
            // and so on. The normal points at the mid angle, tilted up 0.07 to follow the taper.
            double a0 = (i + .5) * Math.PI / 4, a1 = (i + 1.5) * Math.PI / 4, mid = (a0 + a1) * .5;
            // Each side uses 4 vertices and 6 indices: 8 × 4 = 32 and 8 × 6 = 48.
            int v = i * 4, t = i * 6;
            vertices[v] = Point(a0, .052f, -.241f, scale); vertices[v + 1] = Point(a0, .045f, -.141f, scale);
            vertices[v + 2] = Point(a1, .045f, -.141f, scale); vertices[v + 3] = Point(a1, .052f, -.241f, scale);
            Vector3 n = new Vector3((float)Math.Cos(mid), .07f, (float)Math.Sin(mid)); n.Normalize();
            for (int j = 0; j < 4; j++) normals[v + j] = n;
            uv[v] = new Vector2(0, 0); uv[v + 1] = new Vector2(0, 1); uv[v + 2] = new Vector2(1, 1); uv[v + 3] = new Vector2(1, 0);
            // Two triangles per side: (v, v+1, v+2) and (v, v+2, v+3).
            indices[t] = v; indices[t + 1] = v + 1; indices[t + 2] = v + 2; indices[t + 3] = v; indices[t + 4] = v + 2; indices[t + 5] = v + 3;
        }
    }
    private static Vector3 Point(double a, float radius, float y, float scale)
    { return new Vector3((float)Math.Cos(a) * radius, y, (float)Math.Sin(a) * radius) * scale; }
    internal static Material Material(Color tint)
    {
        Shader s = null;
        // Takes the first shader that exists and is supported, in this order; if none is, an
        // exception is thrown.
        foreach (string name in new[] { "Legacy Shaders/Transparent/Diffuse", "Standard", "Sprites/Default" })
        {
            Shader candidate = Shader.Find(name);
            if (candidate && candidate.isSupported) { s = candidate; break; }
        }
        if (!s) throw new InvalidOperationException("No supported clear-glass shader loaded.");
        // Queue 3000 is Unity's transparent queue, so the glass draws after opaque geometry.
        Material m = new Material(s); m.name = "OctoPack_Lantern_ClearGlass"; m.renderQueue = 3000;
        if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
        m.SetColor("_Color", tint);
        m.SetOverrideTag("RenderType", "Transparent");
        if (m.HasProperty("_Mode")) m.SetFloat("_Mode", 2);
        // Sprites/Default gets a One source blend; the others blend by source alpha.
        if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", s.name == "Sprites/Default" ? (int)UnityEngine.Rendering.BlendMode.One : (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
        if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
        // The Standard shader needs this keyword for its alpha blending to take effect.
        if (s.name == "Standard") m.EnableKeyword("_ALPHABLEND_ON");
        return m;
    }
}
