/*
 * Runs the five activated abilities. Input checks the key press, stores a cooldown in the player's
 * saved custom data, and broadcasts the activation as "kind|worldTime" on the player's networked
 * object. Tick runs for the local player: it scans every player's broadcast, plays the activation
 * effects, and applies buffs and recovery from active abilities whose source is in range and
 * visible. Status effects are re-added on every tick with a 0.3 s lifetime, so a buff lapses
 * shortly after ticks stop finding its source. The per-kind arrays are indexed from 1 to 5, and
 * slot 0 is unused.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    internal static class LanternAbilities
    {
        const string EventKey="OctoPack.LanternAbility.v1", CooldownKey="OctoPack.LanternCooldown.v1";
        internal static readonly string[] Names={"","Mercy's Embrace","Thunder's Blessing","Well of Insight","Winter's Fleetness","The Watchman's Stand"};
        internal static readonly string[] Descriptions={"","Allies: 50 health over 8 seconds. Wearer: 20 health over 8 seconds.","Weapon hits gain 60 lightning damage for 30 seconds.","Restore 30 Eitr over 40 seconds.","15% movement speed and free sprinting/swimming for 30 seconds.","25% less damage and 50% less stagger for 40 seconds."};
        internal static readonly float[] Durations={0,8,30,40,30,40},Cooldowns={0,120,180,120,90,120};
        static readonly LanternActivatedBlessing[] templates=new LanternActivatedBlessing[6],active=new LanternActivatedBlessing[6];
        static readonly AbilityFeedbackGate<Player> feedback=new AbilityFeedbackGate<Player>();
        static readonly float[] recovery=new float[6];
        static Player recipient;static float lastTick;
        internal static ConfigEntry<KeyboardShortcut> Key;
        /// <summary>
        /// Unix wall-clock seconds. Cooldowns are stored as an absolute end time, so they keep
        /// running while the character is not loaded.
        /// </summary>
        internal static double Now { get { return DateTime.UtcNow.Subtract(new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds; } }
        internal static void Configure(ConfigFile config)
        {
            Key=config.Bind("Abilities","ActivateKey",new KeyboardShortcut(KeyCode.RightAlt),"Activate the equipped lit aura lantern. Default Right Alt. Cooldown is shared across lanterns and saved with the character.");
            LanternAbilityVfx.Configure(config);
        }
        /// <summary>
        /// A missing or unparseable entry counts as no cooldown, so bad data never blocks the
        /// ability.
        /// </summary>
        internal static double Remaining(Player p)
        {string text;double until;return p&&p.m_customData.TryGetValue(CooldownKey,out text)&&double.TryParse(text,NumberStyles.Float,CultureInfo.InvariantCulture,out until)?AbilityRules.Remaining(Now,until):0;}
        internal static void Input(bool typing)
        {
            Player p=Player.m_localPlayer;if(typing||!p||!Key.Value.IsDown())return;
            var plugin=LanternPlugin.Instance;int v=LanternVariants.For(p);
            if(v==WispRules.Variant){p.Message(MessageHud.MessageType.Center,"The wisp clears mist within 25m while lit. It has no activated ability.");return;}
            bool visible;
            if(!plugin.Enabled.Value||!LanternAura.Enabled.Value||v==0||p.IsDead()||p.IsTeleporting()||!plugin.VisualState(p,out visible,true)||!visible){p.Message(MessageHud.MessageType.Center,"Equip and light an aura lantern first.");return;}
            double r=Remaining(p);if(r>0){p.Message(MessageHud.MessageType.Center,"Lantern ability ready in "+Math.Ceiling(r)+"s.");return;}
            var view=p.GetComponent<ZNetView>();var z=view!=null?view.GetZDO():null;if(z==null)return;
            // The cooldown end is stored as wall-clock time, for example Now+180 for kind 2. The
            // event stamp uses world time, so every client can compute the same age.
            p.m_customData[CooldownKey]=(Now+Cooldowns[v]).ToString("R",CultureInfo.InvariantCulture);
            z.Set(EventKey,v+"|"+WorldTime.ToString("R",CultureInfo.InvariantCulture));p.Message(MessageHud.MessageType.Center,Names[v]+"!");
        }
        /// <summary>
        /// Falls back to wall-clock time when there is no network instance. World-time ticks are
        /// 100 ns each, which is why they are divided by 1e7.
        /// </summary>
        static double WorldTime{get{return ZNet.instance?ZNet.instance.GetTime().Ticks/1e7:Now;}}
        internal static void Tick()
        {
            Player p=Player.m_localPlayer;var plugin=LanternPlugin.Instance;
            if(recipient!=p){Clear();recipient=p;}
            // dt is the real time since the previous Tick. It is capped at 0.25 s and is 0 on the
            // first tick after Clear, so a hitch or pause is not paid out as one large lump of
            // recovery.
            float dt=lastTick>0?Mathf.Clamp(Time.realtimeSinceStartup-lastTick,0,.25f):0;lastTick=Time.realtimeSinceStartup;
            if(!p||!plugin||!plugin.Enabled.Value||!LanternAura.Enabled.Value||p.IsDead()||p.IsTeleporting()){Clear();return;}
            float[] remaining=new float[6];Array.Clear(recovery,0,recovery.Length);
            foreach(var source in Player.GetAllPlayers()) {
                if(!source||source.IsDead()||source.IsTeleporting())continue;var z=source.GetComponent<ZNetView>()?.GetZDO();string text=z==null?null:z.GetString(EventKey,"");
                if(string.IsNullOrEmpty(text))continue;var parts=text.Split('|');int kind;double stamp;
                if(parts.Length!=2||!int.TryParse(parts[0],out kind)||kind<1||kind>5||!double.TryParse(parts[1],NumberStyles.Float,CultureInfo.InvariantCulture,out stamp))continue;
                // A source is skipped only once age-dt has passed the duration, so the final
                // partial slice of recovery still lands. The source must also still hold a lantern
                // of the same kind and show it lit, so unequipping cancels the ability for
                // everyone.
                double age=WorldTime-stamp;bool visible;if(age<0||age-dt>=Durations[kind]||LanternVariants.For(source)!=kind||!plugin.VisualState(source,out visible,true)||!visible)continue;
                LanternRig sourceRig=source.GetComponent<LanternRig>();
                // Any failure in the visuals is logged, and the gameplay part below still runs.
                if(feedback.TryMark(source,text,age,sourceRig!=null&&sourceRig.EmitterReady,source==p||plugin.OtherPlayers.Value))
                {try{LanternAbilityVfx.Play(sourceRig,kind);}catch(Exception ex){plugin.LoggerInfo("Ability activation feedback failed; gameplay effect continues: "+ex.Message);}}
                bool ally=source!=p;
                // Another player's ability does not affect the local player when both of them have
                // PvP enabled.
                if(ally&&source.IsPVPEnabled()&&p.IsPVPEnabled())continue;
                var rig=source.GetComponent<LanternRig>();if(rig==null||!rig.EmitterReady)continue;
                Vector3 playerCenter=p.transform.position+Vector3.up*1.1f;
                // Range is measured from a point 1.1 above the player's position to the emitter,
                // and the emitter must also be visible from that point.
                if(!AuraRules.InRange((playerCenter-rig.EmitterPosition).sqrMagnitude,LanternAura.Radius(source))||!LanternAura.Visible(rig.EmitterPosition,playerCenter))continue;
                // When several sources run the same kind, the longest remaining time is used, and
                // recovery takes the largest per-tick amount instead of a sum.
                if(age<Durations[kind])remaining[kind]=Mathf.Max(remaining[kind],(float)AbilityRules.Remaining(age,Durations[kind]));
                // Recovery is computed over the slice from age-dt to age. Mercy heals 20 in total
                // when the local player is the source and 50 when the source is an ally.
                if(kind==1)recovery[1]=Mathf.Max(recovery[1],AbilityRules.Recovery(age-dt,age,Durations[kind],source==p?20:50));
                if(kind==3)recovery[3]=Mathf.Max(recovery[3],AbilityRules.Recovery(age-dt,age,Durations[kind],30));
            }
            var sem=p.GetSEMan();
            // A kind with no remaining time has its effect removed. Every other kind is re-added
            // each tick and given the current remaining time.
            for(int k=1;k<=5;k++){if(remaining[k]<=0){if(active[k])sem.RemoveStatusEffect(active[k],true);active[k]=null;continue;}
                // Templates are created once per kind, when first needed, and kept until Dispose.
                if(!templates[k]){var t=ScriptableObject.CreateInstance<LanternActivatedBlessing>();t.name="OctoPack_LanternAbility_"+k;t.Kind=k;t.m_name=Names[k];t.m_icon=LanternAbilityIcons.Get(k);t.m_ttl=.3f;templates[k]=t;}
                sem.AddStatusEffect(templates[k],true);active[k]=sem.GetStatusEffect(templates[k].NameHash()) as LanternActivatedBlessing;if(active[k])active[k].RemainingAtRefresh=remaining[k];}
            // Eitr is added only when the player's maximum Eitr is above zero.
            if(recovery[1]>0)p.Heal(recovery[1],false);if(recovery[3]>0&&p.GetMaxEitr()>0)p.AddEitr(recovery[3]);LanternAbilityHud.Tick(p);
        }
        /// <summary>
        /// Resets lastTick, so the next dt starts at 0. Clear also runs whenever the local player
        /// changes, so effects are not left on the previous player.
        /// </summary>
        internal static void Clear(){if(recipient){var s=recipient.GetSEMan();for(int k=1;k<=5;k++){if(active[k])s.RemoveStatusEffect(active[k],true);active[k]=null;}}recipient=null;lastTick=0;feedback.Clear();LanternAbilityHud.Hide();}
        /// <summary>
        /// Clear runs first, so status effects are removed before their templates are destroyed.
        /// </summary>
        internal static void Dispose(){Clear();for(int k=1;k<=5;k++){if(templates[k])UnityEngine.Object.Destroy(templates[k]);}LanternAbilityVfx.Dispose();LanternAbilityHud.Dispose();LanternAbilityIcons.Dispose();}
    }
}
