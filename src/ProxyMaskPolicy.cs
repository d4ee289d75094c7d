/*
 * Recomputes a bitmask by clearing the visual and proxy bits of current and setting them from
 * ownership and whether original overlaps sourceMask.
 */
namespace OctoPack_addon_Lantern
{
    internal static class ProxyMaskPolicy
    {
        internal static int Apply(
            int current,
            int original,
            int visualBit,
            int proxyBit,
            int sourceMask,
            bool owner,
            bool camera = false)
        {
            // Owner gets only the proxy bit. A non-owner whose original overlaps sourceMask gets
            // the visual bit, plus the proxy bit when camera is true. Any other case gets neither,
            // while other bits of current are kept.
            current &= ~(visualBit | proxyBit);
            return current | (owner
                ? proxyBit
                : (original & sourceMask) != 0
                    ? visualBit | (camera ? proxyBit : 0)
                    : 0);
        }
    }
}
