/*
 * Builds a lantern's visuals under a mount transform. It either hands the work to WispCage and
 * WispVisual, or reads an embedded binary model resource holding material records, optional
 * textures and mesh parts. Load creates the materials, meshes and child objects, records each
 * created material, texture and mesh in the owned list, and appends ground-contact points to the
 * caller's list. Afterwards SetGlassOpacity fades or hides the glass, and SetLit switches
 * emission, the crystal tint and which flame is shown. Dispose destroys the recorded objects, the
 * wisp and any native flame, and Load calls it itself when reading fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using OctoPack;

namespace OctoPack_addon_Lantern
{
    internal sealed class LanternModel : IDisposable
    {
        /// <summary>
        /// lastGlassOpacity starts at -1, outside the clamped 0..1 range, so the first
        /// SetGlassOpacity call always writes the colour.
        /// </summary>
        private Material glassMaterial; private float lastGlassOpacity = -1f;
        /// <summary>
        /// Every material, texture and mesh that Load creates is recorded here so that Dispose can
        /// destroy it.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        private readonly List<MeshRenderer> glassRenderers = new List<MeshRenderer>();
        /// <summary>
        /// Filled only for variants above 0: the crystal (index 6) maps to white and material 7 to
        /// its emission colour, and SetLit restores these values when lit.
        /// </summary>
        private readonly Dictionary<Material,Color> crystalEmission = new Dictionary<Material,Color>();
        /// <summary>
        /// Variant 0 children that use materials 6 or 7 are kept here, inactive, until SetLit shows
        /// them.
        /// </summary>
        private readonly List<GameObject> flames = new List<GameObject>();
        private GameObject nativeFlame; private Transform mount;
        private int layer; private float height; private int variant;
        /// <summary>
        /// Set before CandleFlame is called, so the native flame is attempted once even if it
        /// returns nothing.
        /// </summary>
        private bool triedNative;
        private Color glassTint;
        private Material crystalMaterial;
        private WispVisual wisp;

        /// <summary>
        /// Appends to contacts without clearing it. When loadedMaterial is set it is cloned for
        /// every material, otherwise Standard is used. Variant 0 reads the resource with no suffix,
        /// and variant 2 reads "OctoPack_addon_Lantern.Model2".
        /// </summary>
        internal static LanternModel Load(Transform parent,int layer,float height,List<Vector3> contacts,Material loadedMaterial,int variant=0)
        {
            LanternModel result=new LanternModel{mount=parent,layer=layer,height=height,variant=variant};
            // Any failure disposes the partly built result and rethrows, so created objects are
            // destroyed rather than left behind.
            try
            {
                // Variant 6 has no model asset.
                if(variant==WispRules.Variant){Material wispMaterial=WispCage.Load(parent,layer,height,contacts,result.owned,loadedMaterial);result.wisp=new WispVisual(parent,layer,height,wispMaterial);return result;}
                const string resource="OctoPack_addon_Lantern.Model";
                using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(resource+(variant==0?string.Empty:variant.ToString())) ?? throw new FileNotFoundException("Custom lantern model missing"))
                using(BinaryReader reader=new BinaryReader(stream))
                {
                    // The header is two Int32 values, a fixed tag and version 1, and any mismatch
                    // rejects the resource.
                    if(reader.ReadInt32()!=0x4C414E54 || reader.ReadInt32()!=1) throw new InvalidDataException("Lantern model format");
                    // Exactly nine materials are required because later code refers to glass (3),
                    // crystal (6) and material 7 by position.
                    int materialCount=reader.ReadInt32(); if(materialCount!=9) throw new InvalidDataException("Lantern materials");
                    // An unsupported Standard is set to a real null, so the ?? fallback chain
                    // further down moves on to the legacy shaders.
                    Shader standard=Shader.Find("Standard"); if(standard && !standard.isSupported) standard=null;
                    if(!loadedMaterial && !standard) throw new InvalidOperationException("No loaded lantern/backpack material");
                    Material[] materials=new Material[materialCount];
                    // Each material record holds a name, an RGBA colour, metallic, gloss and an
                    // RGB emission, then a width and height, then pixel bytes when the width is
                    // not zero.
                    for(int i=0;i<materialCount;i++)
                    {
                        string name=reader.ReadString();
                        Color c=new Color(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
                        float metallic=reader.ReadSingle(),gloss=reader.ReadSingle();
                        Color emission=new Color(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
                        Material m=loadedMaterial?new Material(loadedMaterial):new Material(standard);
                        m.name="OctoPack_Lantern_"+name;
                        // For variants above 0, every material except glass is switched to
                        // Standard when it is available.
                        if(variant>0 && i!=3 && standard) m.shader=standard;
                        // Disabling only the keyword leaves the loaded material's BumpMap object assigned.
                        m.DisableKeyword("_NORMALMAP"); if(m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap",null); m.renderQueue=2000; m.SetOverrideTag("RenderType","Opaque"); m.DisableKeyword("_ALPHATEST_ON"); m.DisableKeyword("_ALPHABLEND_ON"); m.DisableKeyword("_ALPHAPREMULTIPLY_ON"); m.DisableKeyword("_EMISSION"); m.DisableKeyword("_METALLICGLOSSMAP");
                        // Clears texture slots that a cloned loadedMaterial may carry, so only
                        // textures from this file appear.
                        foreach(string property in new[]{"_MainTex","_MetallicGlossMap","_MetalGlossMap","_MetalTex","_EmissionMap"}) if(m.HasProperty(property)) m.SetTexture(property,null);
                        // Resets the blend state to opaque. Transparent materials are switched
                        // back below.
                        if(m.HasProperty("_Mode")) m.SetFloat("_Mode",0f); if(m.HasProperty("_SrcBlend")) m.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.One); if(m.HasProperty("_DstBlend")) m.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.Zero); if(m.HasProperty("_ZWrite")) m.SetInt("_ZWrite",1);
                        result.owned.Add(m); materials[i]=m;
                        // The file's glass tint is kept for SetGlassOpacity even though the glass
                        // material itself is replaced after the loop.
                        if(i==3){result.glassMaterial=m;result.glassTint=c;}
                        m.SetColor("_Color",c); m.SetFloat("_Metallic",metallic); m.SetFloat("_Glossiness",gloss);
                        int width=reader.ReadInt32(),textureHeight=reader.ReadInt32();
                        // A width of 0 means the material has no texture data.
                        if(width!=0)
                        {
                            bool crystalTexture=variant>0 && i==6;
                            // Crystal textures must be 512 square and all others 64 square. At 4
                            // bytes per pixel, a 64 texture reads 16384 bytes.
                            if(width!=(crystalTexture?512:64) || textureHeight!=width) throw new InvalidDataException("Lantern texture size");
                            byte[] compressed=reader.ReadBytes(width*textureHeight*4); if(compressed.Length!=width*textureHeight*4) throw new EndOfStreamException();
                            Texture2D texture=LanternTexture.Create(width,textureHeight,compressed,crystalTexture,false,m.name);
                            result.owned.Add(texture);
                            m.mainTexture=texture;
                            // The texture carries the colour, so the tint is set to white. A
                            // translucent material gets its file colour back below.
                            m.SetColor("_Color",Color.white);
                            // The bundled normal map is in crystal-face atlas UVs, so it is bound only to the crystal.
                            if(crystalTexture)
                            {
                                if(standard) m.shader=standard;
                                using(Stream nstream=Assembly.GetExecutingAssembly().GetManifestResourceStream("OctoPack_addon_Lantern.Normal"+variant.ToString()))
                                using(BinaryReader nreader=new BinaryReader(nstream ?? throw new FileNotFoundException("Crystal normal missing")))
                                {
                                    // The normal resource must hold 1024*1024 bytes, which is
                                    // 512*512 pixels at 4 bytes each.
                                    byte[] ncompressed=nreader.ReadBytes(1024*1024); if(ncompressed.Length!=1024*1024) throw new EndOfStreamException();
                                    Texture2D normalMap=LanternTexture.Create(512,512,ncompressed,true,true,"Lantern_Crystal_Normal");
                                    result.owned.Add(normalMap);
                                    m.SetTexture("_BumpMap",normalMap);
                                    m.SetFloat("_BumpScale",0.65f);
                                    // The normal map is always bound, but the keyword that enables
                                    // it follows the BumpMaps setting at load time.
                                    if(LanternPlugin.Instance.BumpMaps.Value) m.EnableKeyword("_NORMALMAP");
                                    m.SetFloat("_Glossiness",0.79f);m.SetFloat("_Metallic",0f);
                                }
                            }
                        }
                        // An alpha below 1 selects premultiplied transparency: mode 3,
                        // One/OneMinusSrcAlpha blending, no depth write and the transparent queue.
                        if(c.a<1f)
                        {
                            Shader transparent=standard ?? Shader.Find("Legacy Shaders/Transparent/Diffuse") ?? Shader.Find("Sprites/Default");
                            if(transparent) m.shader=transparent;
                            m.SetColor("_Color",c);
                            m.SetFloat("_Mode",3f);
                            m.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.One);
                            m.SetInt("_DstBlend",(int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                            m.SetInt("_ZWrite",0);
                            m.SetOverrideTag("RenderType","Transparent"); m.EnableKeyword("_ALPHAPREMULTIPLY_ON"); m.renderQueue=(int)UnityEngine.Rendering.RenderQueue.Transparent;
                        }
                        // Opaque materials other than 6 and 7 are registered by surface kind: 0
                        // and 1 as Metal, 2 as Leather, 5 as Cloth, the rest as Stone. The lambdas
                        // read the current settings on each call.
                        if(c.a>=1f && i!=6 && i!=7)
                        {
                            LanternPlugin settings=LanternPlugin.Instance;
                            OctoPack.SurfaceNormals.Register(m,i==0||i==1?"Metal":i==2?"Leather":i==5?"Cloth":"Stone",()=>settings.BumpMaps.Value,()=>settings.BumpStrength.Value);
                        }
                        // Textured materials in variants above 0 reuse their texture as the
                        // emission mask. The crystal uses intensity .6 for variant 2, .45 for
                        // variant 1 and .55 otherwise, and other textured materials use 2.
                        // Untextured materials use their emission times 2.
                        if(emission.maxColorComponent>0)
                        {
                            m.EnableKeyword("_EMISSION");
                            // Cutout textures are white where light escapes. Reuse that atlas mask for emission.
                            if(variant>0 && m.mainTexture && m.HasProperty("_EmissionMap")){m.SetTexture("_EmissionMap",m.mainTexture);m.SetColor("_EmissionColor",Color.white*(i==6?(variant==2?.6f:variant==1?.45f:.55f):2f));} else m.SetColor("_EmissionColor",emission*2f);
                        }
                    }
                    // The crystal is stored with white because SetLit scales it by the CrystalGlow
                    // setting. Material 7 is stored with the emission colour set in the loop.
                    if(variant>0){result.crystalMaterial=materials[6];if(materials[6].HasProperty("_EmissionMap")) materials[6].SetTexture("_EmissionMap",materials[6].mainTexture);result.crystalEmission[materials[6]]=Color.white;result.crystalEmission[materials[7]]=materials[7].GetColor("_EmissionColor");}
                    // Slot 3 is replaced by LanternGlass for every variant. The material read from
                    // the file stays in owned and is destroyed by Dispose.
                    Material glass=LanternGlass.Material(result.glassTint); result.owned.Add(glass); materials[3]=glass;result.glassMaterial=glass;
                    // Accepts 1 to 2000 parts.
                    int parts=reader.ReadInt32(); if(parts<1 || parts>2000) throw new InvalidDataException("Lantern part count");
                    // Multiplies model coordinates so that 0.274216 model units span the requested
                    // height. For example, a height of 0.548432 gives a scale of 2.
                    float modelScale=height/0.274216f;
                    for(int i=0;i<parts;i++)
                    {
                        // Each part holds a name, a material index, a vertex count,
                        // position/normal/uv per vertex, then a triangle index count and its
                        // indices.
                        string name=reader.ReadString(); int material=reader.ReadInt32(),count=reader.ReadInt32();
                        if(material<0 || material>=materialCount || count<1 || count>10000) throw new InvalidDataException("Lantern vertices");
                        Vector3[] vertices=new Vector3[count],normals=new Vector3[count]; Vector2[] uv=new Vector2[count];
                        for(int v=0;v<count;v++)
                        {
                            vertices[v]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle())*modelScale;
                            normals[v]=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle()); uv[v]=new Vector2(reader.ReadSingle(),reader.ReadSingle());
                        }
                        // The index count must be 3 to 30000 and a multiple of 3 so that it forms
                        // whole triangles.
                        int triangleCount=reader.ReadInt32(); if(triangleCount<3 || triangleCount>30000 || triangleCount%3!=0) throw new InvalidDataException("Lantern triangles");
                        int[] triangles=new int[triangleCount];
                        for(int t=0;t<triangleCount;t++){triangles[t]=reader.ReadInt32(); if(triangles[t]<0 || triangles[t]>=count) throw new InvalidDataException("Lantern index");}
                        // Variant 0 glass parts are still read and checked, which keeps the stream
                        // aligned, but their geometry is replaced by LanternGlass.Build.
                        if(material==3 && variant==0) LanternGlass.Build(modelScale,out vertices,out normals,out uv,out triangles);
                        Mesh mesh=new Mesh{name=name,vertices=vertices,normals=normals,uv=uv,triangles=triangles};
                        mesh.RecalculateTangents(); mesh.RecalculateBounds(); result.owned.Add(mesh);
                        // worldPositionStays is false, so the mesh's scaled coordinates act as
                        // offsets local to the mount.
                        GameObject child=new GameObject(name){layer=layer}; child.transform.SetParent(parent,false);
                        MeshFilter filter=child.AddComponent<MeshFilter>(); filter.sharedMesh=mesh;
                        MeshRenderer renderer=child.AddComponent<MeshRenderer>(); renderer.sharedMaterial=materials[material];
                        if(material==3) result.glassRenderers.Add(renderer);
                        // Glass and crystal are never solid. Material 7 is solid only for variants
                        // 1, 2, 3 and 5 or above.
                        bool solid=material!=3 && material!=6 && (variant==4?material!=7:(variant>0 || material!=7));
                        // Variant 0 adds LanternHousing only to materials 0 and 1. Other variants
                        // add it to every solid part.
                        if(variant==0?(material==0 || material==1):solid) child.AddComponent<LanternHousing>();
                        // The shadow mode is set through reflection by enum name and skipped if
                        // the property is absent. Variant 0 turns it off for 0, 1, 3, 6 and 7,
                        // while other variants use TwoSided for solid parts and Off otherwise.
                        PropertyInfo shadows=renderer.GetType().GetProperty("shadowCastingMode");
                        if(shadows!=null) shadows.SetValue(renderer,Enum.Parse(shadows.PropertyType,
                            variant==0?(material==0||material==1||material==3||material==6||material==7?"Off":"On"):solid?"TwoSided":"Off"),null);
                        // Variant 0 flame parts start hidden and add no contacts.
                        if(variant==0 && (material==6 || material==7)){result.flames.Add(child);child.SetActive(false);continue;}
                        // Samples every sixth vertex that lies below -0.07 model units, skipping
                        // material 2 parts, as a ground contact.
                        if(variant==0 && material!=2)
                            for(int v=0;v<vertices.Length;v+=6) if(vertices[v].y<-0.07f*modelScale) contacts.Add(vertices[v]);
                    }
                    // Variants above 0 build contacts from five rings instead of using mesh
                    // vertices.
                    if(variant>0)
                    {
                        // Variant 2 uses 4 points per ring, variant 1 uses 8 and the others use 6.
                        // The ring radius also depends on the variant.
                        int contactsPerLevel=variant==2?4:variant==1?8:6; float r=variant==2?.065f:variant==1?.052f:variant==3?.044f:variant==4?.038f:.059f;
                        float[] contactY={-0.063f,variant==4?-.115f:-.1f,-0.226f,-0.258f,-0.274f},contactR={r*.47f,r+.003f,r+.003f,r*.4f,0f};
                        for(int level=0;level<contactY.Length;level++)for(int i=0;i<contactsPerLevel;i++)
                        {
                            // Angles start half a step in. With 4 per ring, a is 45°, 135° and so
                            // on, and b is the next corner. Each step adds a corner and the chord
                            // midpoint, so variant 2 yields 8 points per ring. The last ring has
                            // radius 0, so it adds points that all sit at the centre.
                            float a=Mathf.PI/contactsPerLevel+i*2*Mathf.PI/contactsPerLevel;
                            float b=a+2*Mathf.PI/contactsPerLevel;
                            Vector3 first=new Vector3(Mathf.Cos(a)*contactR[level],contactY[level],Mathf.Sin(a)*contactR[level])*modelScale;
                            Vector3 second=new Vector3(Mathf.Cos(b)*contactR[level],contactY[level],Mathf.Sin(b)*contactR[level])*modelScale;
                            contacts.Add(first); contacts.Add((first+second)*.5f);
                        }
                    }
                    // The whole resource must be consumed. Extra bytes count as a format error.
                    if(stream.Position!=stream.Length) throw new InvalidDataException("Trailing lantern data");
                }
                return result;
            }
            catch
            {
                result.Dispose();
                throw;
            }
        }
        /// <summary>
        /// The renderers are toggled on every call, but the material colour is rewritten only when
        /// the clamped value changes.
        /// </summary>
        internal void SetGlassOpacity(float opacity)
        {
            opacity=Math.Max(0f,Math.Min(1f,opacity));
            foreach(MeshRenderer glass in glassRenderers) if(glass) glass.enabled=opacity>0f;   // fully removed at slider zero, no invisible blocker
            if(lastGlassOpacity==opacity) return; lastGlassOpacity=opacity;
            // Keeps the file's RGB tint and replaces only the alpha.
            if(glassMaterial) {Color newTint=glassTint;newTint.a=opacity;glassMaterial.SetColor("_Color",newTint);}
        }
        /// <summary>
        /// The visible flag is passed only to the wisp. Everything else follows lit.
        /// </summary>
        internal void SetLit(bool lit,bool visible=true)
        {
            wisp?.Tick(lit,visible);
            // The crystal's white is scaled by CrystalGlow*0.5, so a setting of 2 gives white*1.
            // When unlit, the emission is set to black and the keyword is disabled.
            foreach(KeyValuePair<Material,Color> emission in crystalEmission) {float scale=ReferenceEquals(emission.Key,crystalMaterial)?LanternPlugin.Instance.CrystalGlow.Value*.5f:1f;emission.Key.SetColor("_EmissionColor",lit?emission.Value*scale:Color.black);if(lit)emission.Key.EnableKeyword("_EMISSION");else emission.Key.DisableKeyword("_EMISSION");}
            // A largely unlit flask should not retain a fully white diffuse layer.
            if(crystalMaterial) crystalMaterial.SetColor("_Color",Color.white*(lit?1f:.35f));
            // The resin candle flame applies only to variant 0 with the setting on.
            bool nativeAvailable=variant==0 && LanternPlugin.Instance && LanternPlugin.Instance.UseResinCandleFlame.Value;
            // Waits until ZNetScene.instance exists, then makes a single attempt.
            if(nativeAvailable && !triedNative && ZNetScene.instance) {triedNative=true;nativeFlame=NativeLanternVisuals.CandleFlame(mount,layer,height);}
            if(nativeFlame && nativeFlame.activeSelf!=(lit && nativeAvailable)) nativeFlame.SetActive(lit && nativeAvailable);
            // The part flames appear when lit and the native flame is either not wanted or was not
            // created.
            bool showCube=lit && (!nativeAvailable || !nativeFlame);
            foreach(GameObject flame in flames) if(flame.activeSelf!=showCube) flame.SetActive(showCube);
        }
        /// <summary>
        /// Unity's Destroy takes effect at the end of the frame. The lists are cleared, so a second
        /// call finds nothing recorded.
        /// </summary>
        public void Dispose()
        {
            wisp?.Dispose(); wisp=null;
            if(nativeFlame) UnityEngine.Object.Destroy(nativeFlame);
            nativeFlame=null;
            foreach(UnityEngine.Object o in owned) if(o) UnityEngine.Object.Destroy(o);
            owned.Clear(); crystalEmission.Clear(); flames.Clear(); glassRenderers.Clear(); glassMaterial=null;
        }
    }
}
