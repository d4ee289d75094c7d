/*
 * Creates and drives a realtime point light under a given transform, with an optional reflection
 * probe, a wearer-only fill light, a shadow proxy and wisp mist, and sets every Unity light and
 * probe property by name through reflection. An instance is built either for a player wearer,
 * whose variant is looked up on each access, or for a portable lantern with a fixed variant. Each
 * Tick call recomputes flicker, brightness and range, rewrites only the shadow, cookie and range
 * settings that changed, and lets UpdateWearerFilter swap culling masks and the fill light.
 * Dispose tears all of it down. LanternMaterial turns a source material into a plain opaque copy.
 * The resolved engine types and the fallback material are static caches shared by every instance.
 */
using System;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace OctoPack_addon_Lantern;

/// <summary>
/// Owns the lamp GameObject and every component added to it; Dispose destroys the lamp, which also
/// removes the wearer fill light parented beneath it.
/// </summary>
internal sealed class LanternLight : IDisposable {
    LanternShadowProxy? shadowProxy;
    readonly bool standardLantern;
    readonly Player? wearer;
    /// <summary>
    /// A negative value means wearer mode, where the variant and aura radius come from the wearer;
    /// zero or more fixes the variant for a portable lantern.
    /// </summary>
    readonly int portableVariant;
    readonly bool portableArm;
    readonly float modelHeight;
    WearerLightFilter? filter;
    Component? wearerLight;
    /// <summary>
    /// Set after a failed filter creation so TryCreate is not retried every tick; it is cleared
    /// only once filtering stops being wanted.
    /// </summary>
    bool filterUnavailable;
    readonly bool isWisp;
    WispMistField? mist;
    readonly GameObject lamp;
    readonly Component light;
    readonly Component? probe;
    readonly bool local;
    float nextProbe;
    bool wasLit;
    float brightness;
    bool lastShadows;
    bool configured;
    bool loggedShadowState;
    static Type? lightType;
    static Type? probeType;
    /// <summary>
    /// -1 means no probe render has been issued yet, so the first render does not wait on
    /// IsFinishedRendering.
    /// </summary>
    int renderId = -1;
    /// <summary>
    /// A random per-instance offset keeps several lanterns from flickering in step.
    /// </summary>
    readonly float flickerPhase = UnityEngine.Random.Range(0f, 10f);
    /// <summary>
    /// NaN never equals anything, so the first comparison in Tick differs even before the
    /// configured flag is considered.
    /// </summary>
    float lastCookieStrength = float.NaN;
    float lastRange = float.NaN;
    float lastShadowStrength = float.NaN;

    /// <summary>
    /// A height of zero or less falls back to the plugin-wide effective height.
    /// </summary>
    float ModelHeight => modelHeight > 0f ? modelHeight : LanternPlugin.Instance.EffectiveHeight;

    int Variant => portableVariant < 0 ? LanternVariants.For(wearer) : portableVariant;

    float AuraRadius {
        get {
            // Wearer lanterns ask the aura for the wearer's radius; portables use the arm range
            // when portableArm is set, otherwise the normal range.
            if (portableVariant < 0) return LanternAura.Radius(wearer);
            return portableArm ? LanternAura.ArmRange.Value : LanternAura.Range.Value;
        }
    }

