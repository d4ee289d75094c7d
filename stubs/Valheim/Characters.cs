// Stand-in for Valheim's characters (assembly_valheim): Character, Humanoid with hands and equipment,
// Player with inventory, stamina, Eitr, known materials and recipes, saving and tombstones, VisEquipment
// with hand item instances, and SEMan with status effects that expire by m_ttl and modify what the game
// computes. Not Valheim's code; written from the plug-in's calls. Patched methods are NoInlining.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    protected ZNetView m_nview;
    protected SEMan m_seman;
    public float m_health = 100f, m_maxHealth = 100f;
    public bool m_pvp, m_teleporting, m_ghostMode;

    protected virtual void Awake() { m_nview = GetComponent<ZNetView>(); m_seman = new SEMan(this); }
    protected virtual void Update() { m_seman.Update(Time.deltaTime); }

    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_health;
    public bool IsDead() => m_health <= 0f;
    public bool IsTeleporting() => m_teleporting;
    public bool InGhostMode() => m_ghostMode;
    public bool IsPVPEnabled() => m_pvp;
    public void Heal(float hp, bool showText = true) { if (!IsDead()) m_health = Mathf.Min(m_maxHealth, m_health + hp); }
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_shoulderItem;
    protected VisEquipment m_visEquipment;

    protected override void Awake() { base.Awake(); m_visEquipment = GetComponent<VisEquipment>(); }

    public Inventory GetInventory() => m_inventory;

    /// <summary>Equips or unequips an equipable item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        // Items that can't be equipped, food and potions among them, do nothing here; Valheim's
        // UseItem also consumes consumables.
        if (item == null || !item.IsEquipable()) return;
        if (IsItemEquiped(item)) UnequipItem(item);
        else EquipItem(item);
    }

    /// <summary>Shields go to the left hand, bows and left-hand two-handers to the left with the right
    /// hand freed, two-handers to the right with the left freed, weapons, tools and torches to the right;
    /// a torch and a one-handed weapon share the hands, the torch in the left.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || IsItemEquiped(item)) return item != null;
        if (!m_inventory.ContainsItem(item)) return false;
        bool TwoHanded(ItemDrop.ItemData i) => i != null && (i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Attach_Atgeir
            || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow || i.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft);
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false); if (TwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Torch when m_leftItem == null && m_rightItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon:
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon when m_leftItem == null && m_rightItem?.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch:
                m_leftItem = m_rightItem; m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Torch:
                UnequipItem(m_rightItem, false); if (TwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false);
                m_rightItem = item; break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_rightItem, false); UnequipItem(m_leftItem, false);
                m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item; break;
            // Helmets, chest and leg armour, utility items and ammo end here and return false;
            // Valheim equips them in slots of their own.
            default: return false;
        }
        // No equip status effect (m_equipStatusEffect) is started and triggerEquipEffects is
        // ignored; Valheim starts an item's equip status effect and, when asked, plays its equip
        // effects.
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_shoulderItem);

    /// <summary>Puts the hand items away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideHandItems() { UnequipItem(m_leftItem); UnequipItem(m_rightItem); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetupEquipment()
    {
        if (!m_visEquipment) return;
        m_visEquipment.SetLeftItem(m_leftItem?.m_dropPrefab ? m_leftItem.m_dropPrefab.name : "");
        m_visEquipment.SetRightItem(m_rightItem?.m_dropPrefab ? m_rightItem.m_dropPrefab.name : "");
    }

    public void UnequipAllItems() { foreach (var item in m_inventory.GetAllItems().ToArray()) if (IsItemEquiped(item)) UnequipItem(item, false); }

    /// <summary>Equips the items saved as equipped.</summary>
    public void EquipInventoryItems()
    {
        foreach (var item in m_inventory.GetAllItems().ToArray())
            if (item.m_equipped) { item.m_equipped = false; EquipItem(item, false); }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    static readonly List<Player> s_players = new List<Player>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    private readonly HashSet<string> m_knownMaterial = new HashSet<string>();
    private readonly HashSet<string> m_knownRecipes = new HashSet<string>();
    private bool m_isLoading;
    public string m_playerName = "";
    public float m_stamina = 100f, m_maxStamina = 100f, m_eitr = 50f, m_maxEitr = 50f;

    protected override void Awake() { base.Awake(); s_players.Add(this); }
    private void OnDestroy() { s_players.Remove(this); if (m_localPlayer == this) m_localPlayer = null; }

    public static List<Player> GetAllPlayers() => s_players;
    public string GetPlayerName() => m_playerName;
    public float GetStamina() => m_stamina;
    public float GetEitr() => m_eitr;
    public float GetMaxEitr() => m_maxEitr;
    public void AddEitr(float v) => m_eitr = Mathf.Min(m_maxEitr, m_eitr + v);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveStamina(float amount) => m_stamina > amount;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseEitr(float v) => m_eitr = Mathf.Max(0f, m_eitr - v);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveEitr(float amount) => m_eitr > amount;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    public void AddKnownItem(ItemDrop.ItemData item) => m_knownMaterial.Add(item.m_shared.m_name);

    /// <summary>The player has the recipe's resources, or with <paramref name="discover"/> knows all of them.</summary>
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        foreach (var r in recipe.m_resources)
        {
            if (!r.m_resItem) continue;
            var name = r.m_resItem.m_itemData.m_shared.m_name;
            // qualityLevel is ignored and each requirement needs m_amount; Valheim's check asks
            // m_amountPerLevel per level for upgrades.
            if (discover ? !m_knownMaterial.Contains(name) : m_inventory.CountItems(name) < r.m_amount) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateKnownRecipesList()
    {
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item && HaveRequirements(recipe, true, 0)) m_knownRecipes.Add(recipe.m_item.m_itemData.m_shared.m_name);
    }

    /// <summary>The enabled recipes that the player knows.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetAvailableRecipes(ref List<Recipe> available)
    {
        // Crafting stations are not checked, so known recipes show anywhere; Valheim also filters
        // by the station the player is using.
        available.Clear();
        foreach (var recipe in ObjectDB.instance.m_recipes)
            if (recipe.m_enabled && recipe.m_item && m_knownRecipes.Contains(recipe.m_item.m_itemData.m_shared.m_name)) available.Add(recipe);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        // Writes no version number and only custom data and inventory; Valheim's Player.Save
        // writes a versioned record with far more, known recipes and materials among them.
        pkg.Write(m_customData.Count);
        foreach (var pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        m_inventory.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        m_isLoading = true;
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_inventory.Load(pkg);
        EquipInventoryItems();
        m_isLoading = false;
    }

    /// <summary>Moves the inventory into a tombstone. World keys: DeathKeepEquip keeps equipped items on the
    /// player, DeathDeleteUnequipped deletes the unequipped ones.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateTombStone()
    {
        bool keep = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathKeepEquip);
        bool delete = ZoneSystem.instance && ZoneSystem.instance.GetGlobalKey(GlobalKeys.DeathDeleteUnequipped);
        if (!keep && !delete) UnequipAllItems();
        // A bare GameObject with only a Container, made even when the inventory is empty; Valheim
        // instantiates the player's tombstone prefab and makes none when nothing is carried.
        var stone = new GameObject(m_playerName + "_tombstone");
        stone.transform.position = transform.position;
        var grave = stone.AddComponent<Container>();
        foreach (var item in m_inventory.GetAllItems().ToArray())
        {
            if ((keep || delete) && item.m_equipped) continue;
            m_inventory.RemoveItem(item);
            if (!delete) grave.GetInventory().AddItem(item);
        }
    }
}

