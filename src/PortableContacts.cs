/*
 * Captures lantern and arm geometry settings for a backpack, turns them into world contact shapes,
 * and stores both as strings in the pack item's custom data. Capture reads plugin configuration
 * and the inventory contents. Apply encodes the contacts through PortableContactProfile and the
 * settings through Encode, and checks the encoded settings with TryRead before it writes either
 * key. Build produces capsules along the arm's rods and one box around the lamp. The box size
 * comes from mesh bounds that are read once per variant from embedded resources and cached in a
 * static dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using OctoPack;

namespace OctoPack_addon_Lantern
{
    /// Stores the world contact shapes of a carried lantern and arm on the backpack item,
    /// together with the compact geometry settings they were built from.
    internal static class PortableContacts
    {
        /// <summary>
        /// Mutable record shared by Capture, Encode, TryRead and Build; Arm and Lamp choose which
        /// shapes Build emits, and the other fields are the dimensions those shapes are derived
        /// from.
        /// </summary>
        internal sealed class GroundSettings
        {
            internal bool Arm;
            internal bool Lamp;
            /// <summary>
            /// TryRead accepts 0 to 6; when it equals WispRules.Variant, the wisp mesh and its
            /// reference height replace a lantern model.
            /// </summary>
            internal int Variant;
            internal float LampHeight;
            internal float ArmHeight;
            internal float ArmReach;
            internal float ArmSide;
            internal float ArmLift;
            internal Vector3 ArmOffset;
            /// <summary>
            /// With an arm this is the arm hinge plus ArmOffset; otherwise it is a fixed point on
            /// the pack's rear plus the lantern offset.
            /// </summary>
            internal Vector3 LampPosition;
        }

        /// <summary>
        /// Key for the encoded settings; the contact shapes are stored beside them under a separate
        /// key.
        /// </summary>
        internal const string SettingsKey = "OctoPack.WorldContactPose.v1";

        /// <summary>
        /// Passes the player, so only items BackpackBridge reports as in the backpack count, and
        /// the lamp is skipped while the plugin reports one held for that player.
        /// </summary>
        internal static void Stamp(Player player, ItemDrop.ItemData pack)
        {
            if (!player || pack == null) return;
            Apply(pack, Capture(player, player.GetInventory()));
        }

        /// <summary>
        /// Without a player, every item in the inventory counts and the held-lantern check is
        /// skipped.
        /// </summary>
        internal static GroundSettings Capture(Inventory contents)
        {
            return Capture(null, contents);
        }

        internal static void Stamp(ItemDrop.ItemData pack, Inventory contents)
        {
            Apply(pack, Capture(contents));
        }

        /// <summary>
        /// Starts from the plugins' configured values, or built-in defaults when a plugin instance
        /// is absent, and scans items only when the lantern plugin exists and is enabled and
        /// contents is non-null.
        /// </summary>
        internal static GroundSettings Capture(Player player, Inventory contents)
        {
            var lanternPlugin = LanternPlugin.Instance;
            var armPlugin = OctoPack_addon_LanternArm.Plugin.Instance;
            GroundSettings state = new GroundSettings
            {
                LampHeight = lanternPlugin ? lanternPlugin.EffectiveHeight : 0.3f,
                ArmHeight = armPlugin ? armPlugin.Height.Value : 1f,
                ArmReach = armPlugin ? armPlugin.Reach.Value : 0.36f,
                ArmSide = armPlugin ? armPlugin.Side.Value : -0.215f,
                ArmLift = armPlugin ? armPlugin.LoopLift.Value : 0.008f,
                ArmOffset = armPlugin ? armPlugin.Offset.Value : Vector3.zero
            };

            if (lanternPlugin && lanternPlugin.Enabled.Value && contents != null)
            {
                foreach (ItemDrop.ItemData item in contents.GetAllItems())
                {
                    if (player && !BackpackBridge.InBackpack(player, item)) continue;
                    // Any selected arm item sets Arm, whatever the lamp detection does, so the
                    // scan continues after a lamp is found.
                    if (armPlugin && armPlugin.Enabled.Value &&
                        OctoPack_addon_LanternArm.ArmItems.Selected(item))
                        state.Arm = true;
                    // The first wanted lantern wins, so Variant comes from the first match in
                    // GetAllItems order.
                    if (state.Lamp || !LanternItems.Wanted(item)) continue;
                    // HeldFor depends only on the player, so while it is true no lantern item can
                    // set Lamp.
                    if (player && lanternPlugin.HeldFor(player)) continue;
                    state.Lamp = true;
                    state.Variant = LanternVariants.Of(item);
                }
            }

            // The lamp hangs from the hinge of the same arm geometry that ArmContacts later builds
            // from these four dimensions.
            if (state.Arm)
            {
                var geometry = OctoPack_addon_LanternArm.ArmGeometry.Build(
                    state.ArmHeight, state.ArmReach, state.ArmSide, state.ArmLift, null);
                state.LampPosition = ToVector(geometry.Hinge) + state.ArmOffset;
            }
            else
            {
                // Without a lamp or a backpack asset, rearwall stays 0, so the lamp z is -0.002
                // plus the lantern offset.
                float rearwall = 0f;
                object asset = BackpackBridge.Asset;
                if (state.Lamp && asset != null)
                {
                    // Reads the asset's Meshes field and invokes KeepsakeRig.RearSurface by
                    // reflection with the same x and y used for the lamp below; its float result
                    // becomes the rear z.
                    var meshes = AccessTools.Field(asset.GetType(), "Meshes")
                        .GetValue(asset) as System.Collections.Generic.List<Mesh>;
                    rearwall = (float)AccessTools.Method(BackpackBridge.Assembly.GetType(
                        "OctoPack.KeepsakeRig"), "RearSurface", null, null)
                        .Invoke(null, new object[] { meshes, -0.152512f, 0.095976f });
                }
                state.LampPosition = new Vector3(-0.152512f, 0.095976f, rearwall - 0.002f) +
                    (lanternPlugin ? lanternPlugin.Offset.Value : Vector3.zero);
            }
            return state;
        }

        /// <summary>
        /// Builds and encodes the contacts first, then requires the encoded settings to pass
        /// TryRead, throwing before either key is written, so a pack never stores settings that a
        /// later read would reject. For example, ArmHeight 1.4 exceeds the 1.35 limit and throws.
        /// </summary>
        internal static void Apply(ItemDrop.ItemData pack, GroundSettings state)
        {
            if (pack == null || state == null) return;
            string contacts = PortableContactProfile.Encode(Build(state));
            string settings = Encode(state);
            GroundSettings readback;
            if (!TryRead(settings, out readback))
                throw new ArgumentException("Portable lantern geometry settings are outside supported dimensions.");
            pack.m_customData["OctoPack.WorldContacts.v1"] = contacts;
            pack.m_customData[SettingsKey] = settings;
        }

        /// <summary>
        /// Returns false with state null when the pack is null, lacks the settings key, or the
        /// stored text fails validation.
        /// </summary>
        internal static bool TryRead(ItemDrop.ItemData pack, out GroundSettings state)
        {
            state = null;
            string text;
            return pack != null &&
                pack.m_customData.TryGetValue(SettingsKey, out text) && TryRead(text, out state);
        }

        /// <summary>
        /// Fifteen pipe-separated fields: a format marker "1", the arm and lamp flags as 0 or 1,
        /// the variant, then eleven floats in the order TryRead expects. The invariant culture
        /// keeps the decimal point the same across locales.
        /// </summary>
        internal static string Encode(GroundSettings s)
        {
            var values = new[]
            {
                "1", s.Arm ? "1" : "0", s.Lamp ? "1" : "0", s.Variant.ToString(CultureInfo.InvariantCulture),
                F(s.LampHeight), F(s.ArmHeight), F(s.ArmReach), F(s.ArmSide), F(s.ArmLift),
                F(s.ArmOffset.x), F(s.ArmOffset.y), F(s.ArmOffset.z), F(s.LampPosition.x), F(s.LampPosition.y),
                F(s.LampPosition.z)
            };
            return string.Join("|", values);
        }

        /// <summary>
        /// The round-trip format "R" writes enough digits that parsing gives back the same float.
        /// </summary>
        private static string F(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }

        /// <summary>
        /// Rejects text that fails ValidPose, has other than 15 fields, a marker other than 1,
        /// flags other than 0 or 1, or a variant outside 0 to 6; NumberStyles.None forbids signs
        /// and spaces in the variant.
        /// </summary>
        internal static bool TryRead(string text, out GroundSettings state)
        {
            state = null;
            if (!PortableContactProfile.ValidPose(text)) return false;
            string[] parts = text.Split('|');
            int variant;
            if (parts.Length != 15 || parts[0] != "1" ||
                (parts[1] != "0" && parts[1] != "1") || (parts[2] != "0" && parts[2] != "1") ||
                !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out variant) ||
                variant < 0 || variant > 6) return false;
            // values[0..4] hold lamp height, arm height, reach, side and lift; values[5..7] the
            // offset and values[8..10] the lamp position. NaN and infinities fail before the range
            // checks.
            var values = new float[11];
            for (int i = 0; i < values.Length; i++)
                if (!float.TryParse(parts[i + 4], NumberStyles.Float,
                    CultureInfo.InvariantCulture, out values[i]) ||
                    float.IsNaN(values[i]) || float.IsInfinity(values[i])) return false;
            // Limits: lamp height 0.05 to 1.5, arm height 0.76 to 1.35, reach 0.16 to 0.7, side
            // -0.4 to -0.18, lift -0.02 to 0.04. They apply even when Arm is false, and Capture's
            // defaults, such as side -0.215, pass them.
            if (values[0] < 0.05f || values[0] > 1.5f || values[1] < 0.76f || values[1] > 1.35f ||
                values[2] < 0.16f || values[2] > 0.7f || values[3] < -0.4f || values[3] > -0.18f ||
                values[4] < -0.02f || values[4] > 0.04f) return false;
            // Each offset and lamp position component must lie within 3 units of zero.
            for (int i = 5; i < values.Length; i++)
                if (Math.Abs(values[i]) > 3f) return false;
            state = new GroundSettings
            {
                Arm = parts[1] == "1", Lamp = parts[2] == "1", Variant = variant, LampHeight = values[0],
                ArmHeight = values[1], ArmReach = values[2], ArmSide = values[3], ArmLift = values[4],
                ArmOffset = new Vector3(values[5], values[6], values[7]), LampPosition = new Vector3(values[8], values[9], values[10])
            };
            return true;
        }

        internal static List<PortableContactShape> Build(GroundSettings state)
        {
            var shapes = new List<PortableContactShape>();
            if (state.Arm) ArmContacts(state, shapes);
            if (state.Lamp)
            {
                var extent = BoundsFor(state.Variant);
                // Maps the mesh's reference height to the configured lamp height: 0.329 for the
                // wisp, 0.274216 otherwise. Example: LampHeight 0.3 on a lantern gives 0.3 /
                // 0.274216 ≈ 1.094.
                float scale = state.LampHeight / (state.Variant == WispRules.Variant ? 0.329f : 0.274216f);
                // Size is the scaled mesh extent plus 0.003 per axis; the center is the scaled
                // mesh center moved by LampPosition, with zero rotation.
                var size = (extent.Max - extent.Min) * scale + new Vector3(0.003f, 0.003f, 0.003f);
                shapes.Add(PortableContactShape.Box(
                    state.LampPosition + (extent.Min + extent.Max) * (0.5f * scale), Vector3.zero, size));
            }
            return shapes;
        }

        /// <summary>
        /// Approximates the arm with capsules on hand-placed segments: the post, the post-to-hook
        /// rod, four hook curl pieces and three lower braces. Each vertex of the wood, base wood
        /// and iron surfaces widens its nearest segment's radius, so the capsules grow until they
        /// enclose the mesh.
        /// </summary>
        private static void ArmContacts(GroundSettings s, List<PortableContactShape> output)
        {
            var geometry = OctoPack_addon_LanternArm.ArmGeometry.Build(
                s.ArmHeight, s.ArmReach, s.ArmSide, s.ArmLift, null);
            var start = new List<Vector3>();
            var end = new List<Vector3>();
            // Adds endpoints to parallel lists, so index i in start, end and radius describes one
            // capsule.
            Action<OctoPack_addon_LanternArm.Point, OctoPack_addon_LanternArm.Point> add = (a, b) =>
            {
                start.Add(ToVector(a));
                end.Add(ToVector(b));
            };
            var post = OctoPack_addon_LanternArm.ArmGeometry.Post(s.ArmSide, s.ArmHeight);
            var hook = new OctoPack_addon_LanternArm.Point(
                s.ArmSide - 0.04f, s.ArmHeight, 0.02f + s.ArmReach);
            // Vertical post from height 0.28 to just above the arm height.
            add(OctoPack_addon_LanternArm.ArmGeometry.Post(s.ArmSide, 0.28f),
                OctoPack_addon_LanternArm.ArmGeometry.Post(s.ArmSide, s.ArmHeight + 0.009f));
            add(post, hook);
            var previous = hook;
            // Four steps of 1.65π/4 radians around a 0.03 circle, drifting 0.002 in x overall;
            // step 4 reaches 1.65π, where cos ≈ 0.454 and sin ≈ -0.891, ending about 0.016 below
            // the hook in y and 0.027 behind it in z.
            for (int step = 1; step <= 4; step++)
            {
                double angle = step * Math.PI * 1.65 / 4.0;
                var current = hook + new OctoPack_addon_LanternArm.Point(
                    -0.002f * step / 4f, (float)(Math.Cos(angle) - 1.0) * 0.03f,
                    (float)Math.Sin(angle) * 0.03f);
                add(previous, current);
                previous = current;
            }
            var tube = OctoPack_addon_LanternArm.ArmGeometry.Post(s.ArmSide, s.ArmHeight - 0.22f) +
                new OctoPack_addon_LanternArm.Point(0f, 0f, 0.023f);
            var lower = new OctoPack_addon_LanternArm.Point(
                s.ArmSide - 0.006f, s.ArmHeight - 0.055f, 0.02f + s.ArmReach * 0.25f);
            // Placed 86 percent of the way from post to hook and lowered by 0.007.
            var floor = post + (hook - post) * 0.86f + new OctoPack_addon_LanternArm.Point(0f, -0.007f, 0f);
            var mount = new OctoPack_addon_LanternArm.Point(
                s.ArmSide - 0.006f, s.ArmHeight - 0.112f, 0.02f + s.ArmReach * 0.1f);
            add(tube, lower);
            add(lower, floor);
            add(lower, mount);

            var radius = new float[start.Count];
            for (int i = 0; i < radius.Length; i++) radius[i] = 0.003f;
            foreach (var surface in new[] { geometry.Wood, geometry.BaseWood, geometry.Iron })
                foreach (var point in surface.Vertices)
                {
                    var p = ToVector(point);
                    int best = 0;
                    float distance = float.PositiveInfinity;
                    for (int i = 0; i < start.Count; i++)
                    {
                        var candidate = SegmentDistance(p, start[i], end[i]);
                        if (candidate < distance) { distance = candidate; best = i; }
                    }
                    // Only the nearest segment grows, to the vertex distance plus 0.0015; the
                    // comparison is strict, so ties keep the lower index.
                    radius[best] = Math.Max(radius[best], distance + 0.0015f);
                }
            // ArmOffset shifts every capsule, the same way Capture shifts the hinge.
            for (int i = 0; i < start.Count; i++)
                output.Add(PortableContactShape.Capsule(
                    start[i] + s.ArmOffset, end[i] + s.ArmOffset, radius[i]));
        }

        /// <summary>
        /// Keyed by variant; each entry is read from its embedded mesh once and then kept for the
        /// process lifetime.
        /// </summary>
        private static readonly Dictionary<int, Extent> bounds = new Dictionary<int, Extent>();

        /// <summary>
        /// Projects p onto line ab, clamps the parameter to 0..1 and returns the distance to that
        /// point; a segment shorter than about 1e-6 counts as point a. Example: p (1,1,0), a at the
        /// origin and b (2,0,0) give t 0.5 and distance 1.
        /// </summary>
        internal static float SegmentDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 direction = b - a;
            float lengthSquared = direction.x * direction.x + direction.y * direction.y +
                direction.z * direction.z;
            float t = lengthSquared > 1e-12f ? Math.Max(0f, Math.Min(1f,
                ((p.x - a.x) * direction.x + (p.y - a.y) * direction.y + (p.z - a.z) * direction.z) / lengthSquared)) : 0f;
            Vector3 q = p - (a + direction * t);
            return (float)Math.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z);
        }

        private struct Extent
        {
            internal Vector3 Min;
            internal Vector3 Max;
        }

        private static Vector3 ToVector(OctoPack_addon_LanternArm.Point p) { return new Vector3(p.X, p.Y, p.Z); }

        /// <summary>
        /// Variant 0 reads Model, other lanterns append their number. A missing resource throws
        /// FileNotFoundException and leftover bytes throw InvalidDataException; a failed read adds
        /// no cache entry, so the next call reads again.
        /// </summary>
        private static Extent BoundsFor(int variant)
        {
            Extent value;
            if (bounds.TryGetValue(variant, out value)) return value;
            string resource = variant == WispRules.Variant ? "OctoPack_addon_Lantern.WispCage"
                : "OctoPack_addon_Lantern.Model" + (variant == 0 ? "" : variant.ToString(CultureInfo.InvariantCulture));
            using (Stream stream = typeof(PortableContacts).Assembly.GetManifestResourceStream(resource))
            using (var reader = new BinaryReader(stream ?? throw new FileNotFoundException("Portable lantern mesh missing", resource)))
            {
                if (variant == WispRules.Variant) ReadWisp(reader, out value);
                else ReadLantern(reader, variant, out value);
                if (stream.Position != stream.Length) throw new InvalidDataException("Trailing portable lantern mesh bytes.");
            }
            bounds.Add(variant, value);
            return value;
        }

        /// <summary>
        /// Inverted infinite extent, so the first Vertex call sets both corners.
        /// </summary>
        private static Extent Empty()
        {
            return new Extent
            {
                Min = new Vector3(float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity),
                Max = new Vector3(float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity)
            };
        }

        private static void Vertex(ref Extent b, float x, float y, float z)
        {
            b.Min = new Vector3(Math.Min(b.Min.x, x), Math.Min(b.Min.y, y), Math.Min(b.Min.z, z));
            b.Max = new Vector3(Math.Max(b.Max.x, x), Math.Max(b.Max.y, y), Math.Max(b.Max.z, z));
        }

        /// <summary>
        /// Rejects negative or past-end lengths before seeking, so truncated data raises
        /// EndOfStreamException instead of a seek beyond the end.
        /// </summary>
        private static void Skip(BinaryReader r, long bytes)
        {
            if (bytes < 0 || bytes > r.BaseStream.Length - r.BaseStream.Position) throw new EndOfStreamException();
            r.BaseStream.Seek(bytes, SeekOrigin.Current);
        }

        /// <summary>
        /// Checks the header values, then skips nine textures, each a name, 36 bytes and w×h×4
        /// pixel bytes capped at 512×512, before reading each part's vertices.
        /// </summary>
        private static void ReadLantern(BinaryReader r, int variant, out Extent b)
        {
            if (r.ReadInt32() != 0x4C414E54 || r.ReadInt32() != 1 || r.ReadInt32() != 9)
                throw new InvalidDataException("Portable lantern model format.");
            for (int t = 0; t < 9; t++)
            {
                r.ReadString(); Skip(r, 36);
                int w = r.ReadInt32(), h = r.ReadInt32();
                if (w < 0 || w > 512 || h < 0 || h > 512) throw new InvalidDataException("Portable lantern texture dimensions.");
                Skip(r, (long)w * h * 4);
            }
            int parts = r.ReadInt32();
            if (parts < 1 || parts > 2000) throw new InvalidDataException("Portable lantern mesh part count.");
            b = Empty();
            for (int p = 0; p < parts; p++)
            {
                r.ReadString();
                int t = r.ReadInt32(), count = r.ReadInt32();
                if (t < 0 || t >= 9 || count < 1 || count > 10000) throw new InvalidDataException("Portable lantern vertices.");
                for (int i = 0; i < count; i++)
                {
                    float x = r.ReadSingle(), y = r.ReadSingle(), z = r.ReadSingle();
                    // For variant 0, vertices of parts using texture index 6 or 7 stay out of the
                    // bounds; other variants count every part.
                    if (variant != 0 || (t != 6 && t != 7)) Vertex(ref b, x, y, z);
                    // Each vertex record holds the three position floats read here plus 20 skipped
                    // bytes.
                    Skip(r, 20);
                }
                int idx = r.ReadInt32();
                if (idx < 3 || idx > 30000 || idx % 3 != 0) throw new InvalidDataException("Portable lantern triangles.");
                // Index data is skipped because the extent needs only positions.
                Skip(r, idx * 4L);
            }
        }

        /// <summary>
        /// Expects six parts, each with 28 skipped bytes and three length-prefixed blobs, then
        /// rescales the bounds from the stored reference height to 0.329, the divisor Build uses
        /// for the wisp.
        /// </summary>
        private static void ReadWisp(BinaryReader r, out Extent b)
        {
            if (r.ReadInt32() != 0x5753504C || r.ReadInt32() != 1) throw new InvalidDataException("Portable wisp model format.");
            float height = r.ReadSingle();
            if (height < 0.30f || height > 0.35f || r.ReadInt32() != 6) throw new InvalidDataException("Portable wisp reference dimensions.");
            b = Empty();
            for (int p = 0; p < 6; p++)
            {
                r.ReadString(); Skip(r, 28);
                for (int t = 0; t < 3; t++) { int length = r.ReadInt32(); if (length < 0 || length > 8 * 1024 * 1024) throw new InvalidDataException("Portable wisp texture length."); Skip(r, length); }
                int count = r.ReadInt32();
                if (count < 1 || count > 65535) throw new InvalidDataException("Portable wisp vertices.");
                for (int i = 0; i < count; i++) { Vertex(ref b, r.ReadSingle(), r.ReadSingle(), r.ReadSingle()); Skip(r, 20); }
                int idx = r.ReadInt32();
                if (idx < 3 || idx > 60000 || idx % 3 != 0) throw new InvalidDataException("Portable wisp triangles.");
                Skip(r, idx * 4L);
            }
            // Example: a stored height of 0.32 scales by 0.329 / 0.32 ≈ 1.028.
            float scale = 0.329f / height;
            b.Min *= scale; b.Max *= scale;
        }
    }
}