    /// <summary>
    /// Searches every loaded assembly for UnityEngine.&lt;name&gt;, then tries the LightModule
    /// assembly by name with throwOnError true, so an unresolvable type throws rather than
    /// returning null.
    /// </summary>
    internal static Type EngineType(string name) {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies()) {
            var type = assembly.GetType("UnityEngine." + name, false);
            if (type != null) return type;
        }
        return Type.GetType("UnityEngine." + name + ", UnityEngine.LightModule", true);
    }

    /// <summary>
    /// Returns null when the runtime type has no property of that name.
    /// </summary>
    internal static object? Get(object o, string name) => RuntimeMembers.Property(o.GetType(), name)?.GetValue(o, null);

    /// <summary>
    /// Quietly does nothing for a null target, a destroyed Unity object (its implicit bool is
    /// false), or a missing or read-only property. A string aimed at an enum property is converted
    /// first, so calls can pass names such as "Point".
    /// </summary>
    internal static void Set(object? o, string name, object? value) {
        if (o == null) return;
        if (o is Object unityObject && !unityObject) return;
        PropertyInfo? property = RuntimeMembers.Property(o.GetType(), name);
        if (property == null || !property.CanWrite) return;
        if (property.PropertyType.IsEnum && value is string text) value = RuntimeMembers.EnumValue(property.PropertyType, text);
        property.SetValue(o, value, null);
    }

    internal LanternLight(Transform parent, bool local, Player wearer) : this(parent, local, wearer, -1, false, 0f) { }

    internal LanternLight(Transform parent, int variant, bool arm, float height = 0f) : this(parent, false, null, variant, arm, height) { }

    /// <summary>
    /// The fields must be assigned before Variant is read, because Variant depends on
    /// portableVariant and wearer.
    /// </summary>
    LanternLight(Transform parent, bool local, Player? wearer, int portableVariant, bool portableArm, float height) {
        modelHeight = height;
        this.local = local;
        this.wearer = wearer;
        this.portableVariant = portableVariant;
        this.portableArm = portableArm;
        standardLantern = Variant == 0;
        isWisp = Variant == WispRules.Variant;
        lamp = new GameObject("OctoPack_LanternLight");
        lamp.transform.SetParent(parent, false);
        lamp.transform.localPosition = LanternVariants.EmitterOffset(Variant, ModelHeight);
        lightType ??= EngineType("Light");
        light = lamp.AddComponent(lightType);
        Set(light, "type", "Point");
        Set(light, "renderMode", "ForcePixel");
        Set(light, "lightmapBakeType", "Realtime");
        Set(light, "color", new Color(1f, 0.68f, 0.3f));
        Set(light, "shadowBias", 0.001f);
        Set(light, "shadowNormalBias", 0f);
        Set(light, "shadowNearPlane", 0.01f);
        Set(light, "shadowResolution", "VeryHigh");
        Set(light, "cullingMask", -1);
        // The light starts disabled; only Tick turns it on.
        Set(light, "enabled", false);
        Set(light, "cookie", null);
        // The standard lantern replaces the generic shadow defaults with a larger bias and a
        // medium shadow map.
        if (standardLantern) {
            Set(light, "shadowBias", 0.002f);
            Set(light, "shadowNormalBias", 0.01f);
            Set(light, "shadowNearPlane", 0.005f);
            Set(light, "shadowResolution", "Medium");
        }
        // A shadow proxy is tried only for aura variants. Its presence later stops wearer
        // filtering in UpdateWearerFilter.
        if (!standardLantern && !isWisp && LanternPlugin.Instance.AuraShadowProxy.Value)
            shadowProxy = LanternShadowProxy.TryCreate(parent, light, lamp.transform.localPosition, LanternPlugin.Instance.AuraShadowProxyScale.Value);
        if (isWisp) mist = new WispMistField(WispVisual.MistTemplate());
        // Only the local player's lantern gets a probe, and only if reflections were enabled at
        // construction. Tick still checks the setting before rendering.
        if (local && LanternPlugin.Instance.Reflections.Value) {
            probeType ??= EngineType("ReflectionProbe");
            probe = lamp.AddComponent(probeType);
            Set(probe, "mode", "Realtime");
            Set(probe, "refreshMode", "ViaScripting");
            Set(probe, "timeSlicingMode", "IndividualFaces");
            Set(probe, "resolution", Resolution(LanternPlugin.Instance.ProbeResolution.Value));
            Set(probe, "nearClipPlane", 0.1f);
            Set(probe, "farClipPlane", 30f);
            Set(probe, "intensity", 1f);
            Set(probe, "importance", 2);
            Set(probe, "blendDistance", 2f);
            Set(probe, "boxProjection", false);
            Set(probe, "renderDynamicObjects", true);
            Set(probe, "cullingMask", -1);
            Set(probe, "enabled", false);
        }
    }

    /// <summary>
    /// Snaps a requested size to 64, 128 or 256: 50 gives 64, 100 gives 128, and 300 gives 256.
    /// </summary>
    internal static int Resolution(int requested) {
        if (requested <= 64) return 64;
        return requested <= 128 ? 128 : 256;
    }

    internal void Tick(bool lit, bool active) {
        var plugin = LanternPlugin.Instance;
        // The product of three sinusoids at unrelated rates stays within [-1, 1], so with
        // FlickerAmount 0.1 the factor wanders between 0.9 and 1.1. It stays at 1 when flicker is
        // off or reduced flashing is requested.
        float phase = flickerPhase + Time.time * plugin.FlickerSpeed.Value;
        float flicker = plugin.Flicker.Value && !Settings.ReduceFlashingLights
            ? 1f + Mathf.Sin(phase) * Mathf.Sin(phase * 0.56436f) * Mathf.Cos(phase * 0.758348f) * plugin.FlickerAmount.Value
            : 1f;
        // Wisps discard that flicker, move the emitter each tick, and keep mist active only while
        // active and either portable or carried by a living wearer who is not teleporting.
        if (isWisp) {
            flicker = WispRules.Pulse(Time.time, Settings.ReduceFlashingLights);
            lamp.transform.localPosition = WispVisual.Position(ModelHeight);
            mist!.Tick(lamp.transform.position, active && (portableVariant >= 0 || (wearer && !wearer!.IsDead() && !wearer.IsTeleporting())));
        }
        int variant = Variant;
        // Wisps use a fixed range, aura variants (above 0) use the aura radius, and the standard
        // lantern uses the plugin range.
        float range = isWisp ? WispRules.LightRange : variant > 0 ? AuraRadius : plugin.Range.Value;
        // Colour is rewritten every tick because a wearer's variant can change between ticks.
        // Colors is indexed by variant, and the fill light's Set is a no-op until that light
        // exists.
        Set(light, "color", LanternVariants.Colors[variant]);
        Set(wearerLight, "color", LanternVariants.Colors[variant]);
        brightness = isWisp
            ? WispRules.Brightness(plugin.Intensity.Value, plugin.WispBrightness.Value, Time.time, Settings.ReduceFlashingLights)
            : plugin.Intensity.Value * plugin.CastLightMultiplier.Value * flicker;
        UpdateWearerFilter(lit);
        LanternShadowProxy.ApplyLight(light);
        float shadowStrength = plugin.LanternShadowStrength[variant].Value;
        // The configured flag forces the first write; after that, shadow strength is only
        // rewritten when its setting changes.
        if (!configured || lastShadowStrength != shadowStrength) {
            lastShadowStrength = shadowStrength;
            Set(light, "shadowStrength", lastShadowStrength);
        }
        // Only the standard lantern uses a housing cookie. It is rebuilt when the strength or the
        // shadows toggle changes, and removed when shadows are off.
        if (standardLantern && (!configured || lastCookieStrength != plugin.HousingShadowStrength.Value || lastShadows != plugin.Shadows.Value)) {
            lastCookieStrength = plugin.HousingShadowStrength.Value;
            Set(light, "cookie", plugin.Shadows.Value ? HousingCookie.Get(lastCookieStrength, 0) : null);
        }
        if (!configured || lastShadows != plugin.Shadows.Value) {
            lastShadows = plugin.Shadows.Value;
            Set(light, "shadows", lastShadows ? "Soft" : "None");
        }
        // A change of range also resizes the probe box to the light's diameter: a range of 10
        // gives a size of 20.
        if (!configured || lastRange != range) {
            lastRange = range;
            Set(light, "range", lastRange);
            if (probe) Set(probe, "size", Vector3.one * (lastRange * 2f));
        }
        Set(light, "intensity", brightness);
        Set(light, "enabled", lit);
        configured = true;
        // Logs the effective shadow settings, read back from the light itself, once per instance
        // on its first lit tick.
        if (lit && local && !loggedShadowState) {
            loggedShadowState = true;
            plugin.LoggerInfo("Lantern light diagnostics: variant=" + variant + ", local center=" + lamp.transform.localPosition + ", world center=" + lamp.transform.position + ", scale=" + lamp.transform.lossyScale + ", shadow near readback=" + Get(light, "shadowNearPlane") + ", shadows=" + Get(light, "shadows") + ", bias=" + Get(light, "shadowBias") + ", normal bias=" + Get(light, "shadowNormalBias") + ", mask=" + Get(light, "cullingMask"));
        }
        if (probe) {
            bool reflect = lit && local && plugin.Reflections.Value;
            Set(probe, "enabled", reflect);
            // Renders right after the light becomes lit, or once ProbeInterval has elapsed since
            // the last issued render.
            if (reflect && (!wasLit || Time.realtimeSinceStartup >= nextProbe)) {
                var probeClass = probe!.GetType();
                MethodInfo? finished = probeClass.GetMethod("IsFinishedRendering", new[] { typeof(int) });
                // A new render is issued only when none has been issued yet, the completion check
                // cannot be found, or the previous render has finished. Otherwise the attempt
                // repeats on later ticks.
                if (renderId < 0 || finished == null || (bool)finished.Invoke(probe, new object[] { renderId })) {
                    MethodInfo? render = probeClass.GetMethod("RenderProbe", Type.EmptyTypes);
                    if (render != null) {
                        renderId = (int)render.Invoke(probe, null);
                    } else {
                        // If there is no parameterless RenderProbe, the first one-parameter
                        // overload is called with a null argument.
                        foreach (var method in probeClass.GetMethods()) {
                            if (method.Name == "RenderProbe" && method.GetParameters().Length == 1) {
                                renderId = (int)method.Invoke(probe, new object?[1]);
                                break;
                            }
                        }
                    }
                    // The interval restarts only when a render was actually attempted.
                    nextProbe = Time.realtimeSinceStartup + plugin.ProbeInterval.Value;
                }
            }
        }
        // Remembered so that the next off-to-on change triggers an immediate probe render.
        wasLit = lit;
    }

    void UpdateWearerFilter(bool lit) {
        var plugin = LanternPlugin.Instance;
        // Filtering needs a wearer, no shadow proxy, AllShadowLayers off, a lit light, shadows on
        // and ExcludeWearerShadows on. If any of these fails, the filter is dropped and the full
        // culling mask restored.
        bool wanted = wearer && shadowProxy == null && !plugin.AllShadowLayers.Value && lit && plugin.Shadows.Value && plugin.ExcludeWearerShadows.Value;
        if (!wanted) {
            filter?.Dispose();
            filter = null;
            filterUnavailable = false;
            Set(light, "cullingMask", -1);
            Set(wearerLight, "enabled", false);
            return;
        }
        // Creation is attempted once. A null result or an exception latches filterUnavailable and
        // leaves normal shadows in place.
        if (filter == null && !filterUnavailable) {
            try {
                filter = WearerLightFilter.TryCreate(wearer);
                filterUnavailable = filter == null;
            } catch (Exception ex) {
                filter?.Dispose();
                filter = null;
                filterUnavailable = true;
                plugin.LoggerInfo("Wearer filtering unavailable; normal lantern shadows retained: " + ex);
            }
        }
        if (filter == null) return;
        try {
            // A failure while ticking also disposes the filter, latches unavailability and
            // restores the full mask, so a broken filter is never left half-applied.
            filter.Tick();
        } catch (Exception ex) {
            filter.Dispose();
            filter = null;
            filterUnavailable = true;
            Set(light, "cullingMask", -1);
            Set(wearerLight, "enabled", false);
            plugin.LoggerInfo("Wearer filtering stopped; normal lantern shadows restored: " + ex);
            return;
        }
        // The main light takes the mask WearerMaskPolicy derives from the filter bit, while the
        // fill light below is limited to that bit alone.
        Set(light, "cullingMask", WearerMaskPolicy.World(filter.Bit));
        // A multiplier of zero or less keeps the filter's mask but gives the wearer no fill light.
        if (plugin.WearerFillMultiplier.Value <= 0f) {
            Set(wearerLight, "enabled", false);
            return;
        }
        // The fill light is created lazily as a shadowless child of the lamp, so destroying the
        // lamp removes it too.
        if (!wearerLight) {
            var fill = new GameObject("OctoPack_LanternWearerLight");
            fill.transform.SetParent(lamp.transform, false);
            wearerLight = fill.AddComponent(lightType);
            Set(wearerLight, "type", "Point");
            Set(wearerLight, "renderMode", "ForcePixel");
            Set(wearerLight, "lightmapBakeType", "Realtime");
            Set(wearerLight, "color", new Color(1f, 0.68f, 0.3f));
            Set(wearerLight, "shadows", "None");
        }
        Set(wearerLight, "cullingMask", filter.Bit);
        // The range is worked out from the wearer's current variant, matching the main light's
        // choice for wearers.
        Set(wearerLight, "range", isWisp ? WispRules.LightRange : LanternVariants.For(wearer) > 0 ? LanternAura.Radius(wearer) : plugin.Range.Value);
        // Uses the brightness computed earlier in the same Tick, scaled by the fill multiplier.
        Set(wearerLight, "intensity", brightness * plugin.WearerFillMultiplier.Value);
        Set(wearerLight, "enabled", true);
    }

    /// <summary>
    /// Scans every Light object and returns true for the first one that is active, lies outside the
    /// local player's LanternRig, is enabled, has intensity above 0.01 and a positive range, is
    /// Point or Spot, and lies within range. A range of 5 compares squared distance against 25.
    /// </summary>
    internal static bool NearLight(Vector3 position, float range) {
        lightType ??= EngineType("Light");
        LanternRig? rig = Player.m_localPlayer ? Player.m_localPlayer.GetComponent<LanternRig>() : null;
        foreach (Object found in Object.FindObjectsByType(lightType, FindObjectsSortMode.None)) {
            var component = found as Component;
            if (!component || !component!.gameObject.activeInHierarchy) continue;
            if (rig && rig!.Contains(component.transform)) continue;
            if (!(bool)Get(component, "enabled")! || Convert.ToSingle(Get(component, "intensity")) <= 0.01f || Convert.ToSingle(Get(component, "range")) <= 0f) continue;
            string type = Get(component, "type")!.ToString();
            if (type != "Point" && type != "Spot") continue;
            if ((component.transform.position - position).sqrMagnitude <= range * range) return true;
        }
        return false;
    }

    /// <summary>
    /// Releases mist, proxy and filter first, then disables the light and probe before destroying
    /// the lamp, since Destroy takes effect later.
    /// </summary>
    public void Dispose() {
        mist?.Dispose();
        mist = null;
        shadowProxy?.Dispose();
        shadowProxy = null;
        filter?.Dispose();
        filter = null;
        if (lamp) {
            Set(light, "enabled", false);
            Set(probe, "enabled", false);
            Object.Destroy(lamp);
        }
    }
}

