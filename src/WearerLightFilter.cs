/*
 * Moves the renderers under one player onto an unused, unnamed layer between 16 and 30, then edits
 * the culling masks of scene lights and cameras so each one still sees that layer only when its
 * first recorded mask held a layer those renderers came from. Lights on objects named
 * OctoPack_LanternLight or OctoPack_LanternWearerLight are never edited. The static live list and
 * masks table are shared by every filter; Tick rescans the wearer every half second, and the
 * shared mask pass runs at most once a second. Dispose restores layers and masks.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
namespace OctoPack_addon_Lantern;
internal sealed class WearerLightFilter : IDisposable
{
  private static float nextMaskScan;
  private static readonly List<WearerLightFilter> live = [];
  private static readonly Dictionary<Component, Mask> masks = [];

  private readonly Player wearer;
  private readonly Dictionary<GameObject,int> objects = [];
  internal readonly int Layer;
  internal int SourceMask;
  private float nextScan;
  private bool disposed;
  internal int Bit => 1 << Layer;

  private WearerLightFilter(Player player,int layer)
  {
    wearer = player;
    Layer = layer;
    live.Add(this);
  }

  internal static WearerLightFilter TryCreate(Player player)
  {
    var used = 0;
    foreach(var transform in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include,FindObjectsSortMode.None))
    {
      used |= 1 << transform.gameObject.layer;
    }

    foreach(var mine in live) used |= mine.Bit;
    // Takes the highest layer from 30 down to 16 that no object uses, no live filter holds and
    // that has no name; if there is none, it logs this and returns null.
    for(var layer = 30;layer >= 16;layer--)
    {
      if((used & (1 << layer)) != 0 || !string.IsNullOrEmpty(LayerMask.LayerToName(layer))) continue;
      var created = new WearerLightFilter(player,layer);
      // If the first scan throws, the filter leaves live and its changes are undone before the
      // error is passed on.
      try { created.Refresh(); } catch { created.Dispose(); throw; }
      LanternPlugin.Instance.LoggerInfo($"Lantern wearer-only filtering using render layer {layer} for {player.name}");
      return created;
    }
    LanternPlugin.Instance.LoggerInfo("No unused unnamed render layer available; lantern keeps normal shadows. Other lights remain unchanged.");
    return null;
  }

  internal void Tick()
  {
    if(Time.realtimeSinceStartup < nextScan) return;
    nextScan = Time.realtimeSinceStartup + 0.5f;
    Refresh();
  }

  private void Refresh()
  {
    if(!wearer) return;
    foreach(var renderer in wearer.GetComponentsInChildren<Renderer>(true))
    {
      var gameObject = renderer.gameObject;
      // Lantern housing and shadow-proxy parts keep their layer, and each object is moved only
      // once, with its first layer remembered.
      if(renderer.GetComponent<LanternHousing>() || renderer.GetComponent<LanternShadowProxyMember>() || objects.ContainsKey(gameObject)) continue;
      var physics = false;
      foreach(var component in gameObject.GetComponents<Component>())
      {
        if(!component) continue;
        var name = component.GetType().Name;
        // Objects with a component whose type name ends in Collider, a Rigidbody or a Character
        // are logged and left on their layer.
        if(name.EndsWith("Collider",StringComparison.Ordinal) || name == "Rigidbody" || component is Character) { physics = true; break; }
      }
      if(physics) { LanternPlugin.Instance.LoggerInfo($"Lantern shadow filter skipped physics renderer {gameObject.name}"); continue; }
      objects.Add(gameObject,gameObject.layer);
      SourceMask |= 1 << gameObject.layer;
      gameObject.layer = Layer;
    }
    if(Time.realtimeSinceStartup >= nextMaskScan)
    {
      nextMaskScan = Time.realtimeSinceStartup + 1f;
      SynchronizeMasks();
    }
  }

  private static bool CustomLamp(Component component) => component.gameObject.name == "OctoPack_LanternLight" || component.gameObject.name == "OctoPack_LanternWearerLight";

  private static void SynchronizeMasks()
  {
    foreach(var found in UnityEngine.Object.FindObjectsByType(LanternLight.EngineType("Light"),FindObjectsInactive.Include,FindObjectsSortMode.None))
    {
      if(found is Component light && light && !CustomLamp(light)) UpdateMask(light);
    }
    foreach(var found in UnityEngine.Object.FindObjectsByType(LanternLight.EngineType("Camera"),FindObjectsInactive.Include,FindObjectsSortMode.None))
      if(found is Component camera && camera) UpdateMask(camera);
  }

  private static void UpdateMask(Component target)
  {
    // A target's Original is read once, the first time it is seen, and kept until no filter is
    // live.
    if(!masks.TryGetValue(target,out var mask))
    {
      var original = LanternLight.Get(target,"cullingMask");
      if(original == null) return;
      mask = new Mask { Target = target, Original = Convert.ToInt32(original) };
      masks.Add(target,mask);
    }
    var current = Convert.ToInt32(LanternLight.Get(target,"cullingMask"));
    var owned = 0;
    var desired = 0;
    // Apply keeps bits outside every filter's layer and sets a filter's bit only when the target's
    // Original shares a layer with that filter's SourceMask: current 0b1111, owned 0b1100 and
    // desired 0b0100 give 0b0111.
    foreach(var mine in live)
    {
      owned |= mine.Bit;
      if((mask.Original & mine.SourceMask) != 0) desired |= mine.Bit;
    }
    LanternLight.Set(target,"cullingMask",WearerMaskPolicy.Apply(current,owned,desired));
  }

  public void Dispose()
  {
    if(disposed) return;
    disposed = true;
    // Objects that something else has moved off this layer are left where they are.
    foreach(var pair in objects)
      if(pair.Key && pair.Key.layer == Layer) pair.Key.layer = pair.Value;
    objects.Clear();
    live.Remove(this);
    foreach(var mask in masks.Values)
    {
      if(!mask.Target) continue;
      var current = Convert.ToInt32(LanternLight.Get(mask.Target,"cullingMask"));
      // Sets this filter's bit on each target back to what Original held for that bit.
      LanternLight.Set(mask.Target,"cullingMask",WearerMaskPolicy.Apply(current,Bit,mask.Original));
    }
    if(live.Count == 0) masks.Clear();
    else SynchronizeMasks();
  }

  private sealed class Mask
  {
    internal Component Target;
    internal int Original;
  }
}

internal static class WearerMaskPolicy
{
  internal static int Apply(int current,int ownedBits,int desired) => (current & ~ownedBits) | (desired & ownedBits);
  internal static int World(int bit) => ~bit;
}
