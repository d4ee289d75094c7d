/*
 * Procedurally draws a 14.5 second aura for each frame from its age alone. Seven petals open
 * first. Nine branches then grow outward, and each branch sprouts two side shoots. Finally 500
 * motes ripen along the branches, drift, settle and fade. Evaluate clears the frame and rebuilds
 * every shape from age, so it keeps no state between calls and can be asked for any age in any
 * order. Branch is shared by the branch, shoot and mote passes, so the motes ride the same curves
 * that the branches draw.
 */
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    internal sealed class EirMercyEffect : IAuraEffect
    {
        internal const float Lifetime = 14.5f, Reach = 6f; static readonly AuraTint Green=new AuraTint(.22f,.95f,.3f), Gold=new AuraTint(1,.79f,.24f), Emerald=new AuraTint(.18f,.88f,.4f);
        public float Duration => Lifetime;
        /// <summary>
        /// Maps a position u from 0 to 1 along branch j to a point. The nine branches start 40
        /// degrees apart, and u adds up to 2.2 radians of twist. Height rises roughly as Reach
        /// times 0.78u, with a per-branch variation of ±0.1 on that slope. At u=0 every branch
        /// starts at radius 0.075 and height -0.06.
        /// </summary>
        internal static AuraVec Branch(float u,int j,float time){float a=j*Mathf.PI*2/9+2.2f*u+AuraMath.Sin(u*5+time*.4f+j)*.24f;return AuraVec.Polar(.075f+2.82f*u*u,a,-.06f+Reach*((.78f+.1f*AuraMath.Sin(j*2))*u-.08f*u*u));}
        static AuraVec Petal(float u,float a,float open)=>AuraVec.Polar(.135f*AuraMath.Sin(u*Mathf.PI)+open*.24f*u*u,a,-.16f+.45f*u-open*.12f*u*u);
        public void Evaluate(float age, AuraFrame f, bool reduced)
        {
            f.Clear(); if(age<=0||age>=Duration)return;
            float open=AuraMath.Smooth((age-.65f)/1.05f),petalA=AuraMath.Window(age,0,.35f,1.7f,2.6f);
            for(int p=0;p<7;p++){float a=p*Mathf.PI*2/7;for(int s=0;s<20;s++){float u=s/20f,v=(s+1)/20f;var u0=Petal(u,a,open);var u1=Petal(v,a,open);f.Band(u0,u1,AuraVec.Polar(.057f*AuraMath.Sin(u*Mathf.PI),a+1.57f,0),AuraVec.Polar(.057f*AuraMath.Sin(v*Mathf.PI),a+1.57f,0),Green.Opacity(petalA*.28f),3);}}
            float growth=AuraMath.Smooth((age-.6f)/1.5f),branchA=AuraMath.Window(age,.55f,.65f,3,4.1f);
            for(int j=0;j<9;j++)for(int s=0;s<28;s++){float u=s/28f*growth,v=(s+1)/28f*growth,a=j*Mathf.PI*2/9,w=.018f*(1-u)*(.8f+.2f*AuraMath.Sin(u*12+age*1.2f+j))*(1+1.2f*u);f.Band(Branch(u,j,age),Branch(v,j,age),AuraVec.Polar(w,a+1.57f,0),AuraVec.Polar(w*.95f,a+1.57f,0),Green.Opacity(branchA*.46f*(1-u*.65f)),3);}
            // Each side shoot starts at u=0.42 or u=0.64 on its parent and grows only after growth
            // passes that joint. For example, with growth 0.71 the first shoot has remain
            // (0.71-0.42)/0.58 = 0.5. Child 0 and child 1 curl in opposite directions.
            for(int j=0;j<9;j++)for(int child=0;child<2;child++){float joint=.42f+child*.22f,remain=AuraMath.Clamp((growth-joint)/(1-joint)),a0=j*Mathf.PI*2/9+joint*2.2f,side=child==0?1:-1;var origin=Branch(joint,j,age);for(int s=0;s<12;s++){float u=s/12f*remain,v=(s+1)/12f*remain;var p0=origin+AuraVec.Polar(1.2f*u,a0+side*u*1.7f,Reach*(.2f*u-.05f*u*u));var p1=origin+AuraVec.Polar(1.2f*v,a0+side*v*1.7f,Reach*(.2f*v-.05f*v*v));f.Band(p0,p1,AuraVec.Polar(.016f*(1-u),a0+1.57f,0),AuraVec.Polar(.016f*(1-v),a0+1.57f,0),Green.Opacity(branchA*.3f*(1-u)),3);}}
            // Each mote is born between 0.55 and 3.1 s and climbs branch n%9 over its life. It
            // then holds until pickup, which is never earlier than 3.2 s. After pickup its height
            // scales toward zero along a sideways arc for 6 to 8 s, its colour turns from gold to
            // emerald over 0.65 s, and it fades over a final 0.9 s. Reduced mode only dims the
            // motes.
            for(int n=0;n<500;n++){float born=.55f+AuraMath.Hash(n*31+9)*2.55f,age0=age-born,life=1.25f+AuraMath.Hash(n+23)*.65f,pickup=Mathf.Max(3.2f,born+life),expire=pickup+6+AuraMath.Hash(n*17+2)*2;if(age0<=0||age>=expire+.9f)continue;int v=n%9;float u=AuraMath.Clamp(age0/life),released=Mathf.Max(0,age-pickup),rise=AuraMath.Clamp(released/(expire-pickup));float at=Mathf.Min(age,pickup);var pos=Branch(u,v,at)+new AuraVec((AuraMath.Hash(n+5)-.5f)*.2f,AuraMath.Sin(at*1.2f+n)*.055f,(AuraMath.Hash(n+19)-.5f)*.2f);if(released>0){pos.Y*= 1-AuraMath.Smooth(rise);float curve=AuraMath.Sin(rise*Mathf.PI);pos.X+=AuraMath.Sin(age*.6f+n)*curve*.32f;pos.Z+=AuraMath.Cos(age*.5f+n)*curve*.24f;}float a=AuraMath.Smooth(age0/.18f)*(1-AuraMath.Smooth((age-expire)/.9f)),size=(.006f+AuraMath.Hash(n*13)*.007f)*(1+1.2f*u);var color=AuraTint.Lerp(Gold,Emerald,AuraMath.Smooth(released/.65f));var tint=color.Opacity(a*(reduced?.55f:.9f));f.Dot(pos,size,tint);if(n%3==0)f.Dot(pos,size*2.8f,tint.Opacity(.13f));}
        }
    }
}
