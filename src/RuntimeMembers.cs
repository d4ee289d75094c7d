/*
 * Memoizes property lookups and enum parsing per type and name. The outer dictionary holds one
 * inner dictionary per type, created on first use, so later calls with the same pair skip
 * reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace OctoPack_addon_Lantern
{
    /// <summary>
    ///     Caches reflected properties and parsed enum values.
    /// </summary>
    internal static class RuntimeMembers
    {
        private static readonly Dictionary<Type, Dictionary<string, PropertyInfo>> properties =
            new Dictionary<Type, Dictionary<string, PropertyInfo>>();
        private static readonly Dictionary<Type, Dictionary<string, object>> enums =
            new Dictionary<Type, Dictionary<string, object>>();

        internal static PropertyInfo Property(Type type, string name)
        {
            Dictionary<string, PropertyInfo> names;
            if (!properties.TryGetValue(type, out names))
            {
                names = new Dictionary<string, PropertyInfo>();
                properties.Add(type, names);
            }

            PropertyInfo info;
            if (!names.TryGetValue(name, out info))
            {
                // GetProperty returns null when no such public property exists, and that null is
                // cached too, so missing names are not looked up again.
                info = type.GetProperty(name);
                names.Add(name, info);
            }

            return info;
        }
        internal static object EnumValue(Type type, string name)
        {
            Dictionary<string, object> names;
            if (!enums.TryGetValue(type, out names))
            {
                names = new Dictionary<string, object>();
                enums.Add(type, names);
            }

            object value;
            if (!names.TryGetValue(name, out value))
            {
                // Enum.Parse throws on an unknown name before anything is cached, so each failing
                // call repeats the parse and throws again.
                value = Enum.Parse(type, name);
                names.Add(name, value);
            }

            return value;
        }
    }
}
