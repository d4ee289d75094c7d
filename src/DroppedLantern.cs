/*
 * Replaces how a marked lantern item looks while it lies dropped in the world, and leaves the item
 * and its pickup in place. On the first build, the item's renderer and light enabled states are
 * captured. After that, the custom model is rebuilt whenever the effective height changes. The
 * native renderers and lights are hidden again every frame. Turning the plugin off, unmarking the
 * item or a failed build restores the native look. After a failure, another attempt waits ten
 * seconds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OctoPack_addon_Lantern {
internal sealed class DroppedLantern:MonoBehaviour {
 /// <summary>
 /// Skipped in batch mode, and the component is never added twice.
 /// </summary>
 internal static void Ensure(ItemDrop item){if(!item||!LanternPlugin.Instance||Application.isBatchMode||!LanternItems.Marked(item.m_itemData))return;if(!item.GetComponent<DroppedLantern>())item.gameObject.AddComponent<DroppedLantern>().drop=item;}
 ItemDrop drop;Transform visual;LanternModel model;float height=-1f,nextRetry;Vector3 basePoint;Material source;
 readonly Dictionary<Renderer,bool> renderers=new Dictionary<Renderer,bool>();
 readonly Dictionary<Component,bool> lights=new Dictionary<Component,bool>();
 /// <summary>
 /// The source material is the first one with a render queue below 2500, which skips transparent
 /// materials.
 /// </summary>
 void Capture(){foreach(var r in drop.GetComponentsInChildren<Renderer>(true)){renderers[r]=r.enabled;if(!source&&r is MeshRenderer)foreach(var m in r.sharedMaterials){if(m&&m.renderQueue<2500){source=m;break;}}}
  basePoint=LanternColliderFit.NativeBase(drop);foreach(var c in drop.GetComponentsInChildren<Component>(true)){if(c&&c.GetType().FullName=="UnityEngine.Light")lights[c]=Convert.ToBoolean(LanternLight.Get(c,"enabled"));}}
 void LateUpdate(){var p=LanternPlugin.Instance;if(!p||!drop){Restore();Destroy(this);return;}if(!p.Enabled.Value||!LanternItems.Marked(drop.m_itemData)){Restore();return;}if(Time.realtimeSinceStartup<nextRetry)return;
  try {
   LanternItems.Decorate(drop.m_itemData);
   // Capture runs only while nothing has been recorded yet. Capturing again after hiding would
   // record the renderers as off, and Restore would then leave them hidden.
   if(model==null||Mathf.Abs(height-p.EffectiveHeight*BackpackBridge.PackScale())>.001f){if(renderers.Count==0)Capture();ClearModel();height=p.EffectiveHeight*BackpackBridge.PackScale();var wrapper=new GameObject("OctoPack_DroppedLanternModel");visual=wrapper.transform;visual.SetParent(drop.transform,false);visual.localScale=LanternSizing.Compensate(Vector3.one,drop.transform.lossyScale);
    // The offset is divided by the wrapper's world Y scale, so the model sits .992 of its height
    // above the native base in world units.
    visual.localPosition=basePoint+Vector3.up*(height*.992f/Mathf.Max(.001f,Mathf.Abs(drop.transform.lossyScale.y)));
    model=LanternModel.Load(visual,drop.gameObject.layer,height,new List<Vector3>(),source,LanternVariants.Of(drop.m_itemData));}
   foreach(var r in renderers){if(r.Key)r.Key.enabled=false;}
   foreach(var l in lights){if(l.Key)LanternLight.Set(l.Key,"enabled",false);}
   model.SetGlassOpacity(p.GlassOpacity.Value);
   model.SetLit(false,true);
  } catch(Exception e){Restore();nextRetry=Time.realtimeSinceStartup+10f;p.LoggerInfo("Dropped custom lantern visual failed; native item/pickup retained: "+e);}
 }
 /// <summary>
 /// Destroying the wrapper alone doesn't dispose the model, so both steps are needed.
 /// </summary>
 void ClearModel(){if(visual)Destroy(visual.gameObject);visual=null;model?.Dispose();model=null;}
 void Restore(){ClearModel();foreach(var r in renderers){if(r.Key)r.Key.enabled=r.Value;}foreach(var l in lights){if(l.Key)LanternLight.Set(l.Key,"enabled",l.Value);}}
 void OnDestroy(){Restore();}
}
}
