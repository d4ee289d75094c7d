// The host: the program users start. It loads the plug-ins through the BepInEx stand-in's chainloader,
// builds the world as Valheim would, then runs one command a line from standard input (0.1 s frames).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using OctoPack;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

static class Program
{
    /// <summary>
    /// Each simulated frame advances the engine by this many seconds; wait and press both step in
    /// these units.
    /// </summary>
    const float FrameSeconds = .1f;
    /// <summary>
    /// The player that commands act on; the menu command replaces it with a preview player loaded
    /// from the saved data.
    /// </summary>
    static Player player;
    static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    static void Print(string text) => System.Console.WriteLine(text);
    static float Number(string text) => float.Parse(text, Invariant);
    /// <summary>
    /// Formats with at most three decimals in the invariant culture, so output does not depend on
    /// the machine's locale: 1.23456 prints as 1.235 and 2 prints as 2.
    /// </summary>
    static string F(float v) => v.ToString("0.###", Invariant);
    static string F(Vector3 v) => "(" + F(v.x) + ", " + F(v.y) + ", " + F(v.z) + ")";
    static string F(Color c) => "(" + F(c.r) + ", " + F(c.g) + ", " + F(c.b) + ")";

    /// <summary>
    /// Reads the --config, --batchmode and --installed flags (--installed may repeat), loads the
    /// plug-ins, builds the world and the local player, then runs commands until input ends or quit
    /// is read.
    /// </summary>
    static int Main(string[] args)
    {
        var installed = new List<string>();
        // The default config folder sits under the working directory; a later --config replaces it
        // with the full path of the next argument.
        Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "config");
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--config") Paths.ConfigPath = Path.GetFullPath(args[++i]);
            else if (args[i] == "--batchmode") Application.isBatchMode = true;
            else if (args[i] == "--installed") installed.Add(args[++i]);
        }
        // The folder exists before any plug-in starts; CreateDirectory leaves an existing folder
        // as it is.
        Directory.CreateDirectory(Paths.ConfigPath);
        // Plug-ins must load before World.Build, which takes the backpack prefab from
        // BackpackPlugin.Instance and has each player wear a pack.
        Chainloader.Start(new[] { typeof(BackpackPlugin).Assembly, typeof(OctoPack_addon_Lantern.LanternPlugin).Assembly }, installed);
        World.Build();
        player = World.Player("Tester", Vector3.zero, true);
        string line;
        while ((line = System.Console.ReadLine()) != null)
        {
            // Everything after # is ignored and runs of spaces collapse, so "give Resin 5  # note"
            // echoes as "> give Resin 5"; blank and comment-only lines print nothing.
            int comment = line.IndexOf('#');
            var words = (comment >= 0 ? line.Substring(0, comment) : line).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            Print("> " + string.Join(" ", words));
            // quit stops reading before Run and goes on to the unload report.
            if (words[0] == "quit") break;
            // An exception from a command, such as a bad item index or an unknown key name, is
            // printed and the next line is read.
            try { Run(words); }
            catch (Exception e) { Print("command failed: " + e.Message); }
        }
        Print("Unloading plug-ins.");
        // Destroying the chainloader's manager object unloads the plug-ins; the next line reports
        // how many recipes, and how many patched methods that still have an owner, remain
        // afterwards.
        UnityEngine.Object.Destroy(Chainloader.ManagerObject);
        Print("unloaded: " + ObjectDB.instance.m_recipes.Count + " recipes in ObjectDB, " + HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Count > 0) + " patched methods");
        return 0;
    }

    /// <summary>
    /// Runs round(seconds / 0.1) frames, but at least one: wait 1 runs 10 frames and wait 0.01
    /// still runs one.
    /// </summary>
    static void Frames(float seconds) { for (int i = 0, n = Math.Max(1, (int)Math.Round(seconds / FrameSeconds)); i < n; i++) Engine.Frame(FrameSeconds); }
    static Inventory Inventory => player.GetInventory();
    /// <summary>
    /// The index is a position in GetAllItems, as printed by give and items, not a grid cell.
    /// </summary>
    static ItemDrop.ItemData Item(string index) => Inventory.GetAllItems()[int.Parse(index)];
    static bool InPack(ItemDrop.ItemData item) => BackpackPlugin.IsBackpackSlot(player, item);

    /// <summary>Moves the item to the first free cell of the backpack rows or of the main grid.</summary>
    static void Move(ItemDrop.ItemData item, bool pack)
    {
        // The backpack is the last PackRows rows of the grid: with a height of 6 and a PackRows of
        // 2, pack searches rows 4-5 and main searches rows 0-3.
        int first = pack ? Inventory.GetHeight() - BackpackPlugin.PackRows : 0, last = pack ? Inventory.GetHeight() : Inventory.GetHeight() - BackpackPlugin.PackRows;
        for (int y = first; y < last; y++)
            for (int x = 0; x < Inventory.GetWidth(); x++)
                if (Inventory.GetItemAt(x, y) == null) { item.m_gridPos = new Vector2i(x, y); return; }
        throw new InvalidOperationException("no free slot");
    }

    /// <summary>
    /// One line per item, e.g. Resin "$item_resin" x20 pack type=Material ... {quality=2}, with the
    /// equipped flag, the first icon name and all custom data.
    /// </summary>
    static string Describe(ItemDrop.ItemData item)
        => (item.m_dropPrefab ? item.m_dropPrefab.name : "?") + " \"" + item.m_shared.m_name + "\" x" + item.m_stack + " " + (InPack(item) ? "pack" : "main")
           + (item.m_equipped ? " equipped" : "") + " type=" + item.m_shared.m_itemType + " icon=" + (item.m_shared.m_icons.FirstOrDefault()?.name ?? "none")
           + " {" + string.Join(", ", item.m_customData.Select(p => p.Key + "=" + p.Value)) + "}";

    static void Run(string[] w)
    {
        // Each case reads its arguments by position from w; a missing argument throws and Main
        // prints the failure.
        switch (w[0])
        {
            case "wait": Frames(Number(w[1])); break;
            case "press":
                // Keys joined with + are pressed together and parsed as KeyCode names ignoring
                // case (press leftshift+e); then one frame runs.
                Input.Press(w[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)));
                Engine.Frame(FrameSeconds);
                break;
            case "give":
            {
                var prefab = ObjectDB.instance.GetItemPrefab(w[1]) ?? throw new ArgumentException("no item " + w[1]);
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // A whole number in the third word is the stack size, otherwise the stack is 1;
                // words with = become custom data, so "give Resin 20 pack quality=2" makes a stack
                // of 20 with quality=2 in the pack rows.
                item.m_stack = w.Length > 2 && int.TryParse(w[2], out var count) ? count : 1;
                foreach (var pair in w.Skip(2).Where(a => a.Contains('='))) item.m_customData[pair.Substring(0, pair.IndexOf('='))] = pair.Substring(pair.IndexOf('=') + 1);
                if (!Inventory.AddItem(item)) throw new InvalidOperationException("inventory full");
                // The move to the pack comes after AddItem, and only when this very instance is in
                // the item list afterwards.
                if (w.Contains("pack") && Inventory.GetAllItems().Contains(item)) Move(item, true);
                Print("item " + Inventory.GetAllItems().IndexOf(item) + ": " + Describe(item));
                break;
            }
            case "items":
                var all = Inventory.GetAllItems();
                for (int i = 0; i < all.Count; i++) Print("item " + i + ": " + Describe(all[i]));
                break;
            // Any second word other than pack moves the item to the main grid.
            case "move": Move(Item(w[1]), w[2] == "pack"); Print("item " + w[1] + ": " + Describe(Item(w[1]))); break;
            case "use": player.UseItem(Inventory, Item(w[1]), true); break;
            case "equip": Print("equipped: " + player.EquipItem(Item(w[1]))); break;
            case "unequip": player.UnequipItem(Item(w[1])); break;
            // The prefab's own item data is passed, not a clone.
            case "learn": player.AddKnownItem(ObjectDB.instance.GetItemPrefab(w[1]).GetComponent<ItemDrop>().m_itemData); break;
            case "recipes":
            {
                // Lists every recipe in ObjectDB; available tells whether the same Recipe object
                // is among those GetAvailableRecipes gave for the player.
                var available = new List<Recipe>();
                player.GetAvailableRecipes(ref available);
                foreach (var r in ObjectDB.instance.m_recipes)
                    Print("recipe " + r.name + " \"" + r.m_item.m_itemData.m_shared.m_name + "\" station=" + (r.m_craftingStation ? r.m_craftingStation.gameObject.name : "none")
                        + " enabled=" + r.m_enabled + " available=" + available.Contains(r) + " needs " + string.Join(" + ", r.m_resources.Select(q => q.m_amount + " " + q.m_resItem.gameObject.name)));
                break;
            }
            case "craft":
            {
                // A snapshot taken before crafting; only list entries missing from it afterwards
                // are reported, so a result that only grows an existing entry is not listed.
                var before = Inventory.GetAllItems().ToList();
                // The recipe is looked up by its object name, as the recipes command prints it,
                // and is set on InventoryGui before DoCrafting runs.
                InventoryGui.instance.m_craftRecipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.name == w[1]) ?? throw new ArgumentException("no recipe " + w[1]);
                InventoryGui.instance.DoCrafting(player);
                var made = Inventory.GetAllItems().Except(before).ToList();
                Print(made.Count == 0 ? "nothing crafted" : string.Join("\n", made.Select(i => "crafted item " + Inventory.GetAllItems().IndexOf(i) + ": " + Describe(i))));
                break;
            }
            case "tooltip": Print(Item(w[1]).GetTooltip()); break;
            case "status": Status(); break;
            // Prints the drop actually measured, not the amount asked for.
            case "stamina": { float before = player.GetStamina(); player.UseStamina(Number(w[1])); Print("stamina spent " + F(before - player.GetStamina())); break; }
            case "eitr": { float before = player.GetEitr(); player.UseEitr(Number(w[1])); Print("eitr spent " + F(before - player.GetEitr())); break; }
            // Health is set directly and never drops below 1: hurt 500 at 100 health leaves 1.
            case "hurt": player.m_health = Mathf.Max(1f, player.m_health - Number(w[1])); break;
            case "teleport": player.transform.position = new Vector3(Number(w[1]), Number(w[2]), Number(w[3])); break;
            case "player":
            {
                // Another client's player: its ZDO holds what that client's add-on publishes.
                var other = World.Player(w[1], new Vector3(Number(w[2]), Number(w[3]), Number(w[4])), false);
                var zdo = other.GetComponent<ZNetView>().GetZDO();
                // The word after the coordinates, if it is a whole number, is the published
                // variant; lit, arm and ability count wherever they appear.
                int variant = w.Length > 5 && int.TryParse(w[5], out var v) ? v : 0;
                zdo.Set("OctoPack_addon_Lantern.Variant.v1", variant);
                zdo.Set("OctoPack_addon_Lantern.Active.v1", true);
                zdo.Set("OctoPack_addon_Lantern.Lit.v1", w.Contains("lit"));
                zdo.Set("OctoPack_addon_Lantern.CarryMode.v1", 1);
                zdo.Set("OctoPack_addon_LanternArm.Equipped.v1", w.Contains("arm"));
                // The ability value is the variant, a bar, then the network time's Ticks divided
                // by 10^7 (seconds for DateTime's 100-nanosecond ticks) in round-trip format.
                if (w.Contains("ability")) zdo.Set("OctoPack.LanternAbility.v1", variant + "|" + (ZNet.instance.GetTime().Ticks / 1e7).ToString("R", Invariant));
                break;
            }
            case "wall":
            {
                // A collider-only box on layer 15, centred at the first three numbers, with the
                // last three numbers as its size.
                var wall = new GameObject("wall") { layer = 15 };
                wall.transform.position = new Vector3(Number(w[1]), Number(w[2]), Number(w[3]));
                wall.AddComponent<BoxCollider>().size = new Vector3(Number(w[4]), Number(w[5]), Number(w[6]));
                break;
            }
            case "light":
            {
                var light = new GameObject("light").AddComponent<Light>();
                light.transform.position = new Vector3(Number(w[1]), Number(w[2]), Number(w[3]));
                break;
            }
            case "drop":
            {
                var item = Item(w[1]);
                Inventory.RemoveItem(item);
                // The item leaves the inventory first, then appears with its whole stack one unit
                // in front of the player and one unit up.
                var drop = ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                Print("dropped " + drop.name);
                break;
            }
            case "scene": Scene(); break;
            case "place":
            {
                // Place gives null when there is no pack to place; otherwise this prints the
                // placed pack's item count and the names of the items shown on it.
                var placed = BackpackPlugin.Instance.Place(player);
                Print(placed == null ? "no pack to place" : "pack placed with " + placed.Contents.GetAllItems().Count + " items; shown on the pack: "
                    + string.Join(", ", placed.Accessories.Select(i => i.m_shared.m_name)));
                break;
            }
            case "pickup": Print(BackpackPlugin.Instance.PickUp(player) != null ? "pack picked up" : "no placed pack"); break;
            case "menu":
            {
                // Leave the game: the player is saved, the world's game object goes, the menu shows a preview of the character.
                var saved = new ZPackage();
                // The saved bytes pass through base64 text into a new ZPackage, so Load reads a
                // package rebuilt from text.
                player.Save(saved);
                // Only the Game component is destroyed, not _GameMain with the other managers.
                UnityEngine.Object.Destroy(Game.instance.gameObject.GetComponent<Game>());
                UnityEngine.Object.Destroy(player.gameObject);
                // The new player is not local and stands 10 units along z; the player field now
                // points at it.
                player = World.Player("Preview", new Vector3(0, 0, 10), false);
                player.Load(new ZPackage(saved.GetBase64()));
                Engine.Frame(FrameSeconds);
                break;
            }
            case "die":
            {
                player.CreateTombStone();
                // Reads the last Container that FindObjectsByType returns once the tombstone
                // exists.
                var grave = UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None).Last();
                foreach (var item in grave.GetInventory().GetAllItems()) Print("tombstone: " + Describe(item));
                break;
            }
            case "save": { var pkg = new ZPackage(); player.Save(pkg); Print("saved " + pkg.Size() + " bytes"); break; }
            case "zdo":
            {
                // What the local player's add-on publishes for other clients.
                var zdo = player.GetComponent<ZNetView>().GetZDO();
                Print("published variant=" + zdo.GetInt("OctoPack_addon_Lantern.Variant.v1") + " equipped=" + zdo.GetBool("OctoPack_addon_Lantern.Active.v1") + " lit=" + zdo.GetBool("OctoPack_addon_Lantern.Lit.v1")
                    + " carry=" + zdo.GetInt("OctoPack_addon_Lantern.CarryMode.v1") + " arm=" + zdo.GetBool("OctoPack_addon_LanternArm.Equipped.v1") + " ability=" + zdo.GetString("OctoPack.LanternAbility.v1"));
                break;
            }
            // Unlike press, the name must match the enum member's case.
            case "globalkey": ZoneSystem.instance.SetGlobalKey((GlobalKeys)Enum.Parse(typeof(GlobalKeys), w[1])); break;
            case "config":
            {
                // Section names may contain spaces: the value is the last word, the key the one before it.
                var entry = Chainloader.PluginInfos["OctoPack_addon_Lantern"].Instance.Config[string.Join(" ", w.Skip(1).Take(w.Length - 3)).Trim('"'), w[w.Length - 2]];
                // The value is given as text and parsed by the entry; the next line prints what
                // the entry then holds.
                entry.SetSerializedValue(w[w.Length - 1]);
                Print("config " + entry.Definition + " = " + entry.GetSerializedValue());
                break;
            }
            default: Print("unknown command " + w[0]); break;
        }
    }

    /// <summary>Health, stamina, Eitr, status effects, and what their modifiers make of plain values.</summary>
    static void Status()
    {
        Print("health " + F(player.GetHealth()) + " stamina " + F(player.GetStamina()) + " eitr " + F(player.GetEitr()));
        var seman = player.GetSEMan();
        foreach (var effect in seman.GetStatusEffects()) Print("effect " + effect.m_name + ": " + effect.GetTooltipString().Replace("\n", "\\n") + " [" + effect.GetIconText() + "]");
        // A 100-slash sword hit passes through ModifyAttack; its total and lightning part show
        // what the effects add or scale.
        var hit = new HitData(); hit.m_damage.m_slash = 100f;
        seman.ModifyAttack(Skills.SkillType.Swords, ref hit);
        // Plain baselines for the effects to scale: a regen of 2 means doubled regeneration, and
        // an armor of 120 means 20 added.
        float regen = 1f, armor = 100f, speed = 1f, run = 10f, swim = 10f, stagger = 100f;
        seman.ModifyHealthRegen(ref regen); seman.ModifyArmorMods(ref armor); seman.ModifySpeed(1f, ref speed, player, Vector3.forward);
        seman.ModifyRunStaminaDrain(10f, ref run, Vector3.forward); seman.ModifySwimStaminaUsage(10f, ref swim); seman.ModifyStagger(100f, ref stagger);
        var taken = new HitData(); taken.m_damage.m_blunt = 100f;
        // OnDamaged gets a 100-blunt hit and a null attacker; the total left in the hit is printed
        // as damage taken.
        seman.OnDamaged(taken, null);
        Print("hit 100 -> " + F(hit.m_damage.GetTotalDamage()) + " (lightning " + F(hit.m_damage.m_lightning) + ", stagger x" + F(hit.m_staggerMultiplier) + ")"
            + "; regen x" + F(regen) + "; armor 100 -> " + F(armor) + "; speed x" + F(speed) + "; run drain 10 -> " + F(run) + "; swim drain 10 -> " + F(swim)
            + "; stagger 100 -> " + F(stagger) + "; damage taken 100 -> " + F(taken.m_damage.GetTotalDamage()));
        // Each listed skill starts at level 10, so Run 15 means the effects added 5.
        Print("skills from 10: " + string.Join(", ", new[] { Skills.SkillType.Run, Skills.SkillType.Jump, Skills.SkillType.Dodge, Skills.SkillType.Swim, Skills.SkillType.Blocking }
            .Select(s => { float level = 10f; seman.ModifySkillLevel(s, ref level); return s + " " + F(level); })));
    }

    /// <summary>Every object tree that holds an OctoPack_ object, depth first: path, active state, components and their key values.</summary>
    static void Scene()
    {
        // Only root transforms are walked, inactive ones included; a whole tree prints, every node
        // of it, as soon as any node's name starts with OctoPack_.
        foreach (var root in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(t => !t.parent))
        {
            var tree = root.GetComponentsInChildren<Transform>(true);
            if (!tree.Any(t => t.name.StartsWith("OctoPack_"))) continue;
            foreach (var t in tree)
            {
                var path = t.name;
                // Builds the path from the root down, e.g. Tester/Spine/LeftHand.
                for (var p = t.parent; p; p = p.parent) path = p.name + "/" + path;
                // Transform and its subclasses, such as RectTransform, are left out; each other
                // component is turned into text by Values.
                var parts = t.GetComponents<Component>().Where(c => !(c is Transform)).Select(Values);
                Print("scene " + path + (t.gameObject.activeInHierarchy ? " active" : " inactive") + " layer=" + t.gameObject.layer
                    + " pos=" + F(t.position) + " up=" + F(t.up) + (parts.Any() ? " | " + string.Join(" | ", parts) : ""));
            }
        }
    }

    static string Values(Component c)
    {
        // Cases are tried in order: MeshFilter before Renderer, and the specific Behaviour types
        // before the general Behaviour case, which only notes a disabled component.
        switch (c)
        {
            case Light l: return "Light enabled=" + l.enabled + " color=" + F(l.color) + " range=" + F(l.range) + " intensity=" + F(l.intensity) + " shadows=" + l.shadows
                + " strength=" + F(l.shadowStrength) + " mask=" + l.cullingMask + " cookie=" + (l.cookie ? l.cookie.name : "none");
            case ReflectionProbe r: return "ReflectionProbe enabled=" + r.enabled + " resolution=" + r.resolution + " size=" + F(r.size);
            case MeshFilter f: return "MeshFilter vertices=" + (f.sharedMesh ? f.sharedMesh.vertexCount : 0);
            // Emission is shown only when the shared material has the _EMISSION keyword enabled.
            case Renderer r: return r.GetType().Name + " enabled=" + r.enabled + " material=" + (r.sharedMaterial ? r.sharedMaterial.name : "none") + " shadows=" + r.shadowCastingMode
                + (r.sharedMaterial && r.sharedMaterial.IsKeywordEnabled("_EMISSION") ? " emission=" + F(r.sharedMaterial.GetColor("_EmissionColor")) : "");
            case BoxCollider b: return "BoxCollider enabled=" + b.enabled + " center=" + F(b.center) + " size=" + F(b.size);
            case ParticleSystemForceField p: return "ParticleSystemForceField enabled=" + p.enabled + " range=" + F(p.startRange) + "-" + F(p.endRange);
            case AudioSource a: return "AudioSource clip=" + (a.clip ? a.clip.name : "none") + " playing=" + a.isPlaying + " volume=" + F(a.volume);
            case TMP_Text text: return "Text \"" + text.text + "\"";
            case Image image: return "Image sprite=" + (image.sprite ? image.sprite.name : "none") + " color=" + F(image.color);
            case Behaviour b: return c.GetType().Name + (b.enabled ? "" : " disabled");
            // Components that are not Behaviours, such as Rigidbody, print only their type name.
            default: return c.GetType().Name;
        }
    }
}
