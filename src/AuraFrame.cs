/*
 * Builds each aura visual as plain geometry on the CPU. Effects for kinds 1 to 5 implement
 * IAuraEffect and, when evaluated at an age, add soft dots and textured quads to a shared
 * AuraFrame. AuraSprites supplies procedural alpha shapes that those entries choose by sprite
 * index. AuraRules holds the gameplay numbers for strength, range, cost reduction and the blessing
 * text. BackpackBridge reaches into the OctoPack backpack plugin for slot checks, scale, the pack
 * root and, by reflection, its asset. Only Clear resets the frame's counts, so it must run before
 * a frame is rebuilt or the budgets fill up and throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace OctoPack_addon_Lantern {
internal struct AuraVec {
 internal float X, Y, Z;
 internal AuraVec(float x,float y,float z){X=x;Y=y;Z=z;}
 public static AuraVec operator +(AuraVec a,AuraVec b){return new AuraVec(a.X+b.X,a.Y+b.Y,a.Z+b.Z);}
 public static AuraVec operator -(AuraVec a,AuraVec b){return new AuraVec(a.X-b.X,a.Y-b.Y,a.Z-b.Z);}
 public static AuraVec operator *(AuraVec a,float b){return new AuraVec(a.X*b,a.Y*b,a.Z*b);}
 internal static AuraVec Lerp(AuraVec a,AuraVec b,float t){return a+(b-a)*t;}
 /// <summary>
 /// Polar puts a point on a horizontal circle, with the angle in radians in the XZ plane and y
 /// passed through: r=2, a=0 gives (2,y,0), and a=Tau/4 gives about (0,y,2).
 /// </summary>
 internal static AuraVec Polar(float r,float a,float y){return new AuraVec(r*AuraMath.Cos(a),y,r*AuraMath.Sin(a));}
}
internal struct AuraTint {
 internal float R,G,B,A;
 internal AuraTint(float r,float g,float b,float a=1f){R=r;G=g;B=b;A=a;}
 /// <summary>
 /// Opacity scales only alpha. Lerp blends all four channels without clamping, so a t outside 0..1
 /// extrapolates.
 /// </summary>
 internal AuraTint Opacity(float a){return new AuraTint(R,G,B,A*a);}
 internal static AuraTint Lerp(AuraTint a,AuraTint b,float t){return new AuraTint(AuraMath.Lerp(a.R,b.R,t),AuraMath.Lerp(a.G,b.G,t),AuraMath.Lerp(a.B,b.B,t),AuraMath.Lerp(a.A,b.A,t));}
}
internal interface IAuraEffect {
 float Duration{get;}
 void Evaluate(float age,AuraFrame frame,bool reduced);
}
internal struct AuraDot {
 internal AuraVec Position;internal float Radius,Stretch,Angle;internal AuraTint Color;internal int Sprite;internal bool Smoke;
}
internal struct AuraQuad {
 internal AuraVec A,B,C,D;internal AuraTint Color,ColorB,ColorC,ColorD;internal int Sprite;
}
/// <summary>
/// The arrays have fixed sizes of 768 dots and 2400 quads. Only the first DotCount and QuadCount
/// entries are valid, and entries past the counts are left stale.
/// </summary>
internal sealed class AuraFrame {
 internal readonly AuraDot[] Dots=new AuraDot[768];
 internal readonly AuraQuad[] Quads=new AuraQuad[2400];
 internal int DotCount,QuadCount;
 internal void Clear(){DotCount=QuadCount=0;}
 /// <summary>
 /// Entries with alpha at or below .0005, or with a radius of zero or less, are culled before the
 /// capacity check, so they use no budget. A 769th visible dot throws instead of being dropped.
 /// </summary>
 internal void Dot(AuraVec p,float radius,AuraTint color,int sprite=0,float stretch=1f,float angle=0f,bool smoke=false){if(color.A<=.0005f||radius<=0f)return;if(DotCount==Dots.Length)throw new InvalidOperationException("Aura particle budget exceeded");Dots[DotCount++]=new AuraDot{Position=p,Radius=radius,Color=color,Sprite=sprite,Stretch=stretch,Angle=angle,Smoke=smoke};}
 internal void Quad(AuraVec a,AuraVec b,AuraVec c,AuraVec d,AuraTint color,int sprite=3){if(color.A<=.0005f)return;if(QuadCount==Quads.Length)throw new InvalidOperationException("Aura surface budget exceeded");Quads[QuadCount++]=new AuraQuad{A=a,B=b,C=c,D=d,Color=color,ColorB=color,ColorC=color,ColorD=color,Sprite=sprite};}
 /// <summary>
 /// A Sheet is culled only when all four corner alphas are at or below the threshold, so a quad
 /// that fades out along one edge is still kept.
 /// </summary>
 internal void Sheet(AuraVec a,AuraVec b,AuraVec c,AuraVec d,AuraTint ca,AuraTint cb,AuraTint cc,AuraTint cd,int sprite){if(Math.Max(Math.Max(ca.A,cb.A),Math.Max(cc.A,cd.A))<=.0005f)return;if(QuadCount==Quads.Length)throw new InvalidOperationException("Aura surface budget exceeded");Quads[QuadCount++]=new AuraQuad{A=a,B=b,C=c,D=d,Color=ca,ColorB=cb,ColorC=cc,ColorD=cd,Sprite=sprite};}
 /// <summary>
 /// The corners run around the edge as a−sideA, a+sideA, b+sideB, b−sideB, so the strip has
 /// half-width sideA at a and sideB at b and can taper.
 /// </summary>
 internal void Band(AuraVec a,AuraVec b,AuraVec sideA,AuraVec sideB,AuraTint color,int sprite=3){Quad(a-sideA,a+sideA,b+sideB,b-sideB,color,sprite);}
 /// <summary>
 /// The second band turns both side vectors a quarter turn about Y, (x,y,z)→(−z,y,x), which gives
 /// an X-shaped cross-section that uses two quad slots. For example, (1,0,0) becomes (0,0,1).
 /// </summary>
 internal void CrossBand(AuraVec a,AuraVec b,AuraVec sideA,AuraVec sideB,AuraTint color){Band(a,b,sideA,sideB,color);Band(a,b,new AuraVec(-sideA.Z,sideA.Y,sideA.X),new AuraVec(-sideB.Z,sideB.Y,sideB.X),color);}
}
internal static class AuraMath {
 internal const float Tau=6.2831855f;
 internal static float Sin(float x){return (float)Math.Sin(x);}
 internal static float Cos(float x){return (float)Math.Cos(x);}
 internal static float Clamp(float x){return Math.Max(0f,Math.Min(1f,x));}
 /// <summary>
 /// Values are clamped to 0..1 and then mapped through 3x²−2x³, which has zero slope at both ends;
 /// Smooth(.5)=.5.
 /// </summary>
 internal static float Smooth(float x){x=Clamp(x);return x*x*(3f-2f*x);}
 internal static float Lerp(float a,float b,float t){return a+(b-a)*t;}
 /// <summary>
 /// The result is a fade-in over attack from start, multiplied by a fade-out from releaseStart to
 /// end. With values 0,1,2,4: t=.5 gives .5, t=3 gives 1×(1−.5)=.5, and t≥4 gives 0.
 /// </summary>
 internal static float Window(float t,float start,float attack,float releaseStart,float end){return Smooth((t-start)/attack)*(1f-Smooth((t-releaseStart)/(end-releaseStart)));}
 /// <summary>
 /// The bits are mixed with unsigned, wrapping arithmetic, and the low 24 bits are divided by 2^24.
 /// The result is therefore in [0,1), and the same n always gives the same value.
 /// </summary>
 internal static float Hash(int n){uint h=(uint)n;h^=61u^(h>>16);h*=9u;h^=(h>>4);h*=668265261u;h^=(h>>15);return (h&0x00ffffff)/16777216f;}
}
internal static class AuraEffects {
 /// <summary>
 /// Duration and Create throw ArgumentOutOfRangeException outside 1..5, so this check comes first.
 /// </summary>
 internal static bool Supports(int kind){return kind>=1&&kind<=5;}
 internal static float Duration(int kind){switch(kind){case 1:return EirMercyEffect.Lifetime;case 2:return ThorFuryEffect.Lifetime;case 3:return MimirWisdomEffect.Lifetime;case 4:return SkadiStrideEffect.Lifetime;case 5:return HeimdallWardEffect.Lifetime;default:throw new ArgumentOutOfRangeException("kind");}}
 internal static IAuraEffect Create(int kind){if(kind==1)return new EirMercyEffect();if(kind==2)return new ThorFuryEffect();if(kind==3)return new MimirWisdomEffect();if(kind==4)return new SkadiStrideEffect();if(kind==5)return new HeimdallWardEffect();throw new ArgumentOutOfRangeException("kind");}
}
internal static class AuraSprites {
 internal const int Count=6,Tile=128;
 /// <summary>
 /// Value noise: hashes the four integer lattice corners around (x,y), using 7919 as the row
 /// stride, and blends them with smoothstepped fractions. The result is continuous across cells.
 /// </summary>
 private static float Noise(float x,float y){int xi=(int)Math.Floor(x),yi=(int)Math.Floor(y);float u=AuraMath.Smooth(x-xi),v=AuraMath.Smooth(y-yi);return AuraMath.Lerp(AuraMath.Lerp(AuraMath.Hash(xi+yi*7919),AuraMath.Hash(xi+1+yi*7919),u),AuraMath.Lerp(AuraMath.Hash(xi+(yi+1)*7919),AuraMath.Hash(xi+1+(yi+1)*7919),u),v);}
 /// <summary>
 /// u and v map to x and y in −1..1. Sprite 5 is solid. Sprite 3 fades only across x, as (1−x²)².
 /// Sprite 4 has a softer fade with streaks that vary along u. All other sprites are zero outside
 /// the unit circle: 0 is a soft gaussian dot, 2 adds a faint ring near radius .68, and any other
 /// index, 1 included, is a squared three-octave noise cloud with a floor of .08.
 /// </summary>
 internal static float Alpha(int sprite,float u,float v){float x=u*2f-1f,y=v*2f-1f,r2=x*x+y*y;if(sprite==5)return 1f;if(sprite==3)return (float)Math.Pow(Math.Max(0f,1f-x*x),2);if(sprite==4)return (float)Math.Pow(Math.Max(0f,1f-x*x),.7)*(.58f+.42f*Noise(u*9f,2.7f));if(r2>=1f)return 0f;if(sprite==0)return (float)Math.Exp(-r2*5)*(1-r2);if(sprite==2)return (float)(Math.Exp(-r2*5)*.82+Math.Exp(-Math.Pow(Math.Sqrt(r2)-.68,2)*95)*.12)*(1-r2);float o=AuraMath.Clamp((.55f*Noise(u*5+3,v*5+9)+.30f*Noise(u*11,v*11)+.15f*Noise(u*23,v*23)-.22f)*2.1f);o*=o;return (float)Math.Pow(1-r2,1.35)*(.08f+.92f*o);}
}
internal static class AuraRules {
 /// <summary>
 /// power is a fraction: .25 gives "25%" and .1234 gives "12.3%". The invariant culture keeps '.'
 /// as the decimal point. Unknown kinds return "".
 /// </summary>
 internal static string BlessingMessage(int kind,float power){string p=(power*100).ToString("0.#",CultureInfo.InvariantCulture)+"%";switch(kind){case 1:return "You bathe in the light of Eir's Mercy.\nHealth regeneration +"+p;case 2:return "Thor's light shines upon you.\nDamage +"+p;case 3:return "Mimir's wisdom illuminates your path.\nEitr consumption -"+p;case 4:return "Skadi's light guides your stride.\nStamina consumption -"+p;case 5:return "Heimdall's light watches over you.\nArmor +"+p;default:return "";}}
 /// <summary>
 /// Returns 0 for text that isn't a number or is outside 1..5.
 /// </summary>
 internal static int Kind(string value){int kind;return int.TryParse(value,out kind)&&kind>=1&&kind<=5?kind:0;}
 /// <summary>
 /// Example: fraction .25 with the arm and a boost of .45 gives .3625. The result is clamped to
 /// 0..0.9.
 /// </summary>
 internal static float Strength(float fraction,bool arm,float boost){return Math.Max(0f,Math.Min(.9f,fraction*(arm?1+boost:1)));}
 /// <summary>
 /// The strongest source wins, so equal auras don't stack.
 /// </summary>
 internal static float Merge(float current,float incoming){return Math.Max(current,incoming);}
 /// <summary>
 /// Comparing squares avoids a square root; range 15 accepts squared distances up to 225.
 /// </summary>
 internal static bool InRange(float squaredDistance,float range){return squaredDistance<=range*range;}
 /// <summary>
 /// Amounts of zero or less are returned unchanged. The fraction is capped at .9, so at least 10%
 /// is still paid: amount 10 with fraction .2 gives 8, and with fraction 2 gives 1.
 /// </summary>
 internal static float Cost(float amount,float fraction){if(amount<=0f)return amount;return amount*(1-Math.Max(0f,Math.Min(.9f,fraction)));}
}
internal static class BackpackBridge {
 internal static Type CoreType=>typeof(OctoPack.BackpackPlugin);
 internal static System.Reflection.Assembly Assembly=>CoreType.Assembly;
 internal static bool InBackpack(Player p,ItemDrop.ItemData item){return p&&item!=null&&OctoPack.BackpackPlugin.IsBackpackSlot(p,item);}
 internal static float PackScale(){return OctoPack.BackpackPlugin.VisualScale;}
 internal static Transform Root(Player p){return p?OctoPack.BackpackPlugin.GetPackRoot(p):null;}
 /// <summary>
 /// Reads the plugin's static Instance field by name and then its Asset field. Returns null when
 /// there is no instance.
 /// </summary>
 internal static object Asset{get{var instance=HarmonyLib.AccessTools.Field(CoreType,"Instance").GetValue(null);return instance==null?null:HarmonyLib.AccessTools.Field(CoreType,"Asset").GetValue(instance);}}
 /// <summary>
 /// Returns null when the asset, the Materials field or the list is missing or empty; otherwise
 /// returns the first material.
 /// </summary>
 internal static Material Material(){var asset=Asset;var list=asset==null?null:HarmonyLib.AccessTools.Field(asset.GetType(),"Materials")?.GetValue(asset) as List<Material>;return list==null||list.Count==0?null:list[0];}
 /// <summary>
 /// Binds the named field's Depth method as a three-float delegate. Returns null when the asset or
 /// the field value is null. CreateDelegate throws if Depth doesn't have that signature.
 /// </summary>
 internal static Func<float,float,float,float> Envelope(object asset,string name){var field=asset==null?null:HarmonyLib.AccessTools.Field(asset.GetType(),name)?.GetValue(asset);if(field==null)return null;return (Func<float,float,float,float>)Delegate.CreateDelegate(typeof(Func<float,float,float,float>),field,HarmonyLib.AccessTools.Method(field.GetType(),"Depth"));}
}
}
