/*
 * Loads activation sounds bundled in the assembly as mono 16-bit PCM samples, and provides the
 * small timing rules that decide when ability feedback may play and how recovery builds up over
 * time. It also draws aura particles through two dynamic meshes. Samples checks the decoded length
 * against Duration, and ReadWave accepts only a strict header layout. AuraParticleRenderer builds
 * its materials and sprite atlas once and shares them across all instances, which keeps them until
 * DisposeShared is called. Each Draw rebuilds both meshes from an AuraFrame relative to the main
 * camera.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace OctoPack_addon_Lantern;

static class AbilityActivationSound
{
    internal const int Rate = 44100;
    /// <summary>
    /// Header tags that ReadWave compares as little-endian 32-bit words. Riff opens the file, Wave
    /// and Format follow the size field, and Data comes right before the sample block.
    /// </summary>
    const uint Riff = 1179011410u, Wave = 1163280727u, Format = 544501094u, Data = 1635017060u;

    /// <summary>
    /// Seconds per sound kind, valid only for kinds 1 to 5; any other kind throws. Samples uses
    /// these values to reject a resource whose length differs.
    /// </summary>
    internal static float Duration(int kind)
    {
        switch (kind)
        {
            case 1: return 2.65f;
            case 2: return 3.25f;
            case 3: return 2.75f;
            case 4: return 3.2f;
            case 5: return 3.25f;
            default: throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }
    internal static float[] Samples(int kind)
    {
        // Expected sample count. For kind 1, 2.65 × 44100 = 116865 samples, so the data chunk must
        // hold 233730 bytes.
        int expected = (int)Math.Round(Duration(kind) * (double)Rate, MidpointRounding.AwayFromZero);
        // The resource name is the fixed prefix followed by the kind number. The using block
        // disposes the stream even when validation throws.
        using (var stream = typeof(AbilityActivationSound).Assembly.GetManifestResourceStream("OctoPack_addon_Lantern.Activation" + kind))
        {
            if (stream == null) throw new InvalidDataException("Missing lantern activation sound " + kind);
            var samples = ReadWave(stream);
            if (samples.Length != expected) throw new InvalidDataException("Unexpected lantern activation sound duration " + kind);
            return samples;
        }
    }
    internal static float[] ReadWave(Stream stream)
    {
        if (stream == null) throw new ArgumentNullException(nameof(stream));
        try
        {
            // leaveOpen is true, so disposing the reader leaves the stream open and its caller
            // keeps ownership of it.
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                if (reader.ReadUInt32() != Riff) throw new InvalidDataException("Activation sound must be RIFF WAVE");
                uint riffSize = reader.ReadUInt32();
                // The fmt chunk must have a size of exactly 16 and must follow the WAVE tag
                // directly. Any extended format chunk, or an extra chunk before the data, is
                // rejected instead of skipped.
                if (reader.ReadUInt32() != Wave || reader.ReadUInt32() != Format || reader.ReadUInt32() != 16u)
                    throw new InvalidDataException("Activation sound requires the standard PCM WAVE header");
                ushort format = reader.ReadUInt16();
                ushort channels = reader.ReadUInt16();
                uint sampleRate = reader.ReadUInt32();
                uint byteRate = reader.ReadUInt32();
                ushort blockAlign = reader.ReadUInt16();
                ushort bits = reader.ReadUInt16();
                // Every field must match one fixed layout: one channel, 2 bytes per sample and
                // 44100 × 2 = 88200 bytes per second.
                if (format != 1 || channels != 1 || sampleRate != 44100u || byteRate != 88200u || blockAlign != 2 || bits != 16)
                    throw new InvalidDataException("Activation sound must be mono PCM16 at 44100 Hz");
                if (reader.ReadUInt32() != Data) throw new InvalidDataException("Activation sound is missing PCM data");
                uint size = reader.ReadUInt32();
                // The data chunk must hold 44100 to 308700 bytes, which is 22050 to 154350
                // samples, or 0.5 to 3.5 seconds at 44100 Hz. Its size must be even so no half
                // sample is left over. Because riffSize must equal 36 plus the data size, the file
                // cannot contain any chunk beyond the fixed 44-byte header and the data.
                if (size < 44100u || size > 308700u || size % 2u != 0u || riffSize != 36u + size)
                    throw new InvalidDataException("Activation sound length is invalid or unbounded");
                var samples = new float[(int)(size / 2u)];
                // Signed 16-bit samples divided by 32768 give values in [-1, 1). For example,
                // -32768 becomes -1 and 16384 becomes 0.5.
                for (int i = 0; i < samples.Length; i++) samples[i] = reader.ReadInt16() / 32768f;
                // The data chunk must end the stream; even one extra byte throws.
                if (stream.ReadByte() != -1) throw new InvalidDataException("Activation sound has trailing data");
                return samples;
            }
        }
        catch (EndOfStreamException e)
        {
            // A stream that ends early in the header or the samples surfaces as
            // InvalidDataException, the same type as every other format failure here.
            throw new InvalidDataException("Activation sound is truncated", e);
        }
    }
}

/// <summary>
/// Lets each source play feedback at most once per activation string. An activation that is already
/// stale (outside the 1.5 s window, or negative) or not visible when first seen is marked as
/// handled and never plays. An activation that is fresh and visible but whose emitter is not ready
/// stays unmarked, so a later call can still play it.
/// </summary>
sealed class AbilityFeedbackGate<T>
{
    readonly Dictionary<T, string> played = new Dictionary<T, string>();

    internal bool TryMark(T source, string activation, double age, bool emitterReady, bool visible)
    {
        // A repeated activation for the same source returns false before any other check.
        if (played.TryGetValue(source, out var last) && last == activation) return false;
        if (!AbilityFeedbackRules.Fresh(age) || !visible)
        {
            played[source] = activation;
            return false;
        }
        if (!emitterReady) return false;
        played[source] = activation;
        return true;
    }
    internal void Clear()
    {
        played.Clear();
    }
}

static class AbilityFeedbackRules
{
    internal const double FreshSeconds = 1.5;
    /// <summary>
    /// Age is fresh only from 0 to 1.5 seconds inclusive; negative ages count as not fresh.
    /// </summary>
    internal static bool Fresh(double age) => age >= 0d && age <= FreshSeconds;
    internal static float VisualDuration(int k) => AuraEffects.Duration(k);
}

static class AbilityRules
{
    /// <summary>
    /// Clamped at zero, so an end time already passed gives 0 instead of a negative value.
    /// </summary>
    internal static double Remaining(double now, double end) => Math.Max(0d, end - now);
    /// <summary>
    /// Share of total gained between two ages, with progress capped at duration and previousAge
    /// floored at 0. With duration 2, total 10, previousAge 0.5 and age 1.5, the result is (1.5 −
    /// 0.5) × 10 / 2 = 5. Once previousAge reaches duration, the result is 0.
    /// </summary>
    internal static float Recovery(double previousAge, double age, float duration, float total)
    {
        return (float)(Math.Max(0d, Math.Min(age, duration) - Math.Max(0d, previousAge)) * total / duration);
    }
}

/// <summary>
/// The glow batch draws quads and non-smoke dots additively. The smoke batch draws smoke dots
/// alpha-blended, sorted far to near.
/// </summary>
sealed class AuraParticleRenderer : IDisposable
{
    static Material glowMaterial, smokeMaterial;
    static Texture2D atlas;
    readonly Batch glow, smoke;
    /// <summary>
    /// Scratch buffers for sorting smoke dots by depth; each holds 768 entries.
    /// </summary>
    readonly int[] order = new int[768];
    readonly float[] depth = new float[768];

    internal AuraParticleRenderer(Transform root)
    {
        Prepare();
        try
        {
            glow = new Batch(root, "Aura luminous particles", glowMaterial);
            smoke = new Batch(root, "Aura translucent vapour", smokeMaterial);
        }
        catch
        {
            // If the second Batch fails, this destroys the first; the null-conditional calls in
            // Dispose skip a batch that was never built.
            Dispose();
            throw;
        }
    }
    static Shader Find(string preferred)
    {
        // Tries the requested shader, then two fallbacks, accepting the first one found and
        // supported.
        foreach (var name in new[] { preferred, "Particles/Standard Unlit", "Sprites/Default" })
        {
            var shader = Shader.Find(name);
            if (shader && shader.isSupported) return shader;
        }
        foreach (var material in Resources.FindObjectsOfTypeAll<Material>())
        {
            if (!material || !material.shader || !material.shader.isSupported) continue;
            var name = material.shader.name;
            // && binds tighter than ||, so the _MainTex requirement applies only to shaders named
            // Custom/Particle…; a preferred or Sprites/Default shader matches on its name alone.
            if (name == preferred || name == "Sprites/Default" || name.StartsWith("Custom/Particle", StringComparison.Ordinal) && material.HasProperty("_MainTex"))
                return material.shader;
        }
        throw new InvalidOperationException("No supported vertex-colour particle shader is loaded");
    }
    static Material Material(Shader shader, string name, bool additive)
    {
        // Queue 3050 for blended vapour is lower than 3100 for glow, so smoke draws before the
        // additive glow.
        var m = new Material(shader) { name = name, renderQueue = additive ? 3100 : 3050 };
        if (m.HasProperty("_Mode")) m.SetFloat("_Mode", additive ? 4 : 2);
        bool legacy = shader.name == "Legacy Shaders/Particles/Additive" || shader.name == "Legacy Shaders/Particles/Alpha Blended";
        if (m.HasProperty("_Color")) m.SetColor("_Color", Color.white);
        // Legacy particle shaders double the tint in their shading, so half grey leaves the vertex
        // colours unchanged.
        if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", legacy ? new Color(.5f, .5f, .5f, .5f) : Color.white);
        if (m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
        if (m.HasProperty("_DstBlend")) m.SetInt("_DstBlend", (int)(additive ? BlendMode.One : BlendMode.OneMinusSrcAlpha));
        if (m.HasProperty("_ZWrite")) m.SetInt("_ZWrite", 0);
        if (m.HasProperty("_Cull")) m.SetInt("_Cull", (int)CullMode.Off);
        m.DisableKeyword("SOFTPARTICLES_ON");
        m.DisableKeyword("_ALPHATEST_ON");
        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        m.mainTexture = atlas;
        return m;
    }
    static void Prepare()
    {
        // Returns early when the shared resources already exist. Both shaders are looked up before
        // anything is created, so a missing shader throws before the atlas or any material is
        // built.
        if (glowMaterial && smokeMaterial && atlas) return;
        var additive = Find("Legacy Shaders/Particles/Additive");
        var blended = Find("Legacy Shaders/Particles/Alpha Blended");
        if (!atlas)
        {
            int size = AuraSprites.Tile, width = size * AuraSprites.Count;
            var pixels = new Color32[width * size];
            for (int sprite = 0; sprite < AuraSprites.Count; sprite++)
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                        pixels[y * width + sprite * size + x] = new Color32(255, 255, 255, (byte)Math.Round((double)(255f * AuraSprites.Alpha(sprite, (x + .5f) / size, (y + .5f) / size))));
            atlas = new Texture2D(width, size, TextureFormat.RGBA32, false)
            {
                name = "OctoPack_AuraParticleAtlas",
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear
            };
            atlas.SetPixels32(pixels);
            // No mipmaps are generated, and the texture is marked no longer readable, which drops
            // its CPU-side pixel copy after upload.
            atlas.Apply(false, true);
        }
        if (!glowMaterial) glowMaterial = Material(additive, "OctoPack_AuraLuminous", true);
        if (!smokeMaterial) smokeMaterial = Material(blended, "OctoPack_AuraVapour", false);
    }
    internal static void Warm()
    {
        Prepare();
    }
    internal void Draw(AuraFrame frame, float scale)
    {
        var camera = Camera.main;
        // Without a main camera, both renderers are hidden and the last uploaded meshes stay
        // untouched.
        if (!camera)
        {
            glow.Hide();
            smoke.Hide();
            return;
        }
        var right = camera.transform.right;
        var up = camera.transform.up;
        var forward = camera.transform.forward;
        glow.Clear();
        smoke.Clear();
        for (int i = 0; i < frame.QuadCount; i++)
        {
            var q = frame.Quads[i];
            glow.Quad(V(q.A) * scale, V(q.B) * scale, V(q.C) * scale, V(q.D) * scale, q.Color, q.ColorB, q.ColorC, q.ColorD, q.Sprite);
        }
        int count = 0;
        for (int i = 0; i < frame.DotCount; i++)
        {
            var dot = frame.Dots[i];
            if (!dot.Smoke)
            {
                Dot(glow, dot, scale, right, up);
                continue;
            }
            // Depth is measured along the camera's forward axis. The insertion sort keeps the
            // buffers in descending depth, so the farthest smoke is drawn first, which alpha
            // blending without depth writes needs.
            float d = Vector3.Dot(V(dot.Position), forward);
            int j = count;
            for (; j > 0 && depth[j - 1] < d; j--)
            {
                order[j] = order[j - 1];
                depth[j] = depth[j - 1];
            }
            order[j] = i;
            depth[j] = d;
            count++;
        }
        for (int i = 0; i < count; i++) Dot(smoke, frame.Dots[order[i]], scale, right, up);
        glow.Upload();
        smoke.Upload();
    }
    static Vector3 V(AuraVec p) => new Vector3(p.X, p.Y, p.Z);
    /// <summary>
    /// Builds a camera-facing quad whose half-axes are the camera right and up rotated by
    /// dot.Angle, with the second axis lengthened by Stretch. At angle 0, x is right × Radius and y
    /// is up × Radius × Stretch, both multiplied by scale.
    /// </summary>
    static void Dot(Batch batch, AuraDot dot, float scale, Vector3 right, Vector3 up)
    {
        float cos = AuraMath.Cos(dot.Angle), sin = AuraMath.Sin(dot.Angle);
        var x = (right * cos + up * sin) * dot.Radius * scale;
        var y = (up * cos - right * sin) * dot.Radius * dot.Stretch * scale;
        var p = V(dot.Position) * scale;
        batch.Quad(p - x - y, p + x - y, p + x + y, p - x + y, dot.Color, dot.Sprite);
    }
    public void Dispose()
    {
        glow?.Dispose();
        smoke?.Dispose();
    }
    internal static void DisposeShared()
    {
        // Destroys the shared static resources and clears the references, so the next Prepare
        // rebuilds them from scratch.
        if (glowMaterial) UnityEngine.Object.Destroy(glowMaterial);
        if (smokeMaterial) UnityEngine.Object.Destroy(smokeMaterial);
        if (atlas) UnityEngine.Object.Destroy(atlas);
        smokeMaterial = null;
        glowMaterial = null;
        atlas = null;
    }

    sealed class Batch : IDisposable
    {
        readonly GameObject obj;
        readonly Mesh mesh;
        readonly MeshRenderer renderer;
        Vector3 minimum, maximum;
        /// <summary>
        /// Preallocated for 3168 quads per frame: 3168 × 4 = 12672 vertices and 3168 × 6 = 19008
        /// indices.
        /// </summary>
        readonly List<Vector3> vertices = new List<Vector3>(12672);
        readonly List<Vector2> uvs = new List<Vector2>(12672);
        readonly List<Color> colors = new List<Color>(12672);
        readonly List<int> indices = new List<int>(19008);

        internal Batch(Transform root, string name, Material material)
        {
            obj = new GameObject(name);
            obj.transform.SetParent(root, false);
            mesh = new Mesh { name = name };
            mesh.MarkDynamic();
            obj.AddComponent<MeshFilter>().sharedMesh = mesh;
            renderer = obj.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.Off;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }
        internal void Clear()
        {
            vertices.Clear();
            uvs.Clear();
            colors.Clear();
            indices.Clear();
        }
        internal void Hide()
        {
            if (renderer) renderer.enabled = false;
        }
        internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, AuraTint color, int sprite)
        {
            Quad(a, b, c, d, color, color, color, color, sprite);
        }
        internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, AuraTint ca, AuraTint cb, AuraTint cc, AuraTint cd, int sprite)
        {
            int start = vertices.Count;
            // The first quad after Clear resets the bounds to its first corner, so the bounds
            // cover only the current frame.
            if (start == 0) minimum = maximum = a;
            Include(a);
            Include(b);
            Include(c);
            Include(d);
            vertices.Add(a);
            vertices.Add(b);
            vertices.Add(c);
            vertices.Add(d);
            // U maps a sprite index into a 768-wide atlas of 128-pixel cells, inset by half a
            // texel. V is inset to 0.004 and 0.996, which keeps bilinear filtering from reading
            // neighbouring cells or edges.
            float u0 = (sprite * 128 + .5f) / 768f, u1 = ((sprite + 1) * 128 - .5f) / 768f;
            uvs.Add(new Vector2(u0, .004f));
            uvs.Add(new Vector2(u1, .004f));
            uvs.Add(new Vector2(u1, .996f));
            uvs.Add(new Vector2(u0, .996f));
            colors.Add(new Color(ca.R, ca.G, ca.B, ca.A));
            colors.Add(new Color(cb.R, cb.G, cb.B, cb.A));
            colors.Add(new Color(cc.R, cc.G, cc.B, cc.A));
            colors.Add(new Color(cd.R, cd.G, cd.B, cd.A));
            // Two triangles, (0,1,2) and (0,2,3), share the diagonal from a to c.
            indices.Add(start);
            indices.Add(start + 1);
            indices.Add(start + 2);
            indices.Add(start);
            indices.Add(start + 2);
            indices.Add(start + 3);
        }
        void Include(Vector3 p)
        {
            minimum = new Vector3(Math.Min(minimum.x, p.x), Math.Min(minimum.y, p.y), Math.Min(minimum.z, p.z));
            maximum = new Vector3(Math.Max(maximum.x, p.x), Math.Max(maximum.y, p.y), Math.Max(maximum.z, p.z));
        }
        internal void Upload()
        {
            // Upload re-enables a renderer that Hide turned off, but only when this frame produced
            // any vertices.
            renderer.enabled = vertices.Count > 0;
            if (!renderer.enabled) return;
            mesh.Clear(false);
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            // Bounds are not calculated here but set below from the tracked extremes. The 0.002
            // padding keeps a flat batch from having zero size.
            mesh.SetTriangles(indices, 0, false);
            mesh.bounds = new Bounds((minimum + maximum) * .5f, maximum - minimum + new Vector3(.002f, .002f, .002f));
        }
        public void Dispose()
        {
            if (obj) UnityEngine.Object.Destroy(obj);
            // The mesh is a separate asset from the GameObject, so it is destroyed on its own.
            if (mesh) UnityEngine.Object.Destroy(mesh);
        }
    }
}
