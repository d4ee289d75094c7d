// Stand-in for Valheim's world and network objects (assembly_valheim): ZNet time, ZNetView/ZDO with an
// owner and published values, Game, world keys, the HUD and message HUD, the input-focus checks, settings,
// fireplaces, the Demister, ZSFX and effect lists. Not Valheim's code; written from the plug-in's calls.
using System;
using System.Collections.Generic;
using UnityEngine;
using TMPro;

/// <summary>
/// Each class holds plain fields, with getters that return what was last set, and static instances
/// set in Awake, so tests steer game state directly; GetTime gives a fixed UTC date plus Time.time
/// seconds.
/// </summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly DateTime start = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private void Awake() { instance = this; }
    /// <summary>The network time: it follows the game's clock.</summary>
    public DateTime GetTime() => start.AddSeconds(Time.time);
}

public class ZDO
{
    readonly Dictionary<string, object> values = new Dictionary<string, object>();
    T Get<T>(string name, T defaultValue) => values.TryGetValue(name, out var v) && v is T t ? t : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public void Set(string name, int value) => values[name] = value;
    public void Set(string name, bool value) => values[name] = value;
    public void Set(string name, string value) => values[name] = value;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo = new ZDO();
    public bool m_owner = true;
    public ZDO GetZDO() => m_zdo;
    /// <summary>
    /// Ownership is the settable m_owner field, true by default, instead of being read from the ZDO
    /// as Valheim does.
    /// </summary>
    public bool IsOwner() => m_owner;
}

public class Game : MonoBehaviour
{
    public static Game instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public enum GlobalKeys { DeathKeepEquip, DeathDeleteUnequipped }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();
    private void Awake() { instance = this; }
    public void SetGlobalKey(GlobalKeys key) => m_globalKeys.Add(key);
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public RectTransform m_gpRoot;
    public TMP_Text m_gpCooldown;
    private void Awake() { instance = this; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    private void Awake() { instance = this; }
    /// <summary>Shows a message; here each line goes to the console, centre messages as "MESSAGE: ...".</summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
        => System.Console.WriteLine((type == MessageType.Center ? "MESSAGE: " : "TOPLEFT: ") + text.Replace("\n", "\\n"));
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;
    private void Awake() { instance = this; }
    public bool HasFocus() => m_focused;
}

public class Console : MonoBehaviour
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() => m_visible;
}

public static class Settings
{
    public static bool ReduceFlashingLights;
}

public static class AudioMan
{
    public static float m_sfxVolume = 1f;
    public static float GetSFXVolume() => m_sfxVolume;
}

public class Fireplace : MonoBehaviour
{
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject, m_enabledObjectLow, m_enabledObjectHigh;
}

public class Demister : MonoBehaviour { }

public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minVol = 1f, m_maxVol = 1f, m_minPitch = 1f, m_maxPitch = 1f;
}

public class EffectList
{
    public EffectData[] m_effectPrefabs = new EffectData[0];

    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
    }
}
