/*
 * Supplies built-in defaults for configuration entries, stored in one dictionary under section and
 * key joined by a newline. The dictionary is built once, when the class is first used. The Bind
 * overloads pass BepInEx's ConfigFile.Bind the baked value in place of the caller's fallback. A
 * value already saved in the config file still takes precedence.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace OctoPack_addon_Lantern {
internal static class BakedDefaults {
 /// <summary>
 /// The stored value must be exactly of type T, or the fallback is returned. ReflectionResolution
 /// is stored as an int, 128, so Value&lt;float&gt; for that key would return the fallback.
 /// </summary>
 internal static T Value<T>(string section,string key,T fallback){object value;return values.TryGetValue(section+"\n"+key,out value)&&value is T?(T)value:fallback;}
 /// <summary>
 /// The ConfigDescription and plain-string overloads differ only in how the description is passed.
 /// Both resolve the default through Value with the same section and key.
 /// </summary>
 internal static ConfigEntry<T> Bind<T>(ConfigFile file,string section,string key,T fallback,ConfigDescription description){return file.Bind(section,key,Value(section,key,fallback),description);}
 internal static ConfigEntry<T> Bind<T>(ConfigFile file,string section,string key,T fallback,string description){return file.Bind(section,key,Value(section,key,fallback),description);}
 /// <summary>
 /// The ordinal comparer makes lookups case-sensitive, so section and key text must match exactly.
 /// Add throws on a repeated key, and that would make the class fail to initialise on first use.
 /// </summary>
 private static Dictionary<string,object> Build(){var d=new Dictionary<string,object>(StringComparer.Ordinal);
 d.Add("00 Lighting Controls\nCastLightBrightness",0.7f);d.Add("00 Lighting Controls\nIncludeAllShadowLayers",true);d.Add("00 Lighting Controls\nAuraShadowProxy",true);d.Add("00 Lighting Controls\nAuraShadowProxyScale",2.5f);
 d.Add("01 Lantern Shadow Strength\nStandard",0.75f);d.Add("01 Lantern Shadow Strength\nEirsMercy",0.4f);d.Add("01 Lantern Shadow Strength\nThorsFury",0.4f);d.Add("01 Lantern Shadow Strength\nMimirsWisdom",0.4f);d.Add("01 Lantern Shadow Strength\nSkadisStride",0.4f);d.Add("01 Lantern Shadow Strength\nHeimdallsWard",0.4f);d.Add("01 Lantern Shadow Strength\nWispLantern",0.75f);
 d.Add("Abilities\nActivateKey",new KeyboardShortcut(KeyCode.RightAlt));d.Add("Abilities\nActivationVisuals",true);d.Add("Abilities\nActivationSoundVolume",0.65f);d.Add("Abilities\nActivationVisualScale",1f);
 d.Add("Appearance\nSizeMultiplier",1.25f);d.Add("Appearance\nCrystalGlow",3.5f);d.Add("Appearance\nGlassOpacity",0.05f);d.Add("Appearance\nUseResinCandleFlame",true);d.Add("Appearance\nUseCrystalWallGlass",false);
 d.Add("Arm.General\nEnabled",true);
 d.Add("Arm.Motion\nEnabled",true);d.Add("Arm.Motion\nMovementResponse",0.45f);d.Add("Arm.Motion\nSpringStrength",38f);d.Add("Arm.Motion\nDamping",0.72f);d.Add("Arm.Motion\nMaxSwingDegrees",3.5f);
 d.Add("Arm.Placement\nPostHeight",1f);d.Add("Arm.Placement\nForwardReach",0.36f);d.Add("Arm.Placement\nSidePosition",-0.215f);d.Add("Arm.Placement\nOffset",new Vector3(0f,0f,0f));d.Add("Arm.Placement\nLanternLoopLift",0.008f);
 d.Add("Auras\nEnabled",true);d.Add("Auras\nSolidObjectsBlockLight",true);d.Add("Auras\nBaseRange",15f);d.Add("Auras\nArmRange",20f);d.Add("Auras\nArmBonus",0.45f);d.Add("Auras\nStrength1",0.25f);d.Add("Auras\nStrength2",0.15f);d.Add("Auras\nStrength3",0.2f);d.Add("Auras\nStrength4",0.2f);d.Add("Auras\nStrength5",0.2f);
 d.Add("General\nEnabled",true);d.Add("General\nShowOnOtherPlayers",true);d.Add("General\nExtinguishKey",new KeyboardShortcut(KeyCode.L,KeyCode.LeftShift));d.Add("General\nRelightKey",new KeyboardShortcut(KeyCode.L));d.Add("General\nShadowToggleKey",new KeyboardShortcut(KeyCode.KeypadMultiply));d.Add("General\nCarryModeKey",new KeyboardShortcut(KeyCode.F9));
 d.Add("Lighting\nExcludeWearerShadows",false);d.Add("Lighting\nFlicker",true);d.Add("Lighting\nFlickerAmount",0.1f);d.Add("Lighting\nFlickerSpeed",15f);d.Add("Lighting\nHousingShadowStrength",0.5f);d.Add("Lighting\nWearerFillIntensityMultiplier",0f);d.Add("Lighting\nRangeMetres",10f);d.Add("Lighting\nIntensity",2f);d.Add("Lighting\nRealtimeShadows",true);d.Add("Lighting\nRealtimeReflections",true);d.Add("Lighting\nReflectionUpdateSeconds",2f);d.Add("Lighting\nReflectionResolution",128);
 d.Add("Physics\nMass",0.1f);d.Add("Physics\nDrag",0.6f);d.Add("Physics\nPendulumLength",0.12f);d.Add("Physics\nMovementResponse",1f);d.Add("Physics\nSwingLimitDegrees",45f);d.Add("Physics\nVisualSmoothingSeconds",0.04f);d.Add("Physics\nAccelerationSmoothingSeconds",0.1f);
 d.Add("Placement\nHandGripOffset",new Vector3(0f,0f,0f));d.Add("Placement\nBedrollStrapOffset",new Vector3(0f,0f,0f));d.Add("Placement\nLanternHeightMetres",0.24f);d.Add("Placement\nAttachmentOffset",new Vector3(-0.22f,0.59f,0.18f));
 d.Add("SurfaceDetail\nLanternBumpMaps",true);d.Add("SurfaceDetail\nLanternBumpStrength",0.28f);d.Add("Wisp Lantern\nCastLightBrightness",0.37f);
 return d;}
 static readonly Dictionary<string,object> values=Build();
}
}
