/*
 * Wraps a decoded FuelState and feeds it the time between successive owner calls to Advance. A
 * non-owner or non-finite call stops the clock, so the next call counts zero elapsed time. Wisp
 * lamps skip fuel timing and return WispRules.KeepLit.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    /// Tracks elapsed time for one portable lamp and advances its fuel while the caller owns it.
    internal sealed class PortableFuelClock
    {
        internal readonly FuelState Fuel;
        private readonly int kind;
        private double last;
        private bool running;

        internal PortableFuelClock(string encoded, int kind)
        {
            this.kind = kind;
            Fuel = LanternFuelRules.Decode(encoded, kind);
        }

        internal bool Advance(double now, bool owner, Func<bool> consume)
        {
            if (!owner || double.IsNaN(now) || double.IsInfinity(now)) { running = false; return false; }
            // A clock that moved backwards also counts as zero elapsed time.
            double gap = running && now >= last ? now - last : 0;
            running = true; last = now;
            if (kind != WispRules.Variant)
                return Fuel.Advance(gap, true, consume, LanternFuelRules.Duration(kind));
            return WispRules.KeepLit(Fuel);
        }

        internal void Pause() { running = false; }
    }
}