public class Container : MonoBehaviour
{
    readonly Inventory m_inventory = new Inventory("Grave", null, 8, 8);
    public Inventory GetInventory() => m_inventory;
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_leftHand, m_rightHand;
    public bool m_isArmorStand;
    private string m_leftItem = "", m_rightItem = "";
    private int m_currentLeftItemHash, m_currentRightItemHash;
    private GameObject m_leftItemInstance, m_rightItemInstance;

    public void SetLeftItem(string name) => m_leftItem = name;
    public void SetRightItem(string name) => m_rightItem = name;

    private void LateUpdate() => UpdateVisuals();

    /// <summary>Attaches an instance of each hand item's "attach" visual to its hand bone.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateVisuals()
    {
        SetHand(m_leftItem, ref m_currentLeftItemHash, ref m_leftItemInstance, m_leftHand);
        SetHand(m_rightItem, ref m_currentRightItemHash, ref m_rightItemInstance, m_rightHand);
    }

    void SetHand(string item, ref int current, ref GameObject instance, Transform hand)
    {
        int hash = string.IsNullOrEmpty(item) ? 0 : item.GetStableHashCode();
        if (hash == current) return;
        if (instance) Destroy(instance);
        instance = null; current = hash;
        var prefab = hash == 0 || !ObjectDB.instance ? null : ObjectDB.instance.GetItemPrefab(hash);
        var attach = prefab ? prefab.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "attach") : null;
        if (!attach || !hand) return;
        instance = Instantiate(attach.gameObject, hand, false);
        instance.SetActive(true);
    }
}

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    readonly Character m_character;
    public SEMan(Character character) { m_character = character; }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.FirstOrDefault(s => s && s.NameHash() == nameHash);

    /// <summary>Adds a copy of the effect; when one of that name is active it is only refreshed (with resetTime).</summary>
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        var existing = GetStatusEffect(statusEffect.NameHash());
        if (existing) { if (resetTime) existing.ResetTime(); return null; }
        var copy = statusEffect.Clone();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(StatusEffect se, bool quiet = false)
    {
        var found = se == null ? null : GetStatusEffect(se.NameHash());
        if (!found) return false;
        m_statusEffects.Remove(found);
        Object.Destroy(found);
        return true;
    }

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) RemoveStatusEffect(se);
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (var se in m_statusEffects) se.ModifyHealthRegen(ref regenMultiplier); }
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { foreach (var se in m_statusEffects) se.ModifyAttack(skill, ref hitData); }
    public void ModifyArmorMods(ref float armor) { foreach (var se in m_statusEffects) se.ModifyArmorMods(ref armor); }
    public void ModifySkillLevel(Skills.SkillType skill, ref float level) { foreach (var se in m_statusEffects) se.ModifySkillLevel(skill, ref level); }
    public void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { foreach (var se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed, character, dir); }
    public void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { foreach (var se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain, dir); }
    public void ModifySwimStaminaUsage(float baseDrain, ref float drain) { foreach (var se in m_statusEffects) se.ModifySwimStaminaUsage(baseDrain, ref drain); }
    public void ModifyStagger(float baseStagger, ref float stagger) { foreach (var se in m_statusEffects) se.ModifyStagger(baseStagger, ref stagger); }
    public void OnDamaged(HitData hit, Character attacker) { foreach (var se in m_statusEffects) se.OnDamaged(hit, attacker); }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public float m_ttl;
    public EffectList m_startEffects = new EffectList();
    protected float m_time;
    protected Character m_character;

    public int NameHash() => name.GetStableHashCode();
    public StatusEffect Clone() { var copy = Instantiate(this); copy.name = name; return copy; }
    public virtual void Setup(Character character) { m_character = character; m_time = 0f; }
    public virtual void UpdateStatusEffect(float dt) => m_time += dt;
    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public void ResetTime() => m_time = 0f;
    public float GetDuration() => m_time;

    public virtual string GetIconText() => m_ttl > 0f ? GetTimeString(m_ttl - m_time) : "";
    public virtual string GetTooltipString() => "";
    public virtual void ModifyHealthRegen(ref float regenMultiplier) { }
    public virtual void ModifyAttack(Skills.SkillType skill, ref HitData hitData) { }
    public virtual void ModifyArmorMods(ref float armor) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain, Vector3 dir) { }
    public virtual void ModifySwimStaminaUsage(float baseDrain, ref float drain) { }
    public virtual void ModifyStagger(float baseStagger, ref float stagger) { }
    public virtual void OnDamaged(HitData hit, Character attacker) { }

    public static string GetTimeString(float time, bool sufix = false, bool alwaysShowMinutes = false)
    {
        if (time <= 0f) return "";
        int seconds = Mathf.Max(0, (int)System.Math.Ceiling(time)), minutes = seconds / 60;
        return minutes > 0 || alwaysShowMinutes ? minutes + ":" + (seconds % 60).ToString("00") + (sufix ? "m" : "") : seconds + (sufix ? "s" : "");
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public float m_staggerMultiplier = 1f;

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier;
            m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
}

public class Skills
{
    public enum SkillType { None = 0, Swords = 1, Blocking = 6, ElementalMagic = 9, BloodMagic = 10, Jump = 100, Run = 102, Swim = 103, Dodge = 113 }
}
