// Stand-in for the OctoPack backpack mod (plug-in "OctoPack" 1.7.2), the host this add-on extends: the
// worn pack with its backpack slots, its rig and bones, its asset (bone positions, the leather body's mesh
// and material, contact envelopes), the charm pendulum, surface-normal registration, portable-pack contact
// shapes, and setting the pack down as a portable pack. Not OctoPack's code; written from the add-on's calls.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace OctoPack
{
    [BepInPlugin("OctoPack", "OctoPack", "1.7.2")]
    public sealed class BackpackPlugin : BaseUnityPlugin
    {
        public const string PackItemName = "OctoPack_Backpack";
        public const int PackRows = 2;
        public static BackpackPlugin Instance;
        public static float VisualScale => 1f;
        public BackpackAsset Asset;
        public GameObject PackPrefab;
        static readonly Dictionary<object, (Action<Transform, ItemDrop.ItemData, Inventory, Action> Refresh, Action<Transform> Release)> visuals =
            new Dictionary<object, (Action<Transform, ItemDrop.ItemData, Inventory, Action>, Action<Transform>)>();
        static readonly Dictionary<Player, PortablePack> portables = new Dictionary<Player, PortablePack>();
        public static readonly Dictionary<Transform, string[]> ContactRequests = new Dictionary<Transform, string[]>();

        private void Awake()
        {
            Instance = this;
            Asset = new BackpackAsset();
            PackPrefab = new GameObject(PackItemName);
            PackPrefab.SetActive(false);
            var drop = PackPrefab.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = "OctoPack", m_description = "A backpack with extra slots.", m_itemType = ItemDrop.ItemData.ItemType.Shoulder, m_weight = 4f };
            drop.m_itemData.m_dropPrefab = PackPrefab;
        }

        public static ItemDrop.ItemData GetEquippedPack(Player player)
            => player ? player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped && i.m_dropPrefab && i.m_dropPrefab.name == PackItemName) : null;

        /// <summary>The item sits in one of the worn pack's slots: the rows it adds below the main grid.</summary>
        public static bool IsBackpackSlot(Player player, ItemDrop.ItemData item)
        {
            if (GetEquippedPack(player) == null || item == null) return false;
            var inventory = player.GetInventory();
            return inventory.ContainsItem(item) && item.m_gridPos.y >= inventory.GetHeight() - PackRows;
        }

        public static Transform GetPackRoot(Player player)
        {
            var rig = player && GetEquippedPack(player) != null ? player.GetComponent<BackpackRig>() : null;
            return rig ? rig.root : null;
        }

        public static void RegisterPortableVisuals(object owner, Action<Transform, ItemDrop.ItemData, Inventory, Action> refresh, Action<Transform> release)
            => visuals[owner] = (refresh, release);
        public static void UnregisterPortableVisuals(object owner) => visuals.Remove(owner);
        /// <summary>A view that does not own the placed pack asks its owner for contact shapes; kept until the owner answers.</summary>
        public static void RequestPortableContacts(Transform root, string contacts, string pose) => ContactRequests[root] = new[] { contacts, pose };

        /// <summary>Puts the pack on a player: equips it, adds its slot rows and builds its rig.</summary>
        public void Wear(Player player)
        {
            var inventory = player.GetInventory();
            var pack = PackPrefab.GetComponent<ItemDrop>().m_itemData.Clone();
            inventory.AddItem(pack);
            inventory.m_height += PackRows;
            player.EquipItem(pack, false);
            var rig = player.gameObject.AddComponent<BackpackRig>();
            rig.Initialize(player.GetComponent<VisEquipment>(), this);
        }

        static object AddOn(string method, params object[] args)
        {
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var found = assembly.GetType("OctoPack_addon_Lantern.LanternPlugin", false)?.GetMethod(method, BindingFlags.Public | BindingFlags.Static);
                if (found != null) return found.Invoke(null, args);
            }
            return null;
        }

        /// <summary>Sets the worn pack down in front of the player as a world container holding its slots' items.</summary>
        public PortablePack Place(Player player)
        {
            var pack = GetEquippedPack(player);
            if (pack == null || portables.ContainsKey(player)) return null;
            AddOn("PreparePortablePack", player);
            var inventory = player.GetInventory();
            var placed = new PortablePack { Pack = pack, Contents = new Inventory("OctoPack", null, inventory.GetWidth(), PackRows) };
            foreach (var item in inventory.GetAllItems().Where(i => IsBackpackSlot(player, i)).ToArray())
            {
                if (AddOn("IsPortablePackAccessory", player, item) is bool accessory && accessory) placed.Accessories.Add(item);
                inventory.RemoveItem(item);
                item.m_gridPos = new Vector2i(item.m_gridPos.x, item.m_gridPos.y - (inventory.GetHeight() - PackRows));
                placed.Contents.GetAllItems().Add(item);
            }
            Destroy(player.GetComponent<BackpackRig>().root.gameObject);
            Destroy(player.GetComponent<BackpackRig>());
            player.UnequipItem(pack, false);
            inventory.RemoveItem(pack);
            inventory.m_height -= PackRows;

            placed.World = new GameObject("OctoPack_PortablePack");
            placed.World.transform.position = player.transform.position + player.transform.forward;
            placed.World.transform.rotation = player.transform.rotation;
            placed.World.AddComponent<ZNetView>();
            placed.World.AddComponent<ItemDrop>().m_itemData = pack;
            var rig = placed.World.AddComponent<BackpackRig>();
            rig.root = rig.Build(placed.World.transform, player.gameObject.layer);
            portables[player] = placed;
            Action commit = () => { var pkg = new ZPackage(); placed.Contents.Save(pkg); pack.m_customData["OctoPack.Contents.v1"] = pkg.GetBase64(); };
            foreach (var visual in visuals.Values.ToArray()) visual.Refresh(rig.root, pack, placed.Contents, commit);
            return placed;
        }

        /// <summary>Picks the placed pack up again: the add-ons flush and release it, the items return to the pack's slots.</summary>
        public PortablePack PickUp(Player player)
        {
            if (!portables.TryGetValue(player, out var placed)) return null;
            portables.Remove(player);
            var root = placed.World.GetComponent<BackpackRig>().root;
            AddOn("FlushPortablePack", root);
            foreach (var visual in visuals.Values.ToArray()) visual.Release(root);
            Destroy(placed.World);
            var inventory = player.GetInventory();
            inventory.AddItem(placed.Pack);
            inventory.m_height += PackRows;
            player.EquipItem(placed.Pack, false);
            foreach (var item in placed.Contents.GetAllItems())
            {
                item.m_gridPos = new Vector2i(item.m_gridPos.x, item.m_gridPos.y + inventory.GetHeight() - PackRows);
                inventory.GetAllItems().Add(item);
            }
            player.gameObject.AddComponent<BackpackRig>().Initialize(player.GetComponent<VisEquipment>(), this);
            return placed;
        }
    }

    public sealed class PortablePack
    {
        public ItemDrop.ItemData Pack;
        public Inventory Contents;
        public GameObject World;
        public readonly List<ItemDrop.ItemData> Accessories = new List<ItemDrop.ItemData>();
    }

    /// <summary>The pack's visual: a root with its bones and the leather body under the wearer's VisEquipment.</summary>
    public sealed class BackpackRig : MonoBehaviour
    {
        public Transform root;

        public void Initialize(VisEquipment vis, BackpackPlugin plugin)
        {
            root = Build(vis.transform, vis.gameObject.layer);
            root.localPosition = new Vector3(0f, 1f, -.25f);
        }

        internal Transform Build(Transform parent, int layer)
        {
            var asset = BackpackPlugin.Instance.Asset;
            var pack = new GameObject("OctoPack_Backpack") { layer = layer }.transform;
            pack.SetParent(parent, false);
            pack.localScale = Vector3.one * BackpackPlugin.VisualScale;
            Part(pack, "OctoPack_Leather", asset.Meshes[0], asset.Materials[0], layer);
            var spring = Bone(pack, "BackpackSpring", 1, layer);
            var roll = Bone(pack, "BedrollSwing", 2, layer);
            Part(roll, "OctoPack_Bedroll", asset.Meshes[1], asset.Materials[1], layer).localPosition = -BackpackAsset.BonePositions[2];
            return pack;
        }

        static Transform Bone(Transform pack, string name, int index, int layer)
        {
            var bone = new GameObject(name) { layer = layer }.transform;
            bone.SetParent(pack, false);
            bone.localPosition = BackpackAsset.BonePositions[index];
            return bone;
        }

        static Transform Part(Transform parent, string name, Mesh mesh, Material material, int layer)
        {
            var part = new GameObject(name) { layer = layer };
            part.transform.SetParent(parent, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
            return part.transform;
        }
    }

    /// <summary>The pack's model data in pack coordinates (+z towards the wearer's front, -x to the left).</summary>
    public sealed class BackpackAsset
    {
        /// <summary>Pack root, BackpackSpring and BedrollSwing bones.</summary>
        public static readonly Vector3[] BonePositions = { Vector3.zero, new Vector3(0f, .45f, .105f), new Vector3(0f, .1f, -.04f) };
        static readonly Vector3 bodyMin = new Vector3(-.2f, .05f, -.12f), bodyMax = new Vector3(.2f, .75f, .12f);
        static readonly Vector3 rollMin = new Vector3(-.2f, .04f, -.1f), rollMax = new Vector3(.2f, .16f, .02f);
        public readonly List<Mesh> Meshes = new List<Mesh> { Box("OctoPack_Leather", bodyMin, bodyMax), Box("OctoPack_Bedroll", rollMin, rollMax) };
        public readonly List<Material> Materials = new List<Material> { new Material(Shader.Find("Standard")) { name = "OctoPack_Leather" }, new Material(Shader.Find("Standard")) { name = "OctoPack_Bedroll" } };
        public readonly PackEnvelope ContactEnvelope = new PackEnvelope(bodyMin, bodyMax), RollEnvelope = new PackEnvelope(rollMin, rollMax);

        static Mesh Box(string name, Vector3 min, Vector3 max)
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
            for (int axis = 0; axis < 3; axis++)
                for (int side = 0; side < 2; side++)
                {
                    int start = vertices.Count;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        float u = corner == 1 || corner == 2 ? 1 : 0, v = corner >= 2 ? 1 : 0;
                        float[] p = new float[3];
                        p[axis] = side == 0 ? 0 : 1; p[(axis + 1) % 3] = u; p[(axis + 2) % 3] = v;
                        vertices.Add(new Vector3(Mathf.Lerp(min.x, max.x, p[0]), Mathf.Lerp(min.y, max.y, p[1]), Mathf.Lerp(min.z, max.z, p[2])));
                        uv.Add(new Vector2(u, v));
                    }
                    triangles.AddRange(side == 0 ? new[] { start, start + 2, start + 1, start, start + 3, start + 2 } : new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
                }
            var mesh = new Mesh { name = name, vertices = vertices.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
            mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }

    /// <summary>A box-shaped contact volume in pack coordinates.</summary>
    public sealed class PackEnvelope
    {
        readonly Vector3 min, max;
        public PackEnvelope(Vector3 min, Vector3 max) { this.min = min; this.max = max; }
        /// <summary>How deep the point lies inside: the distance to the nearest face, negative outside.</summary>
        public float Depth(float x, float y, float z)
        {
            float inside = Math.Min(Math.Min(Math.Min(x - min.x, max.x - x), Math.Min(y - min.y, max.y - y)), Math.Min(z - min.z, max.z - z));
            if (inside >= 0) return inside;
            var outside = new Vector3(Math.Max(0, Math.Max(min.x - x, x - max.x)), Math.Max(0, Math.Max(min.y - y, y - max.y)), Math.Max(0, Math.Max(min.z - z, z - max.z)));
            return -outside.magnitude;
        }
    }

    public static class KeepsakeRig
    {
        /// <summary>The rear (most negative z) surface of the pack body at x, y; 0 where no body triangle covers it.</summary>
        public static float RearSurface(List<Mesh> meshes, float x, float y)
        {
            float rear = float.PositiveInfinity;
            var body = meshes.FirstOrDefault(m => m && m.name == "OctoPack_Leather");
            if (!body) return 0f;
            var v = body.vertices; var t = body.triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                Vector3 a = v[t[i]], b = v[t[i + 1]], c = v[t[i + 2]];
                float d = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
                if (Math.Abs(d) < 1e-10f) continue;
                float u = ((b.y - c.y) * (x - c.x) + (c.x - b.x) * (y - c.y)) / d, w = ((c.y - a.y) * (x - c.x) + (a.x - c.x) * (y - c.y)) / d;
                if (u < -1e-5f || w < -1e-5f || 1 - u - w < -1e-5f) continue;
                rear = Math.Min(rear, u * a.z + w * b.z + (1 - u - w) * c.z);
            }
            return float.IsPositiveInfinity(rear) ? 0f : rear;
        }
    }

    /// <summary>A damped pendulum hanging from an accelerating anchor: (X, Y, Z) is the unit direction from
    /// the anchor to the weight, (0, -1, 0) at rest.</summary>
    public sealed class CharmPendulum
    {
        public double X, Y = -1, Z;
        double vx, vy, vz;

        public void Reset() { X = Z = vx = vy = vz = 0; Y = -1; }

        /// <summary>Advances by dt under gravity and the anchor's acceleration (ax, ay, az), with drag/mass damping,
        /// the swing limited to <paramref name="limitDegrees"/> from straight down.</summary>
        public void Step(double ax, double ay, double az, double length, double mass, double drag, double dt, double gravity, double limitDegrees)
        {
            if (dt <= 0 || length <= 0 || mass <= 0) return;
            int steps = (int)Math.Ceiling(dt / .005);
            double h = dt / steps, damping = drag / mass, limit = Math.Cos(limitDegrees * Math.PI / 180);
            for (int s = 0; s < steps; s++)
            {
                // In the anchor's frame the weight feels gravity less the anchor's acceleration.
                double gx = -ax, gy = -gravity - ay, gz = -az;
                double radial = gx * X + gy * Y + gz * Z;
                vx += ((gx - radial * X) / length - damping * vx) * h;
                vy += ((gy - radial * Y) / length - damping * vy) * h;
                vz += ((gz - radial * Z) / length - damping * vz) * h;
                X += vx * h; Y += vy * h; Z += vz * h;
                Normalize();
                if (-Y < limit)
                {
                    double side = Math.Sqrt(X * X + Z * Z), sin = Math.Sqrt(1 - limit * limit);
                    X *= sin / side; Z *= sin / side; Y = -limit;
                    vx *= .5; vy *= .5; vz *= .5;
                }
                double along = vx * X + vy * Y + vz * Z;
                vx -= along * X; vy -= along * Y; vz -= along * Z;
            }
        }

        /// <summary>A contact pushes the weight out to the given direction; motion into the contact stops.</summary>
        public void Contact(double x, double y, double z)
        {
            X = x; Y = y; Z = z; Normalize();
            double along = vx * X + vy * Y + vz * Z;
            vx -= along * X; vy -= along * Y; vz -= along * Z;
            vx *= .5; vy *= .5; vz *= .5;
        }

        void Normalize()
        {
            double n = Math.Sqrt(X * X + Y * Y + Z * Z);
            if (n < 1e-9) { X = Z = 0; Y = -1; return; }
            X /= n; Y /= n; Z /= n;
        }
    }

    public static class SurfaceNormals
    {
        public static readonly List<(Material Material, string Surface, Func<bool> Enabled, Func<float> Strength)> Registered = new List<(Material, string, Func<bool>, Func<float>)>();
        public static void Register(Material material, string surface, Func<bool> enabled, Func<float> strength) => Registered.Add((material, surface, enabled, strength));
    }

    public sealed class PortableContactShape
    {
        public bool IsCapsule;
        public Vector3 A, B, Size;
        public float Radius;
        /// <summary>A box at <paramref name="center"/>, turned by <paramref name="euler"/> degrees.</summary>
        public static PortableContactShape Box(Vector3 center, Vector3 euler, Vector3 size) => new PortableContactShape { A = center, B = euler, Size = size };
        /// <summary>A capsule from <paramref name="start"/> to <paramref name="end"/>.</summary>
        public static PortableContactShape Capsule(Vector3 start, Vector3 end, float radius) => new PortableContactShape { IsCapsule = true, A = start, B = end, Radius = radius };
    }

    /// <summary>Contact shapes stored on a pack item as text: "B|centre|euler|size" and "C|start|end|radius" joined by ';'.</summary>
    public static class PortableContactProfile
    {
        const int MaxLength = 16384;
        static string F(float v) => v.ToString("R", CultureInfo.InvariantCulture);
        static string V(Vector3 v) => F(v.x) + "|" + F(v.y) + "|" + F(v.z);

        public static string Encode(IEnumerable<PortableContactShape> shapes)
            => string.Join(";", shapes.Select(s => s.IsCapsule ? "C|" + V(s.A) + "|" + V(s.B) + "|" + F(s.Radius) : "B|" + V(s.A) + "|" + V(s.B) + "|" + V(s.Size)));

        public static bool TryDecode(string text, out PortableContactShape[] shapes)
        {
            shapes = null;
            if (string.IsNullOrEmpty(text) || text.Length > MaxLength) return false;
            var list = new List<PortableContactShape>();
            foreach (var part in text.Split(';'))
            {
                var f = part.Split('|');
                var n = new float[f.Length - 1];
                for (int i = 1; i < f.Length; i++)
                    if (!float.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out n[i - 1]) || float.IsNaN(n[i - 1]) || float.IsInfinity(n[i - 1])) return false;
                Vector3 At(int i) => new Vector3(n[i], n[i + 1], n[i + 2]);
                if (f[0] == "B" && n.Length == 9 && n[6] > 0 && n[7] > 0 && n[8] > 0) list.Add(PortableContactShape.Box(At(0), At(3), At(6)));
                else if (f[0] == "C" && n.Length == 7 && n[6] > 0) list.Add(PortableContactShape.Capsule(At(0), At(3), n[6]));
                else return false;
            }
            shapes = list.ToArray();
            return true;
        }

        /// <summary>A pose text an add-on stores beside the contacts: bounded, numbers and '|' separators only.</summary>
        public static bool ValidPose(string text)
            => !string.IsNullOrEmpty(text) && text.Length <= 1024 && text.All(c => char.IsDigit(c) || c == '|' || c == '.' || c == '-' || c == '+' || c == 'E' || c == 'e');
    }
}
