/*
 * Per-kind tables for lantern variants (names, effect clauses, resources, amounts, colours), all
 * indexed by the same kind number. The kind comes from an item's custom data or, for other
 * players, from an integer on their network object. Emitter offsets and item descriptions are
 * chosen from that kind. Inventory icons are built on first request from embedded raw pixel
 * resources and cached in static arrays, which Dispose destroys and clears.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    // Variant kinds stored on the lantern item: 0 plain, 1–5 blessings, 6 wisp lantern.
    internal static class LanternVariants
    {
        #region Lantern variants
        /// <summary>
        /// Used both as the item custom-data key and as the integer key read from another player's
        /// ZDO in For.
        /// </summary>
        internal const string Key = "OctoPack_addon_Lantern.Variant.v1";

        // English item names per kind
        internal static readonly string[] Names =
        {
            "OctoPack Lantern", "Eir's Mercy", "Thor's Fury", "Mimir's Wisdom",
            "Skadi's Stride", "Heimdall's Ward", "Wisp Lantern"
        };

        // effect clause per kind
        internal static readonly string[] Effects =
        {
            "", "health regeneration", "damage", "Eitr cost reduction", "stamina cost reduction", "armor"
        };

        // Resource per kind
        internal static readonly string[] Resources =
        {
            "", "Bloodbag", "Thunderstone", "YggdrasilWood", "FreezeGland", "BlackMetal"
        };

        // and how much
        internal static readonly int[] Amounts = { 0, 10, 1, 10, 5, 10 };

        // Accent colour per kind
        internal static readonly Color[] Colors =
        {
            new Color(1f, .68f, .30f), new Color(.72f, 1f, .66f), new Color(1f, .55f, .38f),
            new Color(.83f, .64f, 1f), new Color(.68f, .86f, 1f), new Color(1f, .73f, .15f),
            new Color(.55f, .82f, 1f)
        };

        // Inventory icons, 128 px
        static readonly Sprite[] icons = new Sprite[7];
        /// <summary>
        /// Textures are cached beside the sprites so Dispose can destroy both; slot 0 is never
        /// filled because kind 0 uses the base item icon.
        /// </summary>
        static readonly Texture2D[] textures = new Texture2D[7];
        #endregion

        #region Helpers
        // Emitter offset below the mount, scaled with the lantern height; the wisp lantern uses its own rig.
        internal static Vector3 EmitterOffset(int variant, float height)
        {
            // The wisp kind skips the fractions below and takes its position from its own rig.
            if (variant == WispRules.Variant) return WispVisual.Position(height);
            // Kind 2 uses .1655, kinds 4 and 5 use .157, and kinds 1 and 3 use .163; any other
            // kind, including 0, falls back to .205.
            float frac = variant == 1 || variant == 3 ? .163f : variant == 4 ? .157f : variant == 2 ? .1655f : variant == 5 ? .157f : .205f;
            // The offset grows linearly with height: with kind 2 and a height equal to the divisor
            // the offset is -.1655, and double that height gives -.331.
            return new Vector3(0f, -frac * (height / .274216f), 0f);
        }

        // 0 = plain
        internal static int Of(ItemDrop.ItemData item)
            => item != null && item.m_customData.TryGetValue(Key, out var v)
                ? v == "6" ? 6 : AuraRules.Kind(v)
                : 0;

        // Current effect kind of this player from their equipped lantern. 0 when plain.
        internal static int For(Player player)
        {
            var plugin = LanternPlugin.Instance;
            if (!plugin || !player) return 0;
            // The local player's kind is read from the lamp item itself; any other player's kind
            // comes from the synced ZDO integer.
            if (player == Player.m_localPlayer) return Of(plugin.Lamp);
            var view = player.GetComponent<ZNetView>();
            var zdo = view ? view.GetZDO() : null;
            int value = zdo == null ? 0 : zdo.GetInt(Key, 0);
            // Out-of-range synced values, such as 0, 7 or negatives, all count as plain.
            return value >= 1 && value <= 6 ? value : 0;
        }

        /// <summary>
        /// Kinds 1 to 5 take the templated text from Names and Effects; a kind beyond the tables'
        /// bounds would index past the arrays.
        /// </summary>
        internal static string Description(int k)
            => k == WispRules.Variant
                ? "A captured wisp circles through its root-bound cage, casting gently pulsing blue light "
                  + "and clearing Mistlands mist within 25 metres while equipped and lit. When resting it "
                  + "stays softly blue, gently bobs in the cage centre and casts only a tiny light. No fuel "
                  + "required. The radius stays 25 metres on the lantern arm. No activated ability."
                : k == 0
                    ? "A resin-fed hanging lantern. Equip using an unlocked backpack slot."
                    : $"{Names[k]} grants nearby players {Effects[k]} while lit. Solid objects block its aura. "
                      + "Press the configured ability key (default Right Alt) to activate its special blessing. "
                      + "Mount on the lantern arm for increased strength and range. Identical effects do not stack. "
                      + "Uses refined Eitr from your backpack slots.";
        #endregion

        #region Resources
        // Raw 128×128 RGBA resources stored top row first; rows are flipped for Unity's bottom-up layout.
        internal static Sprite Icon(int k)
        {
            // Kind 0 always returns the base icon and never touches the cache.
            if (k == 0) return LanternItems.Icon();
            if (icons[k]) return icons[k];
            using var stream = typeof(LanternVariants).Assembly.GetManifestResourceStream("OctoPack_addon_Lantern.Icon" + k);
            // A missing resource falls back to the base icon without caching, so later calls look
            // the resource up again.
            if (stream == null) return LanternItems.Icon();
            // 128 × 128 pixels × 4 bytes gives 65536 bytes.
            var raw = new byte[128 * 128 * 4];
            int got = 0, read;
            while (got < raw.Length && (read = stream.Read(raw, got, raw.Length - got)) > 0) got += read;
            // Read may return fewer bytes than asked, so the loop accumulates them; a stream that
            // ends early throws rather than yielding a partial icon.
            if (got != raw.Length) throw new InvalidDataException("Variant icon truncated");
            var flipped = new byte[raw.Length];
            for (int row = 0; row < 128; row++)
                Array.Copy(raw, row * 512, flipped, (127 - row) * 512, 512);
            var texture = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                { name = Names[k], filterMode = FilterMode.Bilinear };
            textures[k] = texture;
            texture.LoadRawTextureData(flipped);
            // Uploads without mipmaps and drops the CPU-side copy, so the texture is no longer
            // readable afterwards.
            texture.Apply(false, true);
            return icons[k] = Sprite.Create(texture, new Rect(0, 0, 128, 128), new Vector2(.5f, .5f), 128);
        }

        // Destroys the cached icons and textures.
        internal static void Dispose()
        {
            // Only slots 1 to 6 can hold created objects.
            for (int k = 1; k <= 6; k++)
            {
                if (icons[k]) UnityEngine.Object.Destroy(icons[k]);
                if (textures[k]) UnityEngine.Object.Destroy(textures[k]);
                icons[k] = null;
                textures[k] = null;
            }
        }
        #endregion
    }
}
