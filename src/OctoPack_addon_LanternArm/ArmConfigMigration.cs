/*
 * Copies settings from an older standalone config file into the "Arm."-prefixed sections of the
 * current config, one time only. The constructor records which keys the current file already holds
 * on disk. Unless the stored marker says the import is finished, it also opens the legacy file.
 * Each Bind then creates the prefixed entry and fills it from the legacy value only when the
 * current file lacked that key. Complete should be called after all Bind calls to set the marker
 * and save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;

namespace OctoPack_addon_LanternArm;

internal sealed class ArmConfigMigration
{
    private readonly ConfigFile target;
    private readonly ConfigFile legacy;
    private readonly HashSet<string> existing;
    private readonly HashSet<string> oldKeys;
    private readonly ConfigEntry<bool> completed;

    internal ArmConfigMigration(ConfigFile config, string legacyPath)
    {
        target = config;
        // The snapshot is taken from the file text before any Bind, so a key counts as already set
        // only if it was really on disk.
        existing = ReadKeys(config.ConfigFilePath);
        this.completed = target.Bind("Arm.Migration", "ImportedLegacyConfig", false,
            "Internal migration marker. Existing Arm.* settings always take precedence over the old standalone config.");
        if (!completed.Value && File.Exists(legacyPath))
        {
            oldKeys = ReadKeys(legacyPath);
            // Autosave is off, so binding entries on the legacy file does not write that file
            // back.
            legacy = new ConfigFile(legacyPath, false) { SaveOnConfigSet = false };
        }
    }

    internal ConfigEntry<T> Bind<T>(string section, string key, T fallback, string description)
    {
        return Bind(section, key, fallback, new ConfigDescription(description));
    }

    internal ConfigEntry<T> Bind<T>(string section, string key, T fallback, ConfigDescription description)
    {
        string arm = "Arm." + section;
        // Example: Bind("Light", "Range", ...) looks for "Arm.Light\nRange" here and copies only
        // if that is absent and the legacy snapshot has "Light\nRange".
        bool hadValue = existing.Contains(Id(arm, key)) || target.ContainsKey(new ConfigDefinition(arm, key));
        ConfigEntry<T> entry = target.Bind(arm, key, fallback, description);
        if (!hadValue && legacy != null && oldKeys.Contains(Id(section, key)))
            entry.Value = legacy.Bind(section, key, fallback, description).Value;
        return entry;
    }

    internal void Complete()
    {
        completed.Value = true;
        target.Save();
    }

    private static string Id(string section, string key)
    {
        // A newline cannot occur inside a parsed line, so each section and key pair maps to a
        // distinct id.
        return section + "\n" + key;
    }

    private static HashSet<string> ReadKeys(string path)
    {
        // Parses the INI-style layout line by line: blank lines and lines starting with # or ; are
        // skipped, and [name] sets the current section. Keys seen before any header fall under the
        // empty section. Example: "[Light]" then "Range = 4" yields "Light\nRange". A missing file
        // gives an empty set.
        var result = new HashSet<string>(StringComparer.Ordinal);
        if (!File.Exists(path))
            return result;
        string section = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line.StartsWith("#") || line.StartsWith(";"))
                continue;
            if (line.StartsWith("[") && line.EndsWith("]"))
            {
                section = line.Substring(1, line.Length - 2).Trim();
                continue;
            }
            int separator = line.IndexOf('=');
            // A separator at index 0 would mean an empty key, so such lines are ignored.
            if (separator > 0)
                result.Add(Id(section, line.Substring(0, separator).Trim()));
        }
        return result;
    }
}
