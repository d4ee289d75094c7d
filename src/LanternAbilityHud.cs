/*
 * Shows an ability tile beside the game's guardian-power slot when the player's lantern kind is an
 * aura kind, and spawns short per-kind activation bursts with particles and positional sound. It
 * also loads ability icons from raw embedded textures, lets one outside owner supply a lantern
 * attachment point, and defines two status effects whose modifiers depend on an integer Kind from
 * 1 to 5. The HUD, icons and bursts keep static caches that are built lazily on first use. Each
 * has a Dispose that destroys its Unity objects and nulls the references, so the next call
 * rebuilds them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using OctoPack;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace OctoPack_addon_Lantern
{
    /// <summary>
    /// Holds at most one tile, built inside the first Tick that passes its checks and rebuilt
    /// whenever the power slot's parent changes.
    /// </summary>
    internal static class LanternAbilityHud
    {
        private static RectTransform root;
        private static Image icon;
        private static TMP_Text label;
        /// <summary>
        /// A private copy of the template text material, owned here and destroyed in Dispose,
        /// because destroying the GameObject does not free a separately created Material.
        /// </summary>
        private static Material labelMaterial;
        /// <summary>
        /// Scratch buffer reused by every GetWorldCorners call to avoid per-frame allocation; Unity
        /// fills it as bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        private static readonly Vector3[] corners = new Vector3[4];

        /// <summary>
        /// Only deactivates the tile so the next Tick can reuse it; nothing is destroyed here.
        /// </summary>
        internal static void Hide()
        {
            if (root)
            {
                root.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Meant to run every frame; the order is: gate, build if needed, position, overlap test,
        /// then refresh the icon and label.
        /// </summary>
        internal static void Tick(Player player)
        {
            int kind = LanternVariants.For(player);
            Hud hud = Hud.instance;
            // Reads the Hud's private field through reflection; the result is null when there is
            // no Hud instance or the field is not a RectTransform.
            RectTransform powerRoot = hud ? AccessTools.Field(typeof(Hud), "m_gpRoot")?.GetValue(hud) as RectTransform : null;
            if (!WispRules.IsAura(kind) || !powerRoot || !powerRoot.gameObject.activeInHierarchy)
            {
                Hide();
                return;
            }
            // Rebuilds when the tile is missing or the HUD parent changed; Dispose runs first so
            // the previous copied material is not leaked.
            if (!root || root.parent != powerRoot.parent)
            {
                Dispose();
                root = new GameObject("OctoPack_LanternAbility", typeof(RectTransform)).GetComponent<RectTransform>();
                root.SetParent(powerRoot.parent, false);
                // The 64x86 box holds the 58x58 icon shifted up 12 and the 24-high label shifted
                // down 29.
                root.sizeDelta = new Vector2(64f, 86f);
                GameObject iconObject = new GameObject("Icon", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
                iconObject.transform.SetParent(root, false);
                icon = iconObject.GetComponent<Image>();
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                icon.rectTransform.sizeDelta = new Vector2(58f, 58f);
                icon.rectTransform.anchoredPosition = new Vector2(0f, 12f);
                // The game's cooldown text serves as a style template so the label matches it;
                // each property falls back to a fixed value when the field is absent.
                TMP_Text template = AccessTools.Field(typeof(Hud), "m_gpCooldown")?.GetValue(hud) as TMP_Text;
                GameObject labelObject = new GameObject("Cooldown", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
                labelObject.transform.SetParent(root, false);
                label = labelObject.GetComponent<TextMeshProUGUI>();
                label.raycastTarget = false;
                label.overflowMode = TextOverflowModes.Overflow;
                label.font = template ? template.font : TMP_Settings.defaultFontAsset;
                label.fontSize = template ? template.fontSize : 16f;
                label.fontStyle = template ? template.fontStyle : FontStyles.Normal;
                label.alignment = TextAlignmentOptions.Center;
                label.color = template ? template.color : new Color(1f, 0.9f, 0f);
                if (template)
                {
                    label.enableVertexGradient = template.enableVertexGradient;
                    label.colorGradient = template.colorGradient;
                }
                Material source = template ? template.fontSharedMaterial : label.fontSharedMaterial;
                if (source)
                {
                    // Copying the material keeps the outline changes below from altering the
                    // template's shared material, which other game text also uses.
                    labelMaterial = new Material(source) { name = "OctoPack_LanternCooldownText" };
                    if (labelMaterial.HasProperty("_OutlineColor"))
                    {
                        labelMaterial.SetColor("_OutlineColor", Color.black);
                    }
                    if (labelMaterial.HasProperty("_OutlineWidth"))
                    {
                        // The outline width is at least 0.15, or the template's width if that is
                        // larger.
                        labelMaterial.SetFloat("_OutlineWidth", Mathf.Max(0.15f, template ? template.outlineWidth : 0f));
                    }
                    labelMaterial.EnableKeyword("OUTLINE_ON");
                    label.fontSharedMaterial = labelMaterial;
                }
                label.rectTransform.sizeDelta = new Vector2(80f, 24f);
                label.rectTransform.anchoredPosition = new Vector2(0f, -29f);
            }
            root.gameObject.SetActive(true);
            powerRoot.GetWorldCorners(corners);
            RectTransform parent = (RectTransform)root.parent;
            // Averaging corners 2 and 3 gives the midpoint of the power slot's right edge,
            // expressed in the parent's local space.
            Vector3 center = parent.InverseTransformPoint((corners[2] + corners[3]) * 0.5f);
            // Anchoring at the parent's pivot makes anchoredPosition equal to that local position,
            // so the tile centre sits 42 units to the right. With half the tile width being 32,
            // this leaves a 10-unit gap.
            root.anchorMin = root.anchorMax = parent.pivot;
            root.anchoredPosition = new Vector2(center.x + 42f, center.y);
            bool blocked = false;
            // Hides the tile if any other visible sibling that draws a Graphic would overlap it.
            foreach (Transform sibling in parent)
            {
                if (sibling == root || sibling == powerRoot || !sibling.gameObject.activeInHierarchy)
                {
                    continue;
                }
                RectTransform rect = sibling as RectTransform;
                if (!rect || !sibling.GetComponentInChildren<Graphic>())
                {
                    continue;
                }
                rect.GetWorldCorners(corners);
                Vector3 lower = parent.InverseTransformPoint(corners[0]);
                Vector3 upper = parent.InverseTransformPoint(corners[2]);
                Rect bounds = new Rect(lower.x, lower.y, upper.x - lower.x, upper.y - lower.y);
                // Siblings larger than 60% of the parent in either dimension are skipped, so
                // full-screen panels and backgrounds never block the tile.
                if (bounds.width > parent.rect.width * 0.6f || bounds.height > parent.rect.height * 0.6f)
                {
                    continue;
                }
                // The claim is a 60x80 box centred on the tile, slightly smaller than its 64x86
                // size, so siblings that only touch the edges do not block it.
                Rect claim = new Rect(root.anchoredPosition.x - 30f, root.anchoredPosition.y - 40f, 60f, 80f);
                if (bounds.Overlaps(claim))
                {
                    blocked = true;
                    break;
                }
            }
            if (blocked)
            {
                Hide();
                return;
            }
            icon.sprite = LanternAbilityIcons.Get(kind);
            double remaining = LanternAbilities.Remaining(player);
            // A dimmed, semi-transparent icon marks the cooldown; full white means the ability is
            // ready.
            icon.color = remaining > 0 ? new Color(0.45f, 0.45f, 0.45f, 0.85f) : Color.white;
            // Shows the formatted remaining time during cooldown, otherwise the configured key's
            // name.
            label.text = remaining > 0 ? StatusEffect.GetTimeString((float)remaining, false, false) : LanternAbilities.Key.Value.ToString();
        }

        /// <summary>
        /// Destroying root also removes the icon and label children; the material is destroyed
        /// separately, and every reference is nulled so Tick rebuilds.
        /// </summary>
        internal static void Dispose()
        {
            if (root)
            {
                UnityEngine.Object.Destroy(root.gameObject);
            }
            if (labelMaterial)
            {
                UnityEngine.Object.Destroy(labelMaterial);
            }
            root = null;
            icon = null;
            label = null;
            labelMaterial = null;
        }
    }

    /// <summary>
    /// Binds the ability configuration and decides whether an activation burst is worth spawning at
    /// all.
    /// </summary>
    internal static class LanternAbilityVfx
    {
        internal static ConfigEntry<bool> Visuals;
        internal static ConfigEntry<float> Volume, Scale;

        internal static void Configure(ConfigFile config)
        {
            Visuals = config.Bind("Abilities", "ActivationVisuals", true, "Themed particle sequence from the equipped lantern, with its own opening, peak and fading tail.");
            Volume = config.Bind("Abilities", "ActivationSoundVolume", 0.65f, new ConfigDescription("Positional activation sound volume, multiplied by the game's SFX volume. Zero mutes ability sounds.", new AcceptableValueRange<float>(0f, 1f)));
            Scale = config.Bind("Abilities", "ActivationVisualScale", 1f, new ConfigDescription("Size of the momentary lantern activation burst; does not change buff range.", new AcceptableValueRange<float>(0.5f, 1.5f)));
        }

        /// <summary>
        /// Returns without a burst when the emitter is not ready, the kind is outside 1..5, or both
        /// visuals and sound are disabled.
        /// </summary>
        internal static void Play(LanternRig emitter, int kind)
        {
            if (!emitter || !emitter.EmitterReady || kind < 1 || kind > 5)
            {
                return;
            }
            Player local = Player.m_localPlayer;
            // 900 is 30 squared, so bursts farther than 30 units from the local player are
            // skipped; with no local player the distance check is not applied.
            if (local != null && (local.transform.position - emitter.EmitterPosition).sqrMagnitude > 900f)
            {
                return;
            }
            if (!Visuals.Value && Volume.Value <= 0f)
            {
                return;
            }
            LanternActivationBurst.Spawn(emitter, kind, Visuals.Value, Volume.Value, Scale.Value);
        }

        internal static void Dispose()
        {
            LanternActivationBurst.Dispose();
        }

        /// <summary>
        /// Prepares shared particle resources and all five clips ahead of time. A particle failure
        /// is only logged, while an audio failure from PrepareSound propagates to the caller.
        /// </summary>
        internal static void WarmAudio()
        {
            if (Visuals.Value)
            {
                try
                {
                    AuraParticleRenderer.Warm();
                }
                catch (Exception exception)
                {
                    LanternPlugin.Instance.LoggerInfo("Particle preparation deferred: " + exception.Message);
                }
            }
            if (Volume.Value > 0f)
            {
                LanternActivationBurst.WarmAudio();
            }
        }
    }

    internal static class LanternAbilityIcons
    {
        /// <summary>
        /// Indexed directly by kind 1..5; slot 0 is never used.
        /// </summary>
        private static readonly Sprite[] icons = new Sprite[6];
        private static readonly Texture2D[] textures = new Texture2D[6];

        /// <summary>
        /// Returns the cached sprite, or decodes it from the embedded resource named with the kind
        /// number. The fallback icon is returned uncached, so a missing or short resource is
        /// retried on every call.
        /// </summary>
        internal static Sprite Get(int kind)
        {
            if (kind < 1 || kind > 5)
            {
                return null;
            }
            if (icons[kind])
            {
                return icons[kind];
            }
            using (Stream stream = typeof(LanternAbilityIcons).Assembly.GetManifestResourceStream("OctoPack_addon_Lantern.Ability" + kind))
            {
                if (stream == null)
                {
                    return LanternVariants.Icon(kind);
                }
                // The resource must hold exactly 256*256*4 = 262144 bytes of raw RGBA32 pixels.
                // Reading stops at that size, so extra trailing bytes are ignored, while fewer
                // bytes cause the fallback.
                byte[] data = new byte[256 * 256 * 4];
                int offset = 0;
                int read;
                // Stream.Read may return fewer bytes than requested, so reading continues until
                // the buffer is full or the stream ends.
                while (offset < data.Length && (read = stream.Read(data, offset, data.Length - offset)) > 0)
                {
                    offset += read;
                }
                if (offset != data.Length)
                {
                    return LanternVariants.Icon(kind);
                }
                Texture2D texture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                texture.LoadRawTextureData(data);
                // Passing true makes the texture non-readable after upload, which frees its
                // CPU-side copy.
                texture.Apply(false, true);
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                textures[kind] = texture;
                icons[kind] = Sprite.Create(texture, new Rect(0, 0, 256, 256), new Vector2(0.5f, 0.5f));
                return icons[kind];
            }
        }

        /// <summary>
        /// Destroys both the sprite and its texture, because a Sprite does not own its texture.
        /// </summary>
        internal static void Dispose()
        {
            for (int kind = 1; kind <= 5; kind++)
            {
                if (icons[kind])
                {
                    UnityEngine.Object.Destroy(icons[kind]);
                }
                if (textures[kind])
                {
                    UnityEngine.Object.Destroy(textures[kind]);
                }
                icons[kind] = null;
                textures[kind] = null;
            }
        }
    }

    /// <summary>
    /// A high execution order makes this LateUpdate run after components with lower order values,
    /// so it reads the rig's emitter position late in the frame.
    /// </summary>
    [DefaultExecutionOrder(3300)]
    internal sealed class LanternActivationBurst : MonoBehaviour
    {
        /// <summary>
        /// Tracks every active burst so the static Dispose can destroy them; OnDestroy removes each
        /// entry.
        /// </summary>
        private static readonly List<LanternActivationBurst> live = new List<LanternActivationBurst>();
        /// <summary>
        /// One shared clip per kind, created once and reused by every burst; slot 0 is unused.
        /// </summary>
        private static readonly AudioClip[] clips = new AudioClip[6];
        private LanternRig rig;
        private float born, life, size;
        private int kind;
        private AudioSource sound;
        private bool started;
        private IAuraEffect effect;
        private AuraFrame frame;
        private AuraParticleRenderer particles;

        /// <summary>
        /// Builds a mono clip from the generated samples. If SetData fails, the clip is destroyed
        /// and the exception rethrown, so a half-prepared clip is never cached.
        /// </summary>
        private static void PrepareSound(int k)
        {
            if (clips[k])
            {
                return;
            }
            float[] samples = AbilityActivationSound.Samples(k);
            AudioClip clip = AudioClip.Create("OctoPack_Activation_" + k, samples.Length, 1, AbilityActivationSound.Rate, false);
            try
            {
                if (!clip || !clip.SetData(samples, 0))
                {
                    throw new InvalidOperationException("Lantern activation audio could not be prepared: " + k);
                }
                clips[k] = clip;
            }
            catch
            {
                if (clip)
                {
                    UnityEngine.Object.Destroy(clip);
                }
                throw;
            }
        }

        internal static void WarmAudio()
        {
            for (int kind = 1; kind <= 5; kind++)
            {
                PrepareSound(kind);
            }
        }

        /// <summary>
        /// The visual and audio parts fail independently, and each failure is logged while the
        /// other part is kept. A burst with neither part is destroyed immediately.
        /// </summary>
        internal static void Spawn(LanternRig emitter, int k, bool visuals, float volume, float scale)
        {
            if (!emitter || !emitter.EmitterReady || k < 1 || k > 5)
            {
                return;
            }
            GameObject g = new GameObject("OctoPack_LanternActivation_" + k);
            // The object stays inactive until every field is set, so LateUpdate cannot run on a
            // half-built burst.
            g.SetActive(false);
            g.transform.position = emitter.EmitterPosition;
            LanternActivationBurst burst = g.AddComponent<LanternActivationBurst>();
            burst.rig = emitter;
            burst.kind = k;
            burst.size = scale;
            try
            {
                if (visuals)
                {
                    try
                    {
                        burst.effect = AuraEffects.Create(k);
                        burst.frame = new AuraFrame();
                        burst.particles = new AuraParticleRenderer(g.transform);
                    }
                    catch (Exception exception)
                    {
                        LanternPlugin.Instance.LoggerInfo("Activation visual unavailable; sound retained: " + exception.Message);
                    }
                }
                if (volume > 0f)
                {
                    try
                    {
                        PrepareSound(k);
                        burst.sound = g.AddComponent<AudioSource>();
                        burst.sound.playOnAwake = false;
                        burst.sound.loop = false;
                        burst.sound.spatialBlend = 1f;
                        burst.sound.dopplerLevel = 0f;
                        burst.sound.minDistance = 1.5f;
                        burst.sound.maxDistance = 25f;
                        burst.sound.rolloffMode = AudioRolloffMode.Linear;
                        burst.sound.clip = clips[k];
                        burst.SetVolume();
                    }
                    catch (Exception exception)
                    {
                        if (burst.sound)
                        {
                            UnityEngine.Object.Destroy(burst.sound);
                            burst.sound = null;
                        }
                        LanternPlugin.Instance.LoggerInfo("Activation audio unavailable; particles retained: " + exception.Message);
                    }
                }
                // The lifetime is the longer of the parts actually in use plus 0.12 s; for
                // example, a 1.5 s visual and a 2.0 s sound give 2.12 s.
                burst.life = Mathf.Max(burst.particles != null ? AbilityFeedbackRules.VisualDuration(k) : 0f,
                    burst.sound ? AbilityActivationSound.Duration(k) : 0f) + 0.12f;
                if (burst.particles == null && !burst.sound)
                {
                    UnityEngine.Object.Destroy(g);
                    return;
                }
                live.Add(burst);
                g.SetActive(true);
            }
            catch
            {
                UnityEngine.Object.Destroy(g);
                throw;
            }
        }

        /// <summary>
        /// Evaluates the effect into the reused frame, then draws it scaled by the burst size times
        /// the rig's visual scale. Any exception drops the visual permanently but lets the sound
        /// continue.
        /// </summary>
        private void Animate(float age)
        {
            if (particles == null)
            {
                return;
            }
            try
            {
                effect.Evaluate(age, frame, Settings.ReduceFlashingLights);
                particles.Draw(frame, size * rig.EmitterVisualScale);
            }
            catch (Exception exception)
            {
                particles.Dispose();
                particles = null;
                effect = null;
                frame = null;
                LanternPlugin.Instance.LoggerInfo("Activation visual stopped; sound retained: " + exception.Message);
            }
        }

        /// <summary>
        /// The configured volume is multiplied by the square root of the game's SFX volume; for
        /// example, 0.65 and 0.25 give 0.65*0.5 = 0.325. It runs every frame, so setting changes
        /// apply while the sound plays.
        /// </summary>
        private void SetVolume()
        {
            if (sound)
            {
                sound.volume = Mathf.Clamp01(LanternAbilityVfx.Volume.Value)
                    * Mathf.Sqrt(Mathf.Clamp01(AudioMan.GetSFXVolume()));
            }
        }

        /// <summary>
        /// Ends the burst when the rig is gone, hidden or switched to another variant; otherwise it
        /// follows the rig.
        /// </summary>
        private void LateUpdate()
        {
            if (!rig || !rig.FeedbackVisible || rig.EmitterVariant != kind)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            transform.position = rig.EmitterPosition;
            // The clock and sound start on the first LateUpdate, not at spawn, so the burst's age
            // counts from its first active frame.
            if (!started)
            {
                started = true;
                born = Time.time;
                if (sound)
                {
                    sound.Play();
                }
            }
            float age = Time.time - born;
            if (age >= life)
            {
                UnityEngine.Object.Destroy(gameObject);
                return;
            }
            Animate(age);
            SetVolume();
        }

        /// <summary>
        /// Frees the particle renderer and leaves the live list, whether the burst ended naturally
        /// or was destroyed by Dispose.
        /// </summary>
        private void OnDestroy()
        {
            particles?.Dispose();
            particles = null;
            live.Remove(this);
        }

        internal static void Dispose()
        {
            // Iterates over a snapshot so the live list can be cleared safely afterward.
            foreach (LanternActivationBurst b in live.ToArray())
            {
                if (b)
                {
                    UnityEngine.Object.Destroy(b.gameObject);
                }
            }
            live.Clear();
            for (int k = 1; k <= 5; k++)
            {
                if (clips[k])
                {
                    UnityEngine.Object.Destroy(clips[k]);
                }
                clips[k] = null;
            }
            AuraParticleRenderer.DisposeShared();
        }
    }

    /// <summary>
    /// Allows only one owner at a time; the same owner may register again to replace its provider.
    /// </summary>
    public static class LanternAttachments
    {
        private static object owner;
        private static Func<Player, Transform, Transform> provider;

        /// <summary>
        /// A different owner registering while one is set throws, leaving the existing provider in
        /// place.
        /// </summary>
        public static void Register(object providerOwner, Func<Player, Transform, Transform> attachment)
        {
            if (providerOwner == null || attachment == null)
            {
                throw new ArgumentNullException();
            }
            if (owner != null && owner != providerOwner)
            {
                throw new InvalidOperationException("A lantern attachment provider is already registered.");
            }
            owner = providerOwner;
            provider = attachment;
        }

        /// <summary>
        /// Only the current owner can clear the registration; other callers are ignored.
        /// </summary>
        public static void Unregister(object providerOwner)
        {
            if (owner == providerOwner)
            {
                owner = null;
                provider = null;
            }
        }

        /// <summary>
        /// Accepts the provider's transform only when it is active and lies under pack, where
        /// IsChildOf also accepts pack itself. Otherwise, or when the provider throws, it returns
        /// null after logging.
        /// </summary>
        internal static Transform Resolve(Player player, Transform pack)
        {
            if (provider == null)
            {
                return null;
            }
            try
            {
                Transform selected = provider(player, pack);
                return selected && selected.gameObject.activeInHierarchy && selected.IsChildOf(pack) ? selected : null;
            }
            catch (Exception exception)
            {
                LanternPlugin.Instance?.LoggerInfo("Optional lantern attachment unavailable; using bedroll: " + exception.Message);
                return null;
            }
        }
    }

    /// <summary>
    /// Kind selects which modifier applies, and Power is a fraction applied as 1 + Power; Scale
    /// drives the flat skill bonuses and the tooltip values.
    /// </summary>
    public sealed class LanternBlessing : StatusEffect
    {
        internal int Kind;
        internal float Power, Scale = 1;

        public override string GetIconText()
        {
            return "";
        }

        public override void ModifyHealthRegen(ref float regenMultiplier)
        {
            if (Kind == 1)
            {
                // For example, a Power of 0.2 multiplies health regeneration by 1.2.
                regenMultiplier *= 1f + Power;
            }
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
        {
            if (Kind == 2 && hitData != null)
            {
                // Damage and stagger are both multiplied by the same 1 + Power factor.
                hitData.m_damage.Modify(1 + Power);
                hitData.m_staggerMultiplier *= 1 + Power;
            }
        }

        public override void ModifyArmorMods(ref float armor)
        {
            if (Kind == 5)
            {
                armor *= 1 + Power;
            }
        }

        public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
        {
            // Adds 10*Scale to four movement skills for kind 4 and 20*Scale to Blocking for kind
            // 5, capped at 100; for example, level 95 with Scale 1 becomes 100.
            if (Kind == 4 && (skill == Skills.SkillType.Run || skill == Skills.SkillType.Jump || skill == Skills.SkillType.Dodge || skill == Skills.SkillType.Swim))
            {
                level = Mathf.Min(100f, level + 10f * Scale);
            }
            if (Kind == 5 && skill == Skills.SkillType.Blocking)
            {
                level = Mathf.Min(100f, level + 20f * Scale);
            }
        }

        public override string GetTooltipString()
        {
            // Kind indexes the name and effect arrays directly, so it must be a valid index for
            // both; Power is shown as a percentage with one decimal place.
            return LanternVariants.Names[Kind] + "\n" + (Power * 100f).ToString("0.#") + "% " + LanternVariants.Effects[Kind]
                + (Kind == 1 ? "\nHealth recovery " + Scale.ToString("0.##") + "/s"
                : Kind == 3 ? "\nEitr recovery " + Scale.ToString("0.##") + "/s"
                : Kind == 4 ? "\nRun, Jump, Dodge, Swim +" + (10f * Scale).ToString("0.##")
                : Kind == 5 ? "\nBlocking +" + (20f * Scale).ToString("0.##")
                : Kind == 2 ? "\nStagger damage +" + (Power * 100f).ToString("0.##") + "%" : "")
                + "\nOnly while within the lantern's unobstructed aura.";
        }
    }

    /// <summary>
    /// Applies fixed per-kind effects, unlike LanternBlessing, which scales its effects by Power.
    /// </summary>
    public sealed class LanternActivatedBlessing : StatusEffect
    {
        internal int Kind;
        internal float RemainingAtRefresh;

        public override string GetIconText()
        {
            // Subtracts GetDuration from the remaining time stored at the last refresh, clamped at
            // zero.
            return StatusEffect.GetTimeString(Mathf.Max(0f, RemainingAtRefresh - GetDuration()), false, false);
        }

        public override void ModifyAttack(Skills.SkillType skill, ref HitData hit)
        {
            // Adds a flat 60 lightning damage to kind-2 attacks, except for elemental magic, blood
            // magic and attacks with skill type None.
            if (Kind == 2 && hit != null
                && skill != Skills.SkillType.ElementalMagic && skill != Skills.SkillType.BloodMagic && skill != Skills.SkillType.None)
            {
                hit.m_damage.m_lightning += 60f;
            }
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (Kind == 4)
            {
                // Kind 4 moves 15% faster.
                speed *= 1.15f;
            }
        }

        public override void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir)
        {
            if (Kind == 4)
            {
                // Kind 4 removes run stamina drain entirely.
                drain = 0f;
            }
        }

        public override void ModifySwimStaminaUsage(float baseDrain, ref float drain)
        {
            if (Kind == 4)
            {
                drain = 0f;
            }
        }

        public override void ModifyStagger(float baseStagger, ref float stagger)
        {
            if (Kind == 5)
            {
                // Kind 5 halves incoming stagger.
                stagger *= 0.5f;
            }
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            if (Kind == 5 && hit != null)
            {
                // Kind 5 scales incoming damage to 75% of its value.
                hit.m_damage.Modify(0.75f);
            }
        }

        public override string GetTooltipString()
        {
            return LanternAbilities.Descriptions[Kind];
        }
    }
}