/// <summary>
/// Produces opaque material copies for lantern models and caches one fallback material across
/// calls.
/// </summary>
internal static class LanternMaterial {
    static Material? fallback;

    /// <summary>
    /// Counts as usable when a material and its shader exist, its render queue is below 2500, and
    /// it has _MainTex.
    /// </summary>
    static bool Usable(Material? material) =>
        material && material!.shader && material.renderQueue < 2500 && material.HasProperty("_MainTex");

    /// <summary>
    /// Copies the source when usable. Otherwise it copies a cached or newly found loaded material
    /// that uses the Standard shader, and failing that builds one from Shader.Find("Standard"). It
    /// throws when none is available, so the caller can retry later.
    /// </summary>
    internal static Material Opaque(Material source, string name) {
        Material material;
        if (Usable(source)) {
            material = new Material(source);
        } else {
            if (!Usable(fallback)) {
                foreach (var candidate in Resources.FindObjectsOfTypeAll<Material>()) {
                    if (Usable(candidate) && candidate.shader.name == "Standard") {
                        fallback = candidate;
                        break;
                    }
                }
            }
            if (Usable(fallback)) {
                material = new Material(fallback);
            } else {
                var shader = Shader.Find("Standard");
                if (!shader || !shader.isSupported) throw new InvalidOperationException("No loaded opaque lantern material available; will retry.");
                material = new Material(shader);
            }
        }
        material.name = name;
        // Queue 2000, an Opaque tag, disabled alpha, normal and emission keywords, cleared
        // textures, white colour, black emission and one-zero blending with depth writes together
        // force a plain untextured opaque look.
        material.renderQueue = 2000;
        material.SetOverrideTag("RenderType", "Opaque");
        foreach (var keyword in new[] { "_ALPHATEST_ON", "_ALPHABLEND_ON", "_ALPHAPREMULTIPLY_ON", "_NORMALMAP", "_METALLICGLOSSMAP", "_PARALLAXMAP", "_EMISSION" })
            material.DisableKeyword(keyword);
        foreach (var texture in new[] { "_MainTex", "_BumpMap", "_MetallicGlossMap", "_MetalGlossMap", "_MetalTex", "_EmissionMap", "_OcclusionMap", "_ParallaxMap" })
            if (material.HasProperty(texture)) material.SetTexture(texture, null);
        if (material.HasProperty("_MainTex")) {
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
        }
        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
        if (material.HasProperty("_EmissionColor")) material.SetColor("_EmissionColor", Color.black);
        Float(material, "_Mode", 0f);
        Float(material, "_Metallic", 0f);
        Float(material, "_Glossiness", 0f);
        Integer(material, "_SrcBlend", 1);
        Integer(material, "_DstBlend", 0);
        Integer(material, "_ZWrite", 1);
        return material;
    }

    /// <summary>
    /// Like Integer below, it skips properties the shader lacks, so the same calls work across
    /// shaders.
    /// </summary>
    static void Float(Material material, string name, float value) {
        if (material.HasProperty(name)) material.SetFloat(name, value);
    }

    static void Integer(Material material, string name, int value) {
        if (material.HasProperty(name)) material.SetInt(name, value);
    }
}

internal sealed class LanternHousing : MonoBehaviour {
}
