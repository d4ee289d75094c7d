/*
 * Draws a 7.2 second ward aura for each frame from its age alone. A rising flame stem and glow
 * ignite first. A curved curtain sheet then spreads, fine threads ripple up it, and 250 sparks
 * ride it before falling away. Curtain maps a surface coordinate (u across, v up) to a point and
 * is shared by the sheet, the threads and the sparks, so all three stay on one surface. Surface
 * gives each sheet corner a rippling tint. Reduced mode scales every opacity by 0.62.
 */
using UnityEngine;
using System;

namespace OctoPack_addon_Lantern
{
    internal sealed class HeimdallWardEffect : IAuraEffect
    {
        internal const float Lifetime = 7.2f, Reach = 6f; static readonly AuraTint Amber=new AuraTint(1,.57f,.12f), Gold=new AuraTint(1,.81f,.3f);
        public float Duration => Lifetime;
        /// <summary>
        /// grow runs from 0 to 1. At grow 0 the curtain is a sliver with radius about 0.054 and
        /// scale 1. At grow 1 it covers about ±2.3 radians and its size is multiplied by 6.
        /// </summary>
        static AuraVec Curtain(float u,float v,float age,float grow){float a=(u-.5f)*4.6f*grow+age*.04f;float radius=.36f+.075f*AuraMath.Sin(a*2.4f+v*3+age*.7f);float span=1+5*grow;return AuraVec.Polar(radius*(.15f+.85f*grow)*span,a,.04f+v*(.96f+.12f*AuraMath.Sin(a*2.2f+age*.45f))*(.18f+.82f*grow)*span);}
        /// <summary>
        /// edge is sin(πu) times sin(πv), raised to the power 0.55. It is zero on all four borders
        /// and 1 at the centre, so the sheet fades out instead of showing a hard outline.
        /// </summary>
        static AuraTint Surface(float u,float v,float age,float strength){float edge=(float)Math.Pow(Math.Max(0,AuraMath.Sin(u*Mathf.PI)*AuraMath.Sin(v*Mathf.PI)),.55);float ripple=.65f+.35f*AuraMath.Sin(u*14-v*4+age*1.5f);return AuraTint.Lerp(Amber,Gold,ripple*.3f).Opacity(strength*edge*ripple*.3f);}
        public void Evaluate(float age, AuraFrame f, bool reduced)
        {
            f.Clear();if(age<=0||age>=Duration)return;float q=reduced?.62f:1;float ignite=AuraMath.Window(age,0,.18f,.65f,1.6f),grow=AuraMath.Smooth((age-.45f)/1.5f),strength=AuraMath.Window(age,.4f,.65f,4.6f,5.95f);
            for(int r=0;r<28;r++){float u=r/28f,v=(r+1)/28f,rise=AuraMath.Smooth(age/.65f);var left=new AuraVec(.025f*AuraMath.Sin(u*6+age),u*.95f*rise,0);var right=new AuraVec(.025f*AuraMath.Sin(v*6+age),v*.95f*rise,0);f.CrossBand(left,right,new AuraVec(.035f*(1-u),0,0),new AuraVec(.035f*(1-v),0,0),Amber.Opacity(ignite*.45f*q));}
            f.Dot(new AuraVec(0,.035f,0),.07f,Gold.Opacity(ignite*.32f*q));
            for(int j=0;j<36;j++)for(int k=0;k<22;k++){float u=j/36f,u2=(j+1)/36f,v=k/22f,v2=(k+1)/22f;f.Sheet(Curtain(u,v,age,grow),Curtain(u2,v,age,grow),Curtain(u2,v2,age,grow),Curtain(u,v2,age,grow),Surface(u,v,age,strength*q),Surface(u2,v,age,strength*q),Surface(u2,v2,age,strength*q),Surface(u,v2,age,strength*q),5);}
            // Each of the 27 threads sits at a fixed u across the curtain and spans its own v
            // range, from about 0.04–0.16 up to 0.67–0.95. The height window fades both ends of a
            // thread, and wave sends a bright pulse up it.
            for(int z=0;z<27;z++)for(int i=0;i<18;i++){float v0=.04f+AuraMath.Hash(z*17)*.12f,v1=.67f+AuraMath.Hash(z*31)*.28f,occupancy=(z+.1f+AuraMath.Hash(z*13)*.8f)/27;float rv0=AuraMath.Lerp(v0,v1,i/18f),rv1=AuraMath.Lerp(v0,v1,(i+1)/18f),wave=.25f+.75f*AuraMath.Smooth(.5f+.5f*AuraMath.Sin(rv0*8-age*2.6f+z*.36f)),height=AuraMath.Window(rv0,v0,.1f,v1-.1f,v1),radial=(.001f+AuraMath.Hash(z*7)*.0018f)*(1+1.2f*grow);var dr=new AuraVec(radial,0,radial*.5f);f.CrossBand(Curtain(occupancy+.015f*AuraMath.Sin(rv0*6+age*.5f+z),rv0,age,grow),Curtain(occupancy+.015f*AuraMath.Sin(rv1*6+age*.5f+z),rv1,age,grow),dr,dr,Gold.Opacity(strength*wave*height*.14f*q));}
            // Until its birth time of 4.65 to 5.2 s, a spark cycles up the curtain at 0.32 of its
            // height per second. After that it freezes its curtain position, drops with a
            // quadratic fall plus sideways drift, and fades out from 5.75 s.
            for(int p=0;p<250;p++){float az=AuraMath.Hash(p*31),v0=AuraMath.Hash(p*13),born=4.65f+AuraMath.Hash(p*19)*.55f,at=Math.Min(age,born),v=(at*.32f+v0)%1;var pos=Curtain(az,v,at,grow);float fall=Math.Max(0,age-born);pos.Y-=2.5f*(.1f*fall+.09f*fall*fall);pos.X+=AuraMath.Sin(p+age*.4f)*fall*.025f*Reach;float a=AuraMath.Smooth(age/.8f)*(1-AuraMath.Smooth((age-5.75f)/1.45f))*AuraMath.Window(v,0,.13f,.84f,1),size=(.004f+AuraMath.Hash(p*7)*.006f)*(1+1.2f*grow);f.Dot(pos,size,Gold.Opacity(a*.82f*q),0,1.5f);if(p%4==0)f.Dot(pos,size*2.4f,Amber.Opacity(a*.12f*q));}
        }
    }
}
