using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;

namespace OctoPack_addon_Lantern
{
    // Carries the published Backpack Lantern identity forward into the renamed config and
    // item data. Existing renamed keys win; missing state remains default.
    internal static class LegacyMigration
    {
        internal static void Config(ConfigFile config)
        {
            string oldFile = Path.Combine(Paths.ConfigPath, "Evtemex.BackpackLantern.cfg");
            // Copies only when no renamed file exists, so renamed settings are never overwritten;
            // Reload reads the copied values.
            if (!File.Exists(config.ConfigFilePath) && File.Exists(oldFile))
            {
                File.Copy(oldFile, config.ConfigFilePath);
                config.Reload();
            }
        }

        internal static void Item(Dictionary<string, string> data)
        {
            // Old keys stay in place; the old Fuel.v1 value becomes OctoPack_addon_Lantern.Fuel.v1
            // unless that key already exists.
            foreach (string key in new[] { "Item.v1", "Fuel.v1", "Equipped.v1" })
                if (!data.ContainsKey("OctoPack_addon_Lantern." + key) && data.TryGetValue("Evtemex.BackpackLantern." + key, out var value))
                    data["OctoPack_addon_Lantern." + key] = value;
        }
    }
}
