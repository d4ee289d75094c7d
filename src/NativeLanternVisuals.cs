/*
 * Builds the lantern flame by cloning a flame state from a candle prefab whose Fireplace takes
 * Resin as fuel. Prefabs are scanned in scene order, and the enabled, low and high state objects
 * are tried in turn; a state is skipped if it holds a ZNetView or has no flame renderer. In the
 * clone, behaviours, lights, audio and colliders are disabled, LOD is pinned to level 0, and
 * non-flame renderers are hidden. The clone is scaled from height and placed so the first particle
 * emitter sits at a fixed point, then returned inactive. A state that throws is destroyed and the
 * next one is tried; null means none worked.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    // Borrows the flame visual of a resin-fuelled candle piece for the lantern. The clone keeps
    // only its flame renderers, has its scripts, lights, audio and colliders switched off, and is
    // scaled and anchored on the flame's particle emitter.
    internal static class NativeLanternVisuals
    {
        /// <summary>
        /// Keeps the success message to a single log line for as long as the process runs.
        /// </summary>
        static bool loggedFlame;

        internal static GameObject CandleFlame(Transform parent, int layer, float height)
        {
            // Without a ZNetScene there are no prefabs to search, so null is returned.
            if (!ZNetScene.instance) return null;
            foreach (var prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab || prefab.name.IndexOf("candle", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var fireplace = prefab.GetComponent<Fireplace>();
                if (!fireplace || !fireplace.m_fuelItem || fireplace.m_fuelItem.gameObject.name != "Resin") continue;
                foreach (var state in new[] { fireplace.m_enabledObject, fireplace.m_enabledObjectLow, fireplace.m_enabledObjectHigh })
                {
                    // Null states, states holding a ZNetView and states without a flame renderer
                    // are all skipped.
                    if (!state || state.GetComponentInChildren<ZNetView>(true) || !HasFlame(state)) continue;
                    GameObject visual = null;
                    try
                    {
                        visual = UnityEngine.Object.Instantiate(state, parent, false);
                        foreach (var transform in visual.GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = layer;
                        foreach (var behaviour in visual.GetComponentsInChildren<MonoBehaviour>(true)) behaviour.enabled = false;
                        foreach (var component in visual.GetComponentsInChildren<Component>(true))
                        {
                            string type = component.GetType().FullName;
                            // Components are matched by full type name; the Collider suffix covers
                            // every collider type, and enabled is set through reflection.
                            if (type == "UnityEngine.Light" || type == "UnityEngine.AudioSource" || type.EndsWith("Collider", StringComparison.Ordinal))
                                component.GetType().GetProperty("enabled")?.SetValue(component, false, null);
                            if (type == "UnityEngine.ParticleSystem") FlameVisibility.Particle(component);
                            if (type == "UnityEngine.LODGroup")
                            {
                                // LOD 0 is forced before the group is disabled, so the
                                // highest-detail level stays displayed.
                                component.GetType().GetMethod("ForceLOD", new[] { typeof(int) })?.Invoke(component, new object[] { 0 });
                                component.GetType().GetProperty("enabled")?.SetValue(component, false, null);
                            }
                        }
                        visual.transform.localPosition = Vector3.zero;
                        visual.transform.localRotation = Quaternion.identity;
                        visual.transform.localScale = Vector3.one;
                        // Anchor on the first flame particle system's emitter position.
                        Vector3 mouth = Vector3.zero; bool anchored = false;
                        foreach (var renderer in visual.GetComponentsInChildren<Renderer>(true))
                        {
                            // Renderers that IsFlame rejects, such as smoke or sparks, are
                            // switched off.
                            renderer.enabled = IsFlame(renderer, visual.transform);
                            if (!renderer.enabled) continue;
                            FlameVisibility.Renderer(renderer);
                            // Only the first enabled particle renderer sets the anchor.
                            if (!anchored && renderer.GetType().Name == "ParticleSystemRenderer")
                            {
                                var system = renderer.GetComponent(AccessTools.TypeByName("UnityEngine.ParticleSystem"));
                                object shape = system?.GetType().GetProperty("shape")?.GetValue(system, null);
                                object position = shape?.GetType().GetProperty("position")?.GetValue(shape, null);
                                Vector3 source = position is Vector3 p ? p : Vector3.zero;
                                // The emitter shape position is local to the particle system; it
                                // is taken to world space and then into the clone's local space,
                                // and becomes the renderer's origin when unavailable.
                                mouth = visual.transform.InverseTransformPoint(renderer.transform.TransformPoint(source));
                                anchored = true;
                            }
                        }
                        visual.name = "OctoPack_ResinCandleFlame";
                        // A height equal to the divisor gives scale 1, a clone scale of .216 and a
                        // position of (.001, -.199, 0) minus mouth × .216, which puts the emitter
                        // exactly at that point.
                        float scale = height / .274216f;
                        float nativeScale = .216f * scale;
                        visual.transform.localScale = Vector3.one * nativeScale;
                        visual.transform.localPosition = new Vector3(.001f, -.199f, 0) * scale - mouth * nativeScale;
                        // The clone is returned inactive.
                        visual.SetActive(false);
                        if (!loggedFlame)
                        {
                            loggedFlame = true;
                            LanternPlugin.Instance.LoggerInfo($"Lantern flame resolved from resin candle: {prefab.name} / {state.name}; native visual lights disabled.");
                        }
                        return visual;
                    }
                    catch (Exception error)
                    {
                        // Only this clone is discarded; the loop then moves on to the next state
                        // or prefab.
                        if (visual) UnityEngine.Object.Destroy(visual);
                        LanternPlugin.Instance.LoggerInfo("Resin candle visual unavailable; retaining custom flame: " + error.Message);
                    }
                }
            }
            return null;
        }

        static bool HasFlame(GameObject state)
        {
            foreach (var renderer in state.GetComponentsInChildren<Renderer>(true)) if (IsFlame(renderer, state.transform)) return true;
            return false;
        }

        /// <summary>
        /// Walks from the renderer up to root: a name containing smoke, spark or ember rejects it,
        /// and flame or fire marks it as a flame. Particle renderers count as flames unless
        /// rejected, so a mesh under an object named fire counts while a particle system under
        /// smoke does not.
        /// </summary>
        static bool IsFlame(Renderer renderer, Transform root)
        {
            bool particle = renderer.GetType().Name == "ParticleSystemRenderer";
            for (var current = renderer.transform; current; current = current.parent)
            {
                string path = current.name.ToLowerInvariant();
                if (path.Contains("smoke") || path.Contains("spark") || path.Contains("ember")) return false;
                if (path.Contains("flame") || path.Contains("fire")) particle = true;
                // Stopping at root keeps names of the clone's parents from affecting the result.
                if (current == root) break;
            }
            return particle;
        }
    }
}
