// The host's world, built as the game builds it: item and piece prefabs in ObjectDB and ZNetScene, the
// game's managers, the HUD, a main camera and players wearing an OctoPack backpack.
using System.Collections.Generic;
using System.Linq;
using OctoPack;
using TMPro;
using UnityEngine;
using ItemType = ItemDrop.ItemData.ItemType;

static class World
{
    /// <summary>
    /// Item prefabs by object name; Build hands the values to ObjectDB and ZNetScene, and a
    /// repeated name replaces the earlier prefab.
    /// </summary>
    static readonly Dictionary<string, GameObject> items = new Dictionary<string, GameObject>();

    static Mesh Box(string name, Vector3 size)
    {
        // Only the eight corners are set, with the base at y = 0 and the top at size.y; bit 0 of i
        // picks -h.x or h.x, bit 1 the base or the top, and bit 2 -h.z or h.z, so i = 5 gives
        // (h.x, 0, h.z).
        var h = size * .5f;
        var mesh = new Mesh { name = name, vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? 0 : size.y, (i & 4) == 0 ? -h.z : h.z)).ToArray() };
        mesh.RecalculateBounds();
        return mesh;
    }

    static GameObject Part(Transform parent, string name, Mesh mesh)
    {
        var part = new GameObject(name);
        // Parented without keeping world position, so the part sits at the parent's origin.
        part.transform.SetParent(parent, false);
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        // Each part gets its own Standard material, named after the part.
        part.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = name };
        return part;
    }

    static Light Lamp(Transform parent, float range)
    {
        var light = new GameObject("Point light").AddComponent<Light>();
        light.transform.SetParent(parent, false);
        // The light sits 0.2 above its parent with a warm colour; callers choose only its range.
        light.transform.localPosition = new Vector3(0, .2f, 0);
        light.range = range; light.color = new Color(1f, .62f, .3f);
        return light;
    }

    /// <summary>An item prefab: ItemDrop with its shared data, a world model with a solid collider, an "attach" hand visual.</summary>
    static GameObject Item(string name, string shared, ItemType type, int stack = 50, float weight = 1f)
    {
        var prefab = new GameObject(name) { layer = 12 };
        // Created inactive so the prefab serves as a template: components added to an inactive
        // object do not run Awake until it is activated.
        prefab.SetActive(false);
        var drop = prefab.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared = new ItemDrop.ItemData.SharedData { m_name = shared, m_description = shared + "_description", m_itemType = type, m_maxStackSize = stack, m_weight = weight };
        drop.m_itemData.m_dropPrefab = prefab;
        // A 0.2 × 0.3 × 0.2 model with a matching collider, and a smaller visual under attach.
        Part(prefab.transform, "model", Box(name + "_model", new Vector3(.2f, .3f, .2f)));
        prefab.AddComponent<BoxCollider>().size = new Vector3(.2f, .3f, .2f);
        var attach = new GameObject("attach");
        attach.transform.SetParent(prefab.transform, false);
        Part(attach.transform, "visual", Box(name + "_attach", new Vector3(.15f, .25f, .15f)));
        items[name] = prefab;
        return prefab;
    }

    static GameObject Station(string name, string shared)
    {
        var prefab = new GameObject(name) { layer = 10 };
        prefab.SetActive(false);
        prefab.AddComponent<ZNetView>();
        prefab.AddComponent<CraftingStation>().m_name = shared;
        return prefab;
    }

    /// <summary>Builds ObjectDB, ZNetScene and the game's managers, then the HUD and the main camera.</summary>
    public static void Build()
    {
        // Each resource becomes a material item whose shared name is $item_ plus the lower-case
        // name, e.g. SurtlingCore gives $item_surtlingcore.
        foreach (var resource in new[] { "Iron", "Crystal", "Chain", "CandleWick", "Resin", "YggdrasilWood", "Eitr", "Bloodbag", "Thunderstone", "Sap", "FreezeGland",
            "BlackMetal", "RoyalJelly", "SurtlingCore", "Softtissue", "WolfPelt", "Carapace", "Wisp", "Wishbone", "RoundLog", "DeerHide" })
            Item(resource, "$item_" + resource.ToLowerInvariant(), ItemType.Material);
        var lantern = Item("Lantern", "$item_lantern", ItemType.Torch, 1, 1f);
        // The lantern gets an 8-unit light in both its world model and its attach visual.
        Lamp(lantern.transform.Find("model"), 8f);
        Lamp(lantern.transform.Find("attach"), 8f);
        Item("Hammer", "$item_hammer", ItemType.Tool, 1, 2f);
        Item("SwordIron", "$item_sword_iron", ItemType.OneHandedWeapon, 1, 1.5f);
        Item("ShieldWood", "$item_shield_wood", ItemType.Shield, 1, 4f);
        Item("Battleaxe", "$item_battleaxe", ItemType.TwoHandedWeapon, 1, 3f);

        // The wisplight: its visual with a Demister, force field and sound; its status effect starts that visual.
        var ball = new GameObject("demister_ball") { layer = 8 };
        // The ball stays an inactive template; WispSound finds it through its Demister and takes
        // the clip, loop and distances from this ZSFX and AudioSource.
        ball.SetActive(false);
        ball.AddComponent<Demister>();
        var field = ball.AddComponent<ParticleSystemForceField>();
        field.gravity = -5f; field.endRange = 6f;
        var clip = AudioClip.Create("sfx_wisplight_loop", 44100, 1, 44100, false);
        ball.AddComponent<ZSFX>().m_audioClips = new[] { clip };
        var audio = ball.AddComponent<AudioSource>();
        audio.clip = clip; audio.loop = true; audio.volume = .6f; audio.maxDistance = 12f;
        // The effect lists the ball as a start effect and becomes the Demister item's equip
        // effect, where WispVisual.NativeEffect finds it.
        var effect = ScriptableObject.CreateInstance<StatusEffect>();
        effect.name = "Demister"; effect.m_name = "$se_demister_name";
        effect.m_startEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ball } };
        Item("Demister", "$item_demister", ItemType.Utility, 1, .5f).GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect = effect;

        // A resin candle whose lit state holds a flame and the lit wax.
        var candle = Station("Candle_resin", "$piece_candle");
        var fire = candle.AddComponent<Fireplace>();
        // Resin is the fuel, so Resin has to be registered before this line.
        fire.m_fuelItem = items["Resin"].GetComponent<ItemDrop>();
        // Flame, wax and a 4-unit light hang under _enabled, the object that holds the candle's
        // lit state.
        fire.m_enabledObject = new GameObject("_enabled");
        fire.m_enabledObject.transform.SetParent(candle.transform, false);
        Part(fire.m_enabledObject.transform, "flame", Box("candle_flame", new Vector3(.02f, .05f, .02f)));
        Part(fire.m_enabledObject.transform, "wax", Box("candle_wax", new Vector3(.03f, .08f, .03f)));
        Lamp(fire.m_enabledObject.transform, 4f);

        // The backpack prefab comes from the loaded plug-in, so Build must run after the
        // chainloader.
        items[BackpackPlugin.PackItemName] = BackpackPlugin.Instance.PackPrefab;
        var main = new GameObject("_GameMain");
        // _GameMain stays inactive while the lists are filled, so the managers' Awake runs on
        // SetActive(true) with ObjectDB and ZNetScene already holding their prefabs.
        main.SetActive(false);
        main.AddComponent<ObjectDB>().m_items = items.Values.ToList();
        // ZNetScene also gets the stations, the candle and the wisplight ball, which ObjectDB does
        // not hold.
        main.AddComponent<ZNetScene>().m_prefabs = items.Values.Concat(new[] { Station("piece_artisanstation", "$piece_artisanstation"),
            Station("blackforge", "$piece_blackforge"), Station("forge", "$piece_forge"), candle, ball }).ToList();
        foreach (var manager in new[] { typeof(Game), typeof(ZNet), typeof(ZoneSystem), typeof(InventoryGui), typeof(MessageHud), typeof(Chat) }) main.AddComponent(manager);
        main.SetActive(true);

        var hud = new GameObject("hud", typeof(RectTransform));
        var root = new GameObject("hudroot", typeof(RectTransform)).GetComponent<RectTransform>();
        // A 1920 × 1080 root with the guardian power icon toward its lower left, 860 left of and
        // 420 below the centre.
        root.SetParent(hud.transform, false); root.sizeDelta = new Vector2(1920, 1080);
        var power = new GameObject("GuardianPower", typeof(RectTransform)).GetComponent<RectTransform>();
        power.SetParent(root, false); power.sizeDelta = new Vector2(64, 64); power.anchoredPosition = new Vector2(-860, -420);
        var cooldown = new GameObject("TimeText", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        cooldown.transform.SetParent(power, false);
        hud.AddComponent<Hud>().m_gpRoot = power;
        Hud.instance.m_gpCooldown = cooldown;

        // The tagged main camera stands 2.5 up and 4 back from the origin.
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>().transform.position = new Vector3(0, 2.5f, -4f);
    }

    /// <summary>A player wearing an OctoPack backpack; the local one owns its network view.</summary>
    public static Player Player(string name, Vector3 position, bool local)
    {
        var body = new GameObject(name) { layer = 9 };
        // The body stays inactive until its network view, equipment hands and Player are set up;
        // activation at the end runs their Awake together.
        body.SetActive(false);
        body.transform.position = position;
        body.AddComponent<ZNetView>().m_owner = local;
        var vis = body.AddComponent<VisEquipment>();
        Part(body.transform, "body", Box("body", new Vector3(.5f, 1.8f, .3f))).layer = 9;
        var spine = new GameObject("Spine").transform;
        spine.SetParent(body.transform, false); spine.localPosition = new Vector3(0, 1.2f, 0);
        // Both hands hang from a Spine 1.2 up, each 0.45 to its side, 0.3 lower and 0.1 forward.
        vis.m_leftHand = new GameObject("LeftHand").transform; vis.m_leftHand.SetParent(spine, false); vis.m_leftHand.localPosition = new Vector3(-.45f, -.3f, .1f);
        vis.m_rightHand = new GameObject("RightHand").transform; vis.m_rightHand.SetParent(spine, false); vis.m_rightHand.localPosition = new Vector3(.45f, -.3f, .1f);
        var player = body.AddComponent<Player>();
        player.m_playerName = name;
        // Only the local player becomes Player.m_localPlayer, and this happens before activation.
        if (local) global::Player.m_localPlayer = player;
        body.SetActive(true);
        // The pack goes on once the player is active.
        BackpackPlugin.Instance.Wear(player);
        return player;
    }
}
