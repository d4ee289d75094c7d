/*
 * Divides a wanted world scale by a parent's world scale on each axis to get the local scale that
 * reproduces it. Each parent axis uses its absolute value, floored at 0.001.
 */
using UnityEngine;

namespace OctoPack_addon_Lantern;

internal static class LanternSizing
{
    internal const float WidthRatio = 0.417918f;
    internal const float DepthRatio = 0.41519085f;

    internal static Vector3 Compensate(Vector3 desired, Vector3 parent)
    {
        return new Vector3(desired.x / Mathf.Max(0.001f, Mathf.Abs(parent.x)),
            desired.y / Mathf.Max(0.001f, Mathf.Abs(parent.y)),
            desired.z / Mathf.Max(0.001f, Mathf.Abs(parent.z)));
    }
}
