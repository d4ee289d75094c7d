/*
 * Builds the lantern's wisp. WispCage reads a binary cage model from an embedded resource into
 * meshes, materials and textures under a parent, and adds everything it creates to the caller's
 * owned list. WispVisual flies a small glowing body inside the cage, WispMistField clears mist in
 * a sphere while lit, and WispSound plays a sound copied from the game's wisplight. WispRules
 * holds the sizes and the time-driven pulse and flight curves, and WispRecipe holds the crafting
 * data. Callers drive the visual, mist and sound through Tick with lit and visible flags and
 * dispose them when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
namespace OctoPack_addon_Lantern;
internal static class WispCage
{
  private const string ResourceName = "OctoPack_addon_Lantern.WispCage";
  internal static Material Load(Transform parent,int layer,float height,List<Vector3> contacts,List<UnityEngine.Object> owned,Material loadedMaterial)
  {
    Material primary = null;
    using(var stream = typeof(WispCage).Assembly.GetManifestResourceStream(ResourceName) ?? throw new FileNotFoundException("Approved wisp cage resource missing"))
    using(var read = new BinaryReader(stream))
    {
      // The header must match its two expected numbers before anything else is read.
      if(read.ReadInt32() != 0x5753504C || read.ReadInt32() != 1) throw new InvalidDataException("Wisp cage format");
      var reference = read.ReadSingle();
      // Stored positions are scaled so the cage fits the requested height: if height is twice the
      // stored reference, scale is 2.
      var scale = height / reference;
      var materialCount = read.ReadInt32();
      if(reference < 0.30f || reference > 0.35f || materialCount != 6) throw new InvalidDataException("Wisp cage dimensions/materials");
      for(var m = 0;m < materialCount;m++)
      {
        var name = read.ReadString();
        var color = new Color(read.ReadSingle(),read.ReadSingle(),read.ReadSingle(),read.ReadSingle());
        var metallic = read.ReadSingle();
        var smoothness = read.ReadSingle();
        var bump = read.ReadSingle();
        // Each of the six materials carries its textures and its own mesh part; the first material
        // is returned as primary.
        var material = LanternMaterial.Opaque(loadedMaterial,"OctoPack_Wisp_" + name); owned.Add(material);
        primary ??= material;
        material.SetColor("_Color",color); material.SetFloat("_Metallic",metallic); material.SetFloat("_Glossiness",1f-smoothness);
        // Albedo is read as sRGB, and the normal and roughness maps as linear; a stored length of
        // zero means the map is absent.
        var albedo = Image(read,false,false,owned);
        var normal = Image(read,true,true,owned);
        var roughness = Image(read,true,false,owned);
        if(albedo) material.mainTexture = albedo;
        if(normal)
        {
          // The normal map is set even when BumpMaps is off; only its scale drops to 0.
          material.SetTexture("_BumpMap",normal); material.SetFloat("_BumpScale",LanternPlugin.Instance.BumpMaps.Value ? bump : 0f); material.EnableKeyword("_NORMALMAP");
        }
        if(roughness) { material.SetTexture("_MetallicGlossMap",roughness); material.EnableKeyword("_METALLICGLOSSMAP"); material.SetFloat("_GlossMapScale",1f); }
        var vertexCount = read.ReadInt32();
        // Each part holds 1 to 65535 vertices, and below that 3 to 60000 indices in whole
        // triangles.
        if(vertexCount < 1 || vertexCount > 65535) throw new InvalidDataException("Wisp vertex count");
        var vertices = new Vector3[vertexCount];
        var normals = new Vector3[vertexCount];
        var uv = new Vector2[vertexCount];
        // Each vertex is eight floats: position, which is scaled, then normal and UV, which are
        // not.
        for(var v = 0;v < vertexCount;v++)
        {
          vertices[v] = new Vector3(read.ReadSingle(),read.ReadSingle(),read.ReadSingle()) * scale;
          normals[v] = new Vector3(read.ReadSingle(),read.ReadSingle(),read.ReadSingle());
          uv[v] = new Vector2(read.ReadSingle(),read.ReadSingle());
        }
        var indexCount = read.ReadInt32();
        if(indexCount < 3 || indexCount > 60000 || indexCount % 3 != 0) throw new InvalidDataException("Wisp triangle count");
        var triangles = new int[indexCount];
        for(var i = 0;i < indexCount;i++) { triangles[i] = read.ReadInt32();
          // Every index must name a vertex of this part.
          if(triangles[i] < 0 || triangles[i] >= vertexCount) throw new InvalidDataException("Wisp triangle index"); }
        var colors = new Color32[vertexCount];
        for(var c = 0;c < vertexCount;c++) colors[c] = new Color32(255,255,255,255);
        var mesh = new Mesh { name = "OctoPack_Wisp_" + name };
        mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uv; mesh.triangles = triangles; mesh.colors32 = colors;
        mesh.RecalculateTangents(); mesh.RecalculateBounds(); owned.Add(mesh);
        var part = new GameObject(mesh.name) { layer = layer };
        part.transform.SetParent(parent,false); part.AddComponent<MeshFilter>().sharedMesh = mesh;
        // Parts take the caller's layer, cast shadows from both faces and carry LanternHousing.
        var render = part.AddComponent<MeshRenderer>(); render.sharedMaterial = material; render.shadowCastingMode = ShadowCastingMode.TwoSided; part.AddComponent<LanternHousing>();
      }
      // The resource must end exactly after the last part.
      if(stream.Position != stream.Length) throw new InvalidDataException("Trailing wisp cage bytes");
      // 48 contact points: four rings of 12 at 30° steps, radius 0.085 except 0.04 on the lowest
      // ring, all scaled; at scale 2 the first point is (0.17, -0.2, 0).
      foreach(var h in new[]{-0.100f,-0.200f,-0.280f,-0.3290f}) for(var i = 0;i < 12;i++)
      {
        var a = i * Mathf.PI / 6f; var r = h < -0.30f ? 0.040f : 0.085f;
        contacts.Add(new Vector3(Mathf.Cos(a) * r,h,Mathf.Sin(a) * r) * scale);
      }
    }
    return primary;
  }

  private static Texture2D Image(BinaryReader read,bool linear,bool normal,List<UnityEngine.Object> owned)
  {
    // Lengths from 1 to 8388608 bytes are read; 0 returns null and any other length throws.
    var length = read.ReadInt32(); if(length == 0) return null; if(length < 0 || length > 8388608) throw new InvalidDataException("Wisp texture length");
    var compressed = read.ReadBytes(length);
    if(compressed.Length != length) throw new EndOfStreamException();
    // The 2 × 2 size is replaced by the decoded image; the texture goes into owned before
    // decoding, so it is tracked even when decoding throws.
    var texture = new Texture2D(2,2,TextureFormat.RGBA32,true,linear) { name = "OctoPack_WispMap", filterMode = FilterMode.Trilinear, wrapMode = TextureWrapMode.Repeat };
    owned.Add(texture); if(!ImageConversion.LoadImage(texture,compressed,false)) throw new InvalidDataException("Wisp texture PNG");
    if(normal)
    {
      if(!SystemInfo.graphicsDeviceType.ToString().StartsWith("OpenGLES",StringComparison.Ordinal))
      {
        // Except on OpenGLES devices, red moves into alpha, green stays, and red and blue become
        // 255.
        var pixels = texture.GetPixels32(); for(var i = 0;i < pixels.Length;i++) { var alpha = pixels[i].r; pixels[i] = new Color32(255,pixels[i].g,255,alpha); }
        texture.SetPixels32(pixels);
      }
    }
    // Apply rebuilds the mipmaps and leaves the pixels unreadable from script afterwards.
    texture.Apply(true,true); return texture;
  }
}

internal sealed class WispMistField : IDisposable
{
  private readonly GameObject field;
  /// <summary>
  /// The field starts inactive; Tick shows it only while lit.
  /// </summary>
  internal WispMistField(ParticleSystemForceField native = null) { field = new GameObject("OctoPack_WispMist25m"); field.SetActive(false);
    var source = field.AddComponent<ParticleSystemForceField>();
    source.gravity = -20f;
    // With a native field, these settings are copied by reflection, skipping any the type lacks or
    // cannot both read and write; shape and ranges are set afterwards, so the sphere of MistRadius
    // always wins.
    if(native) foreach(var name in new[]{"gravity","gravityFocus","drag","speed","directionX","directionY","directionZ","rotationSpeed","rotationAttraction","rotationRandomness","multiplyDragByParticleSize","multiplyDragByParticleVelocity"})
    {
      var property = typeof(ParticleSystemForceField).GetProperty(name); if(property != null && property.CanRead && property.CanWrite) property.SetValue(source,property.GetValue(native,null),null);
    }
    source.shape = ParticleSystemForceFieldShape.Sphere;
    source.startRange = 0f;
    source.endRange = WispRules.MistRadius;
    field.AddComponent<Demister>();
  }
  /// <summary>
  /// The position updates on every call, but active state changes only when lit differs from it.
  /// </summary>
  internal void Tick(Vector3 position, bool lit) { field.transform.position = position; if(field.activeSelf != lit) field.SetActive(lit); }
  public void Dispose() { if(field) { field.SetActive(false); UnityEngine.Object.Destroy(field); } }
}

internal static class WispRecipe
{
  internal const string Station = "piece_artisanstation";
  internal static readonly string[] Materials = { "YggdrasilWood","BlackMetal","Wisp" };
  /// <summary>
  /// Amounts pair with Materials by index: 10 YggdrasilWood, 5 BlackMetal and 3 Wisp.
  /// </summary>
  internal static readonly int[] Amounts = { 10,5,3 };
  /// <summary>
  /// The wisp kind is always enabled; any other kind needs magicKnown.
  /// </summary>
  internal static bool Enabled(int kind,bool magicKnown) => kind == WispRules.Variant || magicKnown;
}

internal static class WispRules
{
  internal const int Variant = 6;
  internal const float MistRadius = 25f;
  internal const float LightRange = 20f;
  internal const float RestLightRange = 1.2f;
  internal const float RestIntensity = 0.025f;
  internal const float DefaultBrightness = 0.37f;
  internal const float ReferenceHeight = 0.3302f;
  internal static readonly Func<bool> Supply = () => true;
  /// <summary>
  /// A negative intensity or multiplier counts as 0. At time 0.875, a quarter of the 3.5 s pulse,
  /// the pulse is 1.10 (1.02 reduced), so Brightness(2, 0.5, 0.875, false) is 1.1.
  /// </summary>
  internal static float Brightness(float intensity,float multiplier,double time,bool reduced) => Math.Max(0f,intensity) * Math.Max(0f,multiplier) * Pulse(time,reduced);
  internal static bool IsAura(int kind) => kind >= 1 && kind <= 5;
  internal static float Pulse(double time,bool reduceFlashing) => 1.0f + (reduceFlashing ? 0.02f : 0.10f) * (float)Math.Sin(time * Math.PI * 2.0 / 3.5);
  /// <summary>
  /// The body circles the axis at 0.9 rad/s on a radius that swings between ±0.095 with cos(0.61 t)
  /// and bobs 0.023 around -0.20, all scaled by height over ReferenceHeight; at t = 0 and height
  /// 0.3302 it sits at (0.095, -0.20, 0).
  /// </summary>
  internal static void Flight(double time,float height,out float x,out float y,out float z)
  { var scale = height / ReferenceHeight; var curve = 0.095f * (float)Math.Cos(time * 0.61); x = curve * (float)Math.Cos(time * 0.9) * scale; y = (-0.20f + 0.023f * (float)Math.Sin(time * 1.7)) * scale; z = curve * (float)Math.Sin(time * 0.9) * scale; }
  /// <summary>
  /// Both pass Supply, which always answers true.
  /// </summary>
  internal static bool KeepLit(FuelState fuel) => fuel.Advance(0d,true,Supply);
  internal static bool Relight(FuelState fuel) => fuel.Relight(true,Supply);
  /// <summary>
  /// At rest the body only bobs 0.008 around -0.20, scaled the same way.
  /// </summary>
  internal static float RestHeight(double time,float height) => (-0.20f + 0.008f * (float)Math.Sin(time * 1.3)) * height / ReferenceHeight;
}

internal sealed class WispVisual : IDisposable
{
  private readonly GameObject body;
  private readonly Mesh mesh;
  private readonly Material glow;
  private readonly Component restLight;
  private readonly WispSound sound;
  private readonly float height;

  // The wisp's glowing body flies through the cage; its tiny rest light shows only while it rests.
  internal WispVisual(Transform parent,int layer,float height,Material material)
  {
    this.height = height;
    body = new GameObject("OctoPack_WispBody") { layer = layer };
    body.transform.SetParent(parent,false);
    // An octahedron of six unit-axis vertices, scaled to 0.022 at the reference height.
    body.transform.localScale = Vector3.one * (0.022f * height / WispRules.ReferenceHeight);
    mesh = new Mesh { name = "OctoPack_WispBody" };
    mesh.vertices = new[] { Vector3.up,Vector3.down,Vector3.right,-Vector3.right,Vector3.forward,-Vector3.forward };
    mesh.triangles = new[] { 0,4,2, 0,2,5, 0,5,3, 0,3,4, 1,2,4, 1,5,2, 1,3,5, 1,4,3 };
    mesh.RecalculateNormals(); mesh.RecalculateBounds();
    // A copy of the cage material with emission on; the caller's material is left unchanged and is
    // not destroyed here.
    glow = new Material(material) { name = "OctoPack_WispGlow" };
    glow.EnableKeyword("_EMISSION");
    body.AddComponent<MeshFilter>().sharedMesh = mesh;
    var render = body.AddComponent<MeshRenderer>(); render.sharedMaterial = glow; render.shadowCastingMode = ShadowCastingMode.Off;
    var rest = new GameObject("OctoPack_WispRestLight") { layer = layer };
    rest.transform.SetParent(body.transform,false);
    // The rest light is added by engine type name and set through LanternLight; it starts
    // disabled.
    restLight = rest.AddComponent(LanternLight.EngineType("Light"));
    LanternLight.Set(restLight,"type","Point"); LanternLight.Set(restLight,"shadows","None");
    LanternLight.Set(restLight,"color",LanternVariants.Colors[WispRules.Variant]);
    LanternLight.Set(restLight,"range",WispRules.RestLightRange); LanternLight.Set(restLight,"intensity",WispRules.RestIntensity);
    LanternLight.Set(restLight,"enabled",false);
    sound = new WispSound(parent);
  }

  internal void Tick(bool lit,bool visible)
  {
    if(body.activeSelf != visible) body.SetActive(visible);
    // When lit, the body follows the flight path; when unlit, it rests on the axis at the rest
    // height.
    body.transform.localPosition = lit ? Position(height) : new Vector3(0f,WispRules.RestHeight(Time.time,height),0f);
    // Emission is twice the variant colour while lit and 0.35 of it at rest.
    glow.SetColor("_EmissionColor",LanternVariants.Colors[WispRules.Variant] * (lit ? 2f : 0.35f));
    LanternLight.Set(restLight,"enabled",visible && !lit);
    // The sound object hangs under the same parent as the body, so the body's local position
    // places the sound at the wisp.
    sound.Tick(body.transform.localPosition,lit && visible);
  }

  public void Dispose()
  {
    sound.Dispose();
    // Destroying the body also removes its rest light child.
    if(body) UnityEngine.Object.Destroy(body);
    if(mesh) UnityEngine.Object.Destroy(mesh);
    if(glow) UnityEngine.Object.Destroy(glow);
  }

  internal static Vector3 Position(float height) { WispRules.Flight(Time.time,height,out var x,out var y,out var z); return new Vector3(x,y,z); }

  internal static GameObject Source()
  {
    if(!ZNetScene.instance) return null;
    // The first ZNetScene prefab with a Demister anywhere inside, inactive children included,
    // counts as the game's wisplight.
    foreach(var prefab in ZNetScene.instance.m_prefabs) if(prefab && prefab.GetComponentInChildren<Demister>(true)) return prefab;
    return null;
  }

  internal static StatusEffect NativeEffect()
  {
    var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Demister") : null;
    var item = prefab ? prefab.GetComponent<ItemDrop>() : null;
    return item ? item.m_itemData.m_shared.m_equipStatusEffect : null;
  }

  internal static ParticleSystemForceField MistTemplate() { var source = Source(); return source ? source.GetComponentInChildren<ParticleSystemForceField>(true) : null; }
}

internal sealed class WispSoundGate
{
  private bool started;
  /// <summary>
  /// Returns true once per lit period and resets on any unlit call: (lit, ready) gives true, the
  /// same call again gives false, an unlit call gives false, and the next (lit, ready) gives true.
  /// </summary>
  internal bool Start(bool lit,bool ready)
  { if(!lit) { started = false; return false; } if(!ready || started) return false; started = true; return true; }
}

internal sealed class WispSound : IDisposable
{
  private readonly Transform parent;
  private AudioSource audio;
  private float volume;
  private float retry;
  private bool reported;
  private bool errorReported;
  private readonly WispSoundGate gate = new WispSoundGate();
  internal WispSound(Transform parent) { this.parent = parent; }

  /// <summary>
  /// Reads a float field of ZSFX by name, or gives the fallback when the field is missing or is not
  /// a float.
  /// </summary>
  private static float Number(ZSFX effect,string field,float fallback) { var value = AccessTools.Field(typeof(ZSFX),field)?.GetValue(effect); return value is float number ? number : fallback; }

  private static Preset In(GameObject root)
  {
    if(!root) return null;
    // Takes the first ZSFX under root that has a non-null clip; failing that, any AudioSource with
    // a clip; otherwise null.
    foreach(var effect in root.GetComponentsInChildren<ZSFX>(true))
    {
      if(AccessTools.Field(typeof(ZSFX),"m_audioClips")?.GetValue(effect) is not AudioClip[] list) continue;
      foreach(var clip in list) if(clip)
      {
        var preset = From(effect.GetComponent<AudioSource>(),clip);
        // Use the centre of ZSFX's random gain and pitch ranges, clamped to AudioSource's
        // 0-1 gain and a 0.5-2 pitch.
        preset.Volume = Mathf.Clamp01((Number(effect,"m_minVol",1f) + Number(effect,"m_maxVol",1f)) * 0.5f);
        preset.Pitch = Mathf.Clamp((Number(effect,"m_minPitch",1f) + Number(effect,"m_maxPitch",1f)) * 0.5f,0.5f,2f);
        return preset;
      }
    }
    foreach(var audio in root.GetComponentsInChildren<AudioSource>(true)) if(audio.clip) return From(audio,audio.clip);
    return null;
  }
  /// <summary>
  /// Without a source, the defaults are no loop, volume and pitch 1, distances 1-15 and logarithmic
  /// rolloff; a source's max distance is clamped to 1-25.
  /// </summary>
  private static Preset From(AudioSource source,AudioClip clip) => new Preset { Clip = clip, Loop = source && source.loop, Volume = source ? source.volume : 1f, Pitch = source ? source.pitch : 1f, Min = source ? source.minDistance : 1f, Max = source ? Mathf.Clamp(source.maxDistance,1f,WispRules.MistRadius) : 15f, Rolloff = source ? source.rolloffMode : AudioRolloffMode.Logarithmic };
  private static Preset Resolve()
  {
    // Looks first at the ZNetScene prefab with a Demister, then at the enabled start-effect
    // prefabs of the Demister item's equip effect.
    var preset = In(WispVisual.Source()); if(preset != null) return preset;
    var native = WispVisual.NativeEffect();
    if(!native) return null;
    if(AccessTools.Field(typeof(StatusEffect),"m_startEffects")?.GetValue(native) is not EffectList start || start.m_effectPrefabs == null) return null;
    foreach(var data in start.m_effectPrefabs) if(data != null && data.m_enabled)
    { var found = In(data.m_prefab); if(found != null) return found; }
    return null;
  }
  internal void Tick(Vector3 position,bool lit)
  {
    // Any failure tears down the sound, waits 5 s before trying again and is logged only the first
    // time; the exception does not reach the caller.
    try { Update(position,lit); }
    catch(Exception exception)
    { Dispose(); retry = Time.realtimeSinceStartup + 5f; if(!errorReported) { errorReported = true; LanternPlugin.Instance.LoggerInfo("Wisp sound failed; visuals and mist clearing retained, retrying: " + exception.Message); } }
  }

  private void Update(Vector3 position,bool lit)
  {
    // When unlit, the gate resets and playback stops, so the next lighting plays the clip again
    // from the start.
    if(!lit) { gate.Start(false,false); if(audio && audio.isPlaying) audio.Stop(); return; }
    // Resolving is tried at most every 5 s, only while lit and without audio.
    if(!audio && Time.realtimeSinceStartup >= retry)
    {
      retry = Time.realtimeSinceStartup + 5f;
      var preset = Resolve();
      if(preset != null)
      {
        var clone = new GameObject("OctoPack_NativeWisplightSound");
        clone.transform.SetParent(parent,false);
        audio = clone.AddComponent<AudioSource>();
        audio.playOnAwake = false; audio.loop = preset.Loop; audio.clip = preset.Clip; audio.pitch = preset.Pitch;
        // Fully 3D with no doppler; max distance is never below min distance.
        audio.spatialBlend = 1f; audio.dopplerLevel = 0f; audio.minDistance = preset.Min; audio.maxDistance = Mathf.Max(preset.Min,preset.Max); audio.rolloffMode = preset.Rolloff; volume = preset.Volume;
        LanternPlugin.Instance.LoggerInfo("Wisp lantern sound resolved from native wisplight: " + preset.Clip.name + "; loop=" + preset.Loop);
      }
      else if(!reported) { reported = true; LanternPlugin.Instance.LoggerInfo("Native wisplight sound not loaded yet; will retry while lit."); }
    }

    if(!audio) return;
    audio.transform.localPosition = position;
    // Volume is the preset's volume times the square root of the SFX setting: 0.6 with SFX at 0.25
    // plays at 0.3.
    audio.volume = volume * Mathf.Sqrt(Mathf.Clamp01(AudioMan.GetSFXVolume()));
    // Play runs once per lit period, not on every Tick.
    if(gate.Start(true,true)) audio.Play();
  }
  /// <summary>
  /// Clearing audio lets a later lit Update resolve the sound again once the retry time has passed.
  /// </summary>
  public void Dispose() { gate.Start(false,false); if(audio) { audio.Stop(); UnityEngine.Object.Destroy(audio.gameObject); } audio = null; }
  private sealed class Preset { internal AudioClip Clip; internal bool Loop; internal AudioRolloffMode Rolloff; internal float Volume = 1f; internal float Pitch = 1f; internal float Min = 1f; internal float Max = 15f; }
}
