/*
 * Builds and caches up to six cube-map light cookies, one per variant, from binary resources
 * embedded in the assembly. Get reuses a cached cookie when its strength matches within 0.0001.
 * Otherwise it destroys the old cookie and rebuilds one from the resource. Dispose destroys every
 * cookie and resets each strength to -1, so the next Get always rebuilds. Only the first byte of
 * each four-byte texel is used.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    // Housing light cookie, delivered and validated as a binary resource.
    internal static class HousingCookie
    {
        static readonly Cubemap[] cookies=new Cubemap[6];
        static readonly float[] strengths={-1,-1,-1,-1,-1,-1};
        internal static float Transmission(byte value,float strength)
        {
            // strength is clamped to the range 0 to 1 and blends from full transmission toward the
            // byte's own level. For example, byte 0 at strength 0.5 gives 1-0.5·1 = 0.5. Strength
            // 0 always gives 1.
            return 1-Math.Max(0,Math.Min(1,strength))*(1-value/255f);
        }
        internal static Cubemap Get(float strength,int variant=0)
        {
            // Any variant outside 0–5 falls back to 0, whose resource name has no suffix.
            if(variant<0 || variant>5)variant=0;
            if(cookies[variant] && Math.Abs(strengths[variant]-strength)<.0001f)return cookies[variant];
            if(cookies[variant])UnityEngine.Object.Destroy(cookies[variant]);
            strengths[variant]=strength;
            string resourceName="OctoPack_addon_Lantern.HousingCookie"+(variant==0?"":variant.ToString());
            using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName)??throw new FileNotFoundException("Housing projection missing"))
            using(var reader=new BinaryReader(stream))
            {
                // The header must match a fixed tag and a face size of 64. Anything else throws
                // instead of producing a partial texture.
                if(reader.ReadInt32()!=0x43414745)throw new InvalidDataException("Housing cookie format");
                int size=reader.ReadInt32();if(size!=64)throw new InvalidDataException("Housing cookie size");
                var cookie=new Cubemap(size,TextureFormat.RGBA32,false);cookie.name="OctoPack_LanternHousing";
                cookie.filterMode=FilterMode.Bilinear;cookie.wrapMode=TextureWrapMode.Clamp;
                for(int face=0;face<6;face++)
                {
                    var pixels=new Color[size*size];
                    for(int ray=0;ray<pixels.Length;ray++)
                    {
                        byte center=reader.ReadByte();reader.ReadByte();reader.ReadByte();reader.ReadByte();
                        float transmission=Transmission(center,strength);
                        pixels[ray]=new Color(transmission,transmission,transmission,transmission);
                    }
                    cookie.SetPixels(pixels,(CubemapFace)face);
                }
                // Apply is called with makeNoLongerReadable set to true, which uploads the pixels
                // and drops the CPU copy. So a new strength has to be rebuilt from the resource
                // rather than rewritten in place.
                cookie.Apply(false,true);cookies[variant]=cookie;return cookie;
            }
        }
        internal static void Dispose()
        {for(int i=0;i<6;i++){if(cookies[i])UnityEngine.Object.Destroy(cookies[i]);cookies[i]=null;strengths[i]=-1;}}
    }
}
