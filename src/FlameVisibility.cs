/*
 * Tunes particle systems and renderers through reflection so that flames keep simulating and stay
 * drawn. Particle reads the "main" module by name and sets its properties by name. Any property
 * that is missing or read-only is silently skipped, so these calls do nothing on types that lack
 * it. Renderer turns off dynamic occlusion and raises minParticleSize to at least 0.0015 where
 * that property exists.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    internal static class FlameVisibility
    {
        internal static void Particle(Component component)
        {
            var main=component.GetType().GetProperty("main")?.GetValue(component,null); if(main==null)return;
            SetEnum(main,"simulationSpace","Local"); SetEnum(main,"scalingMode","Hierarchy");
            SetEnum(main,"stopAction","None"); SetEnum(main,"cullingMode","AlwaysSimulate"); Set(main,"loop",true);
        }
        internal static void Renderer(Renderer renderer)
        {
            renderer.allowOcclusionWhenDynamic=false;
            var size=renderer.GetType().GetProperty("minParticleSize");
            if(size!=null&&size.CanWrite){var current=Convert.ToSingle(size.GetValue(renderer,null));size.SetValue(renderer,Math.Max(current,.0015f),null);}
        }
        static void SetEnum(object target,string name,string value)
        {var p=target.GetType().GetProperty(name); if(p!=null&&p.CanWrite)p.SetValue(target,Enum.Parse(p.PropertyType,value),null);}
        static void Set(object target,string name,object value)
        {var p=target.GetType().GetProperty(name); if(p!=null&&p.CanWrite)p.SetValue(target,value,null);}
    }
}
