/*
 * Splits a lantern's frame rendering across two spare layers. The real mesh renderers move to a
 * visual layer, and double-sided copies of the housing meshes that only cast shadows go on a proxy
 * layer. The culling masks of every light, camera and reflection probe are rewritten through
 * ProxyMaskPolicy, and each one's original mask is saved the first time it is touched. A camera
 * pre-cull hook re-applies this once per frame; it is added with the first live proxy and removed
 * with the last, and Dispose puts back the layers and mask bits.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    /// <summary>Dedicated no-behaviour member type.</summary>
    internal sealed class LanternShadowProxyMember : MonoBehaviour {}

    internal sealed class LanternShadowProxy : IDisposable
    {
        /// <summary>
        /// All live proxies share the hook and mask table, and each one's layers count as occupied
        /// for later proxies.
        /// </summary>
        private static readonly List<LanternShadowProxy> live = new List<LanternShadowProxy>();
        /// <summary>
        /// Each component's culling mask as first seen by Apply; it is kept until the last proxy is
        /// disposed.
        /// </summary>
        private static readonly Dictionary<Component, int> masks = new Dictionary<Component, int>();
        /// <summary>
        /// Lets BeforeCamera run Synchronize at most once per frame, however many cameras render.
        /// </summary>
        private static int lastFrame = -1;
        private static readonly HashSet<int> loggedCameras = new HashSet<int>();
        private readonly Component owner;
        private readonly int visualLayer, proxyLayer;
        private int sourceMask;
        private GameObject root;
        /// <summary>
        /// Renderer objects mapped to their layer before reassignment, so Dispose can restore them.
        /// </summary>
        private readonly Dictionary<GameObject, int> originals = new Dictionary<GameObject, int>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        private bool disposed;
        /// <summary>
        /// Example: a visual layer of 30 and a proxy layer of 29 give bits 30 and 29 set.
        /// </summary>
        private int Bits { get { return (1 << visualLayer) | (1 << proxyLayer); } }

        private LanternShadowProxy(Component light, int visual, int proxy)
        { owner = light; visualLayer = visual; proxyLayer = proxy; }

        /// <summary>
        /// Returns null instead of throwing, leaving the real frame shadows in place when no proxy
        /// can be built.
        /// </summary>
        internal static LanternShadowProxy TryCreate(Transform mount, Component light, Vector3 center, float scale)
        {
            int occupied = 0;
            // Scan every instantiated GameObject, not only our tree.
            foreach (var transform in UnityEngine.Object.FindObjectsByType<Transform>(
                FindObjectsInactive.Include, FindObjectsSortMode.None))
                occupied |= 1 << transform.gameObject.layer;
            foreach (var other in live) occupied |= other.Bits;

            var candidates = new List<int>();
            // Scans from 30 down to 3, skipping 4 and 5, and keeps only layers that are unused and
            // unnamed. Example: if 30 and 29 are free, 30 becomes the visual layer and 29 the
            // proxy layer.
            for (int layer = 30; layer >= 3; layer--)
                if (layer != 4 && layer != 5 && (occupied & (1 << layer)) == 0 &&
                    string.IsNullOrEmpty(LayerMask.LayerToName(layer))) candidates.Add(layer);

            if (candidates.Count < 2)
            {
                LanternPlugin.Instance.LoggerInfo("Aura shadow proxy unavailable: found " +
                    candidates.Count + " unused unnamed layers across slots 3-30 (excluding built-in Water/UI); retaining real frame shadows.");
                return null;
            }

            var proxy = new LanternShadowProxy(light, candidates[0], candidates[1]);
            try
            {
                var renderers = mount.GetComponentsInChildren<MeshRenderer>(true);
                proxy.root = new GameObject("OctoPack_ShadowOnlyFrame");
                proxy.root.layer = candidates[1];
                proxy.root.transform.SetParent(mount, false);
                // Scales the proxy about center: a point p lands at center + scale·(p − center).
                // With scale 0.9 and center (0, 0.2, 0) the offset is (0, 0.02, 0).
                proxy.root.transform.localPosition = center * (1f - scale);
                proxy.root.transform.localScale = Vector3.one * scale;

                foreach (var renderer in renderers)
                {
                    var filter = renderer.GetComponent<MeshFilter>();
                    if (!filter || !filter.sharedMesh) continue;

                    // Objects with a collider or rigidbody keep their layer, because a
                    // GameObject's layer also drives its physics interactions.
                    bool hasCollider = false;
                    var components = renderer.GetComponents<Component>();
                    for (int i = 0; i < components.Length; i++)
                        if (components[i] && (components[i].GetType().Name.EndsWith("Collider") ||
                            components[i] is Rigidbody)) hasCollider = true;
                    if (hasCollider) continue;

                    // The original layer is saved and its bit added to sourceMask before the layer
                    // is overwritten.
                    proxy.originals[renderer.gameObject] = renderer.gameObject.layer;
                    proxy.sourceMask |= 1 << renderer.gameObject.layer;
                    renderer.gameObject.AddComponent<LanternShadowProxyMember>();

                    renderer.gameObject.layer = candidates[0];
                    // Only housing renderers get a shadow copy; the rest of the renderers just
                    // move to the visual layer.
                    if (renderer.GetComponent<LanternHousing>())
                    {
                        var shadowChild = new GameObject("ShadowOnly_" + renderer.name);
                        shadowChild.layer = candidates[1];
                        shadowChild.AddComponent<LanternShadowProxyMember>();
                        shadowChild.transform.SetParent(proxy.root.transform, false);

                        var mesh = UnityEngine.Object.Instantiate(filter.sharedMesh);
                        proxy.meshes.Add(mesh);
                        // The vertices are baked into mount space because the copy sits under the
                        // proxy root, which applies only the center-based scale and not the
                        // renderer's own transform.
                        var relative = mount.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
                        var vertices = mesh.vertices;
                        for (int i = 0; i < vertices.Length; i++) vertices[i] = relative.MultiplyPoint3x4(vertices[i]);
                        mesh.vertices = vertices;
                        // Each triangle is added again with its second and third indices swapped,
                        // so (0,1,2) also appears as (0,2,1). The copy therefore casts shadows
                        // from both faces.
                        for (int s = 0; s < mesh.subMeshCount; s++)
                        {
                            var triangles = mesh.GetTriangles(s);
                            var duplicated = new int[triangles.Length * 2];
                            Array.Copy(triangles, duplicated, triangles.Length);
                            for (int i = 0; i < triangles.Length; i += 3)
                            {
                                duplicated[triangles.Length + i] = triangles[i];
                                duplicated[triangles.Length + i + 1] = triangles[i + 2];
                                duplicated[triangles.Length + i + 2] = triangles[i + 1];
                            }
                            mesh.SetTriangles(duplicated, s);
                        }
                        mesh.RecalculateBounds();
                        shadowChild.AddComponent<MeshFilter>().sharedMesh = mesh;
                        var shadowRenderer = shadowChild.AddComponent<MeshRenderer>();
                        shadowRenderer.sharedMaterials = renderer.sharedMaterials;
                        shadowRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly;
                        shadowRenderer.receiveShadows = false;
                    }
                }
                // Throwing here sends control to the catch, where Dispose puts back every layer
                // that was already changed.
                if (proxy.meshes.Count == 0) throw new InvalidOperationException("No opaque cage meshes found");
                if (live.Count == 0) UnityEngine.Camera.onPreCull += BeforeCamera;
                live.Add(proxy);
                Synchronize();
                LanternPlugin.Instance.LoggerInfo("Aura shadow-only frame: scale=" + scale +
                    ", visual layer=" + candidates[0] + ", exclusive caster layer=" + candidates[1] +
                    ", meshes=" + proxy.meshes.Count);
                return proxy;
            }
            catch (Exception ex)
            {
                proxy.Dispose();
                LanternPlugin.Instance.LoggerInfo("Aura shadow proxy failed; restored actual frame: " + ex);
                return null;
            }
        }

        /// <summary>
        /// Runs before each camera culls, updating every target's mask before it is refreshed for
        /// this camera.
        /// </summary>
        private static void BeforeCamera(UnityEngine.Camera camera)
        {
            if (lastFrame != Time.frameCount) { lastFrame = Time.frameCount; Synchronize(); }
            Apply(camera, false);
            if (camera && loggedCameras.Add(camera.GetInstanceID()))
                LanternPlugin.Instance.LoggerInfo("Aura proxy camera shadow mask: " + camera.name + " mask=" +
                    camera.cullingMask + "; proxy retained for shadow rendering, mesh hidden by ShadowsOnly.");
        }

        /// <summary>
        /// Does nothing when no proxy is live, so callers need not check for one first.
        /// </summary>
        internal static void ApplyLight(Component light) { if (live.Count > 0) Apply(light, true); }

        internal static void Synchronize()
        {
            if (live.Count == 0) return;
            // The Light and ReflectionProbe types are resolved through LanternLight.EngineType and
            // filtered to Components before Apply.
            foreach (var item in UnityEngine.Object.FindObjectsByType(LanternLight.EngineType("Light"),
                FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (item as Component != null) Apply((Component)item, true);
            foreach (var camera in UnityEngine.Object.FindObjectsByType<UnityEngine.Camera>(
                FindObjectsInactive.Include, FindObjectsSortMode.None)) Apply(camera, false);
            foreach (var item in UnityEngine.Object.FindObjectsByType(
                LanternLight.EngineType("ReflectionProbe"), FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (item as Component != null) Apply((Component)item, false);
        }

        private static void Apply(Component target, bool isLight)
        {
            if (!target) return;
            int current = Convert.ToInt32(LanternLight.Get(target, "cullingMask"));
            int original;
            // The first mask seen becomes the stored original, and later calls compute from it
            // rather than from a mask this code has already changed.
            if (!masks.TryGetValue(target, out original)) { original = current; masks[target] = original; }
            // Every live proxy folds its bits in turn. The owner flag is set only for a proxy's
            // own light, and the last argument marks non-light targets.
            foreach (var proxy in live)
                current = ProxyMaskPolicy.Apply(current, original, 1 << proxy.visualLayer,
                    1 << proxy.proxyLayer, proxy.sourceMask, isLight && target == proxy.owner, !isLight);
            LanternLight.Set(target, "cullingMask", current);
        }

        public void Dispose()
        {
            // A second call returns at once.
            if (disposed) return; disposed = true;
            foreach (var pair in originals)
                if (pair.Key)
                {
                    // Only objects still on the visual layer are put back, so a layer changed
                    // elsewhere since then is left alone.
                    if (pair.Key.layer == visualLayer) pair.Key.layer = pair.Value;
                    var member = pair.Key.GetComponent<LanternShadowProxyMember>();
                    if (member) UnityEngine.Object.Destroy(member);
                }
            // Deactivating first stops rendering at once, since Destroy takes effect only at the
            // end of the frame.
            if (root) { root.SetActive(false); UnityEngine.Object.Destroy(root); }
            foreach (var mesh in meshes) if (mesh) UnityEngine.Object.Destroy(mesh);
            live.Remove(this);
            foreach (var pair in masks)
                if (pair.Key)
                {
                    int current = Convert.ToInt32(LanternLight.Get(pair.Key, "cullingMask"));
                    // Only this proxy's two bits are taken back from each saved original; the
                    // other bits keep their current values.
                    LanternLight.Set(pair.Key, "cullingMask", (current & ~Bits) | (pair.Value & Bits));
                }
            // When the last proxy goes, the hook and the saved masks are dropped; otherwise
            // Synchronize re-applies the remaining proxies.
            if (live.Count == 0)
            {
                UnityEngine.Camera.onPreCull -= BeforeCamera;
                masks.Clear(); loggedCameras.Clear();
            }
            else Synchronize();
        }
    }
}
