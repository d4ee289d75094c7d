/*
 * Builds a lantern arm onto the backpack and makes it sway. ArmRig copies the pack mesh into a
 * PackSkin and asks ArmGeometry for wood, iron, leather and thread surfaces shaped against that
 * skin. Each surface becomes a mesh in a hierarchy hung from the BackpackSpring transform.
 * LateUpdate calls Ensure every frame, so the arm is shown, hidden or rebuilt as the enabled flag,
 * equipment, ground settings or plugin revision change. ArmTextures draws tiling 32-pixel colour
 * and normal maps for wood and iron, and ArmMotion turns pivot acceleration and turn rate into the
 * swing of the flexing part.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using OctoPack_addon_Lantern;

namespace OctoPack_addon_LanternArm
{
    [DefaultExecutionOrder(3150)]
    internal sealed class ArmRig : MonoBehaviour
    {
        /// <summary>
        /// Geometry is rebuilt whenever this differs from the wanted revision. -1 forces a rebuild;
        /// int.MinValue marks geometry built from ground settings.
        /// </summary>
        private int revision = -1;
        private readonly ArmMotion motion = new ArmMotion();
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly List<Material> materials = new List<Material>();
        private readonly List<Texture2D> textures = new List<Texture2D>();
        private readonly List<GameObject> parts = new List<GameObject>();
        private readonly List<Renderer> renderers = new List<Renderer>();
        private PackSkin skin;
        private Player wearer;
        private bool portable;
        private bool portableEquipped;
        /// <summary>
        /// When set, these values replace the plugin config values for geometry, and LateUpdate
        /// keeps the arm still.
        /// </summary>
        private PortableContacts.GroundSettings ground;
        /// <summary>
        /// Hierarchy is model (fixed to the spring), then moving (rotated by sway at the pivot),
        /// then anchor (the hook point).
        /// </summary>
        private Transform model, anchor, moving;
        /// <summary>
        /// Realtime before which Ensure does nothing, set ten seconds ahead after a build error.
        /// </summary>
        private float retry;
        private LODGroup lod;
        /// <summary>
        /// Pivot in model space. Flexing meshes are shifted by minus this so that moving, placed at
        /// the pivot, rotates them about it.
        /// </summary>
        private Vector3 pivot;
        private Vector3 previousPosition;
        private Vector3 previousVelocity;
        private Vector3 previousForward;
        private Vector3 smoothedAcceleration;
        private bool motionReady;

        private void Awake()
        {
            wearer = GetComponentInParent<Player>();
        }

        /// <summary>
        /// Null while the arm is missing or hidden, so callers never hang things on an invisible
        /// hook.
        /// </summary>
        internal Transform Anchor => model && model.gameObject.activeInHierarchy ? anchor : null;

        internal void SetPortable(bool equipped, PortableContacts.GroundSettings saved = null)
        {
            // Settings count as changed unless both are the same object or all five arm values
            // match. Only a real change forces a rebuild and resets the sway history.
            if (ground != saved && !(ground != null && saved != null &&
                ground.ArmHeight == saved.ArmHeight && ground.ArmReach == saved.ArmReach &&
                ground.ArmSide == saved.ArmSide && ground.ArmLift == saved.ArmLift &&
                ground.ArmOffset == saved.ArmOffset))
            {
                revision = -1;
                motionReady = false; // The settings, not ownership, define the geometry.
            }

            ground = saved;
            portable = true;
            portableEquipped = equipped;
            Ensure();
        }

        internal void Ensure()
        {
            Plugin plugin = Plugin.Instance;
            // Skips all work during the back-off window after a failure.
            if (!plugin || Time.realtimeSinceStartup < retry) return;
            // A portable rig needs to be equipped and not have the arm switched off in its ground
            // settings. Otherwise the wearer must have the arm equipped.
            if (!plugin.Enabled.Value || !(portable ? portableEquipped && (ground == null || ground.Arm) : ArmItems.EquippedFor(wearer)))
            {
                if (model) model.gameObject.SetActive(false);
                return;
            }
            try
            {
                // Builds the hierarchy and materials once. Later calls only rebuild meshes.
                if (!model)
                {
                    Transform back = null;
                    foreach (Transform t in GetComponentsInChildren<Transform>(true))
                        if (t.name == "BackpackSpring") { back = t; break; }
                    Material packMaterial = Plugin.PackMaterial();
                    Mesh packMesh = Plugin.PackMesh();
                    // Without the spring bone or the pack's material and mesh, nothing is built
                    // and the next call tries again.
                    if (!back || !packMaterial || !packMesh) return;
                    // Copies positions and UVs into Point arrays, with u and v in X and Y and Z
                    // set to 0, for PackSkin to search.
                    Vector3[] vertices = packMesh.vertices;
                    Vector2[] uvs = packMesh.uv;
                    Point[] p = new Point[vertices.Length];
                    Point[] uv = new Point[vertices.Length];
                    for (int i = 0; i < vertices.Length; i++)
                    {
                        p[i] = new Point(vertices[i].x, vertices[i].y, vertices[i].z);
                        uv[i] = new Point(uvs[i].x, uvs[i].y, 0f);
                    }
                    skin = new PackSkin(p, uv, packMesh.triangles);
                    model = new GameObject("OctoPack_LanternArm").transform;
                    model.SetParent(back, false);
                    // The base offset is moved by the configured offset. With a zero offset the
                    // model sits at (0, -0.45, -0.105) under the spring.
                    model.localPosition = -new Vector3(0f, 0.45f, 0.105f) + (ground?.ArmOffset ?? plugin.Offset.Value);
                    model.gameObject.layer = gameObject.layer;
                    moving = new GameObject("OctoPack_LanternArmFlex").transform;
                    moving.SetParent(model, false);
                    moving.gameObject.layer = gameObject.layer;
                    anchor = new GameObject("OctoPack_LanternArmHook").transform;
                    anchor.SetParent(moving, false);
                    anchor.gameObject.layer = gameObject.layer;

                    // List order gives the indices that Add uses: 0 wood, 1 iron, 2 pack leather,
                    // 3 stitches.
                    materials.Add(Material(packMaterial, "Wood", new Color(.39f, .22f, .10f), 0));
                    materials.Add(Material(packMaterial, "Iron", new Color(.23f, .25f, .26f), .65f));
                    // A plain copy keeps the pack's own texture, so the sleeve UVs from the skin
                    // line up with the pack.
                    Material packLeather = new Material(packMaterial); packLeather.name = "OctoPack_LanternArm_PackLeather"; materials.Add(packLeather);
                    materials.Add(Material(packMaterial, "LinenStitches", new Color(.63f, .49f, .29f), 0));
                    revision = -1;
                }
                model.gameObject.SetActive(true);
                // Ground geometry depends only on its settings, so it uses a fixed key. Config
                // geometry follows the plugin revision.
                int nextRevision = ground == null ? plugin.Revision : int.MinValue;
                if (revision == nextRevision) return;
                Vector3 offset = ground?.ArmOffset ?? plugin.Offset.Value;
                ClearParts();
                // The surface callback moves arm-space y and z by the offset into pack space, then
                // moves the sampled pack-surface X back. This keeps the post and sleeve against
                // the pack's skin.
                ArmGeometry g = ArmGeometry.Build(ground?.ArmHeight ?? plugin.Height.Value, ground?.ArmReach ?? plugin.Reach.Value, ground?.ArmSide ?? plugin.Side.Value, ground?.ArmLift ?? plugin.LoopLift.Value, (y, z) => skin.Sample(y + offset.y, z + offset.z).X - offset.x);
                // Set again because the offset may have changed since the model was first created.
                model.localPosition = -new Vector3(0f, 0.45f, 0.105f) + (ground?.ArmOffset ?? plugin.Offset.Value);
                pivot = new Vector3(g.Pivot.X, g.Pivot.Y, g.Pivot.Z);
                moving.localPosition = pivot; moving.localRotation = Quaternion.identity;
                Add("WoodPost", g.Wood, 0, true); Add("PostInSleeve", g.BaseWood, 0, false); Add("IronArmAndHook", g.Iron, 1, true);
                Add("SewnLeatherSleeve", g.Leather, 2, false); Add("SleeveStitches", g.Thread, 3, false);
                // The hook is stored relative to the pivot because anchor is a child of moving.
                anchor.localPosition = new Vector3(g.Hinge.X, g.Hinge.Y, g.Hinge.Z) - pivot;
                // New geometry makes the old motion history invalid.
                motion.Reset(); motionReady = false;
                revision = nextRevision;
                // Must follow Add, because it registers the renderers just created.
                AttachLOD();
            }
            catch (Exception error) { Shutdown(); retry = Time.realtimeSinceStartup + 10f; plugin.Warn(error); }
        }

        /// <summary>
        /// Creates a copy of the pack material with a generated 32x32 point-filtered albedo. Wood
        /// and iron get procedural colour and a normal map, and other names get a flat colour. The
        /// source's normal and metallic maps are removed first.
        /// </summary>
        private Material Material(Material source, string name, Color color, float metallic)
        {
            var texture = new Texture2D(ArmTextures.Size, ArmTextures.Size, TextureFormat.RGBA32, false)
            { name = "LanternArm_" + name, filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
            var pixels = new Color[ArmTextures.Size * ArmTextures.Size];
            for (int y = 0; y < ArmTextures.Size; y++) for (int x = 0; x < ArmTextures.Size; x++)
            {
                // Wood and iron use ArmTextures.Color, with iron chosen by metallic being above
                // zero. Stitches use the flat colour argument.
                Point c = name == "Wood" || metallic > 0f ? ArmTextures.Color(metallic > 0f, x, y) : new Point(color.r, color.g, color.b);
                pixels[y * ArmTextures.Size + x] = new Color(c.X, c.Y, c.Z, 1f);
            }
            // Apply with true makes the texture non-readable after upload. Every texture is
            // tracked so that Shutdown can destroy it.
            texture.SetPixels(pixels); texture.Apply(false, true); textures.Add(texture);
            var material = new Material(source)
            {
                name = "OctoPack_LanternArm_" + name
            };
            material.SetTexture("_MainTex", texture);
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", metallic);
            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", metallic > 0f ? .28f : .10f);
            foreach (string property in new[] { "_BumpMap", "_NormalMap", "_MetallicGlossMap", "_MetalGlossMap", "_MetalTex" })
                if (material.HasProperty(property)) material.SetTexture(property, null);
            material.DisableKeyword("_NORMALMAP"); material.DisableKeyword("_METALLICGLOSSMAP");
            if (name == "Wood" || metallic > 0f)
            {
                // The final argument creates the normal map in linear colour space.
                var normal = new Texture2D(ArmTextures.Size, ArmTextures.Size, TextureFormat.RGBA32, false, true)
                { name = "LanternArm_" + name + "_Normal", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat };
                var normalPixels = new Color[ArmTextures.Size * ArmTextures.Size];
                for (int y = 0; y < ArmTextures.Size; y++) for (int x = 0; x < ArmTextures.Size; x++)
                {
                    Point n = ArmTextures.Normal(metallic > 0f, x, y);
                    // Packs the unit normal from [-1, 1] into [0, 1] colour channels. A flat (0,
                    // 0, 1) becomes (0.5, 0.5, 1).
                    normalPixels[y * ArmTextures.Size + x] = new Color(n.X * .5f + .5f, n.Y * .5f + .5f, n.Z * .5f + .5f, 1f);
                }
                normal.SetPixels(normalPixels); normal.Apply(false, true); textures.Add(normal);
                bool applied = false;
                foreach (string property in new[] { "_BumpMap", "_NormalMap" })
                    if (material.HasProperty(property)) { material.SetTexture(property, normal); applied = true; }
                // The normal-map keyword is turned on only when the shader has a slot that took
                // the texture.
                if (applied) { material.EnableKeyword("_NORMALMAP"); if (material.HasProperty("_BumpScale")) material.SetFloat("_BumpScale", 1f); }
            }
            return material;
        }

        /// <summary>
        /// Turns one surface into a mesh object. Flexing parts go under moving with their vertices
        /// shifted by minus the pivot, and the rest go under model.
        /// </summary>
        private void Add(string name, Surface data, int material, bool flex)
        {
            Vector3[] v = new Vector3[data.Vertices.Count];
            Color32[] c = new Color32[v.Length];
            Vector2[] uv = new Vector2[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                Point p = data.Vertices[i];
                v[i] = new Vector3(p.X, p.Y, p.Z) - (flex ? pivot : Vector3.zero);
                // Wood vertices get a noise-based grey of 239 plus 16 times the noise value, keyed
                // from the position, to break up the grain. Other materials stay white.
                byte shade = material == 0 ? (byte)(239f + 16f * Surface.Noise((int)(p.Y * 900) + (int)(p.X * 3100) + (int)(p.Z * 5700))) : (byte)255;
                c[i] = new Color32(shade, shade, shade, 255);
                if (material == 2)
                {
                    Vector3 offset = ground?.ArmOffset ?? Plugin.Instance.Offset.Value;
                    // Leather UVs come from the pack surface behind each vertex, so the sleeve
                    // continues the pack's texture.
                    Point back = skin.Sample(p.Y + offset.y, p.Z + offset.z);
                    uv[i] = new Vector2(back.Y, back.Z);
                }
                else uv[i] = new Vector2((p.X + p.Z) * (material == 0 ? 8f : 12f), p.Y * (material == 0 ? 2.5f : 4f));
            }
            Mesh mesh = new Mesh { name = "OctoPack_" + name, vertices = v, uv = uv, colors32 = c, triangles = data.Triangles.ToArray() };
            if (data.Smooth)
            {
                Point[] normals = data.Normals();
                Vector3[] actual = new Vector3[normals.Length];
                for (int i = 0; i < normals.Length; i++) actual[i] = new Vector3(normals[i].X, normals[i].Y, normals[i].Z);
                mesh.normals = actual;
            }
            else mesh.RecalculateNormals();
            // Tangents are needed for the normal maps on wood and iron.
            mesh.RecalculateTangents(); mesh.RecalculateBounds(); meshes.Add(mesh);
            GameObject part = new GameObject(name) { layer = gameObject.layer };
            part.transform.SetParent(flex ? moving : model, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            var r = part.AddComponent<MeshRenderer>(); r.sharedMaterial = materials[material]; renderers.Add(r); parts.Add(part);
        }

        /// <summary>
        /// Adds the arm renderers to every level of the player's visual LODGroup, so the arm
        /// switches and culls with the character.
        /// </summary>
        private void AttachLOD()
        {
            Player player = GetComponentInParent<Player>();
            VisEquipment visual = player ? player.GetComponentInChildren<VisEquipment>() : null;
            lod = visual ? visual.GetComponentInChildren<LODGroup>() : null;
            if (!lod) return;
            LOD[] lods = lod.GetLODs();
            for (int i = 0; i < lods.Length; i++)
            {
                // A level with null renderers is treated as empty. Contains stops the same
                // renderer from being added twice.
                var all = new List<Renderer>(lods[i].renderers ?? new Renderer[0]);
                foreach (Renderer r in renderers) if (!all.Contains(r)) all.Add(r);
                lods[i].renderers = all.ToArray();
            }
            lod.SetLODs(lods); lod.RecalculateBounds();
        }

        /// <summary>
        /// Removes this rig's renderers, and any destroyed ones, from the LOD levels before
        /// destroying parts and meshes. Materials and textures are kept for reuse.
        /// </summary>
        private void ClearParts()
        {
            if (lod)
            {
                LOD[] lods = lod.GetLODs();
                for (int i = 0; i < lods.Length; i++)
                {
                    var kept = new List<Renderer>();
                    foreach (Renderer r in lods[i].renderers ?? new Renderer[0]) if (r && !renderers.Contains(r)) kept.Add(r);
                    lods[i].renderers = kept.ToArray();
                }
                lod.SetLODs(lods); lod.RecalculateBounds();
            }
            renderers.Clear();
            foreach (GameObject part in parts) if (part) Destroy(part);
            parts.Clear();
            foreach (Mesh mesh in meshes) if (mesh) Destroy(mesh);
            meshes.Clear();
        }

        private void LateUpdate()
        {
            Ensure();
            Plugin plugin = Plugin.Instance;
            if (!plugin || !model || !model.gameObject.activeInHierarchy || !moving) return;
            // Ground settings keep the arm straight and clear the history, so sway starts fresh
            // when this changes.
            if (ground != null) { moving.localRotation = Quaternion.identity; motion.Reset(); motionReady = false; return; }
            float delta = Time.deltaTime;
            Vector3 now = model.TransformPoint(pivot), forward = model.forward;
            // Resets and records a baseline instead of swinging when sway is off, history is
            // missing, a frame is longer than 0.25 s, or the pivot jumped more than 2 m (squared
            // distance above 4).
            if (!plugin.Sway.Value || !motionReady || delta > .25f || (now - previousPosition).sqrMagnitude > 4f)
            {
                motion.Reset(); moving.localRotation = Quaternion.identity; previousPosition = now;
                smoothedAcceleration = previousVelocity = Vector3.zero; previousForward = forward; motionReady = true; return;
            }
            if (delta <= 0f) return;
            Vector3 velocity = (now - previousPosition) / delta;
            // Acceleration is clamped to a length of 18 in world space, then turned into model
            // axes so that z is forward and x is sideways.
            Vector3 rawAcceleration = model.InverseTransformDirection(Vector3.ClampMagnitude((velocity - previousVelocity) / delta, 18f));
            // Exponential smoothing with a 0.08 s time constant. At 60 fps the blend factor is 1 -
            // exp(-0.0167 / 0.08), about 0.19.
            smoothedAcceleration = Vector3.Lerp(smoothedAcceleration, rawAcceleration, 1f - Mathf.Exp(-delta / .08f));
            // Yaw rate in degrees per second about the model's up axis. A 90°/s turn gives a drive
            // of -2.25 after the -0.025 scale.
            float turn = Vector3.SignedAngle(previousForward, forward, model.up) / delta;
            motion.Step(-smoothedAcceleration.z * plugin.MotionAmount.Value, -turn * .025f, smoothedAcceleration.x * plugin.MotionAmount.Value, delta, plugin.Spring.Value, plugin.Damping.Value, plugin.MaxSwing.Value);
            moving.localRotation = Quaternion.Euler((float)motion.X, (float)motion.Y, (float)motion.Z);
            previousPosition = now; previousVelocity = velocity; previousForward = forward;
        }

        internal void Shutdown()
        {
            ClearParts();
            if (model) { model.gameObject.SetActive(false); Destroy(model.gameObject); }
            // Clears references so that the next Ensure builds everything again.
            model = moving = anchor = null; skin = null; motionReady = false; motion.Reset();
            foreach (Material m in materials) if (m) Destroy(m);
            materials.Clear();
            foreach (Texture2D t in textures) if (t) Destroy(t);
            textures.Clear(); revision = -1;
        }

        private void OnDestroy() => Shutdown();
    }

    /// <summary>
    /// Procedural 32-pixel tiles for wood and iron, using wrapped coordinates and distances so the
    /// edges tile without seams.
    /// </summary>
    internal static class ArmTextures
    {
        internal const int Size = 32;
        private static float Frac(double x) { return (float)(x - Math.Floor(x)); }
        /// <summary>
        /// Hash value in [0, 1) from the fractional part of a scaled sine.
        /// </summary>
        private static float Hash(int x, int y) { return Frac(Math.Sin(x * 127.1 + y * 311.7) * 43758.5453); }
        /// <summary>
        /// Positive modulo, so that Wrap(-1) is 31 and Wrap(32) is 0.
        /// </summary>
        private static int Wrap(int x) { return ((x % Size) + Size) % Size; }
        /// <summary>
        /// Distance around the tile, so that Distance(1, 31) is 2.
        /// </summary>
        private static float Distance(float a, float b) { float d = Math.Abs(a - b); return Math.Min(d, Size - d); }
        /// <summary>
        /// Iron gets 16 round dents, one per 8-pixel cell, each randomly offset, sized and deepened
        /// with a cosine falloff. Wood gets 16 elliptical gouges plus a sine grain along a wavy
        /// bend.
        /// </summary>
        internal static float Height(bool iron, int x, int y)
        {
            x = Wrap(x); y = Wrap(y);
            if (iron)
            {
                float h = 0f;
                for (int j = 0; j < 4; j++) for (int i = 0; i < 4; i++)
                {
                    float rx = i * 8 + 2 + Hash(i, j) * 4f;
                    float ry = j * 8 + 2 + Hash(j + 13, i + 7) * 4f;
                    float dx = Distance(x, rx), dy = Distance(y, ry);
                    float radius = 2.7f + Hash(i + 3, j + 9) * 1.3f;
                    float n = (float)Math.Sqrt(dx * dx + dy * dy) / radius;
                    // Depth scales from 0.33 to 0.63 and falls to zero at the dent's radius, which
                    // ranges from 2.7 to 4.
                    if (n < 1f) h -= ((float)Math.Cos(n * Math.PI) + 1f) * .5f * (.33f + Hash(j, i) * .3f);
                }
                return h;
            }
            double bend = x * .7 + .18 * Math.Sin(y * .25) + .07 * Math.Sin(y * .65);
            float gouge = 0f;
            for (int j = 0; j < 4; j++) for (int i = 0; i < 4; i++)
            {
                float dx = Distance(x, i * 8 + 2 + Hash(i, j) * 3f) / 3.5f;
                float dy = Distance(y, j * 8 + Hash(j, i) * 3f) / 6f;
                if (dx * dx + dy * dy < 1f) gouge -= .12f * (1f - dx * dx - dy * dy);
            }
            return gouge + .035f * (float)Math.Sin(bend * 5.0);
        }
        /// <summary>
        /// Central differences of the height give the slope. Iron uses strength 1.25 and wood 0.48,
        /// with z fixed at 1 before the vector is normalised.
        /// </summary>
        internal static Point Normal(bool iron, int x, int y) { float strength = iron ? 1.25f : .48f; return new Point((Height(iron, x - 1, y) - Height(iron, x + 1, y)) * strength, (Height(iron, x, y - 1) - Height(iron, x, y + 1)) * strength, 1f).Unit; }
        internal static Point Color(bool iron, int x, int y)
        {
            x = Wrap(x); y = Wrap(y);
            if (iron)
            {
                float tone = .92f + .045f * (float)Math.Sin(x * .37 + y * .19) + .06f * Height(true, x, y);
                return new Point(.245f * tone, .255f * tone, .265f * tone);
            }
            double bend = x * .7 + .18 * Math.Sin(y * .25) + .07 * Math.Sin(y * .65);
            float value = 1f + .08f * (float)Math.Sin(bend) + .045f * (float)Math.Sin(bend * 5.0) + Height(false, x, y) * .8f;
            // One elliptical knot is centred at (11, 20). It darkens the wood within distance 5,
            // with a cosine ripple.
            float dx = Distance(x, 11f) * 1.15f, dy = Distance(y, 20f) * .45f;
            float knot = (float)Math.Sqrt(dx * dx + dy * dy);
            if (knot < 5f) value -= .16f * (1f - knot / 5f) * (1f + .4f * (float)Math.Cos(knot * 3f));
            return new Point(.52f * value, .37f * value, .205f * value);
        }
    }

    internal sealed class PackSkin
    {
        private readonly Point[] vertices;
        private readonly Point[] uv;
        private readonly int[] triangles;
        internal PackSkin(Point[] vertices, Point[] uv, int[] triangles)
        { this.vertices = vertices; this.uv = uv; this.triangles = triangles; }

        /// <summary>
        /// Projects the pack mesh onto the YZ plane and returns, for the triangle covering (y, z)
        /// with the smallest X, that X plus the interpolated UV as (X, u, v). If no triangle covers
        /// the point, it returns the nearest vertex in YZ with X at or below 0, or the default
        /// Point if there is none.
        /// </summary>
        internal Point Sample(float y, float z)
        {
            float best = float.PositiveInfinity;
            Point result = default(Point);
            for (int t = 0; t < triangles.Length; t += 3)
            {
                int i0 = triangles[t], i1 = triangles[t + 1], i2 = triangles[t + 2];
                Point a = vertices[i0], b = vertices[i1], c = vertices[i2];
                float denominator = (b.Z - c.Z) * (a.Y - c.Y) + (c.Y - b.Y) * (a.Z - c.Z);
                // Triangles seen edge-on from the X axis have no area in YZ and are skipped.
                if (Math.Abs(denominator) < 1e-10f) continue;
                float u = ((b.Z - c.Z) * (y - c.Y) + (c.Y - b.Y) * (z - c.Z)) / denominator;
                float v = ((c.Z - a.Z) * (y - c.Y) + (a.Y - c.Y) * (z - c.Z)) / denominator;
                float w = 1f - u - v;
                // A small negative tolerance keeps points on shared edges from falling between
                // triangles. For example, at vertex a's own y and z, u is 1 and v and w are 0.
                if (u < -.00001f || v < -.00001f || w < -.00001f || u * a.X + v * b.X + w * c.X >= best) continue;
                best = u * a.X + v * b.X + w * c.X;
                Point tex = uv[i0] * u + uv[i1] * v + uv[i2] * w;
                result = new Point(best, tex.X, tex.Y);
            }

            if (!float.IsPositiveInfinity(best)) return result;
            float nearest = float.PositiveInfinity;
            for (int i = 0; i < vertices.Length; i++)
            {
                Point p = vertices[i];
                if (p.X > 0f) continue;
                float dy = p.Y - y, dz = p.Z - z, d = dy * dy + dz * dz;
                if (d < nearest) { nearest = d; result = new Point(p.X, uv[i].X, uv[i].Y); }
            }
            return result;
        }
    }
}
