/*
 * Tracks fuel as the seconds left in the current unit plus a relight flag, and draws new units
 * through a callback supplied by the caller. Advance spends elapsed time only while the item is
 * equipped and lit. Relight clears the flag. Encode and Decode store the pair as "seconds|flag"
 * text.
 */
using System;
using System.Globalization;

namespace OctoPack_addon_Lantern
{
    // Corruption or an impossible remainder starts extinguished.
    public sealed class FuelState
    {
        public const double SecondsPerResin = 600;
        public double Remaining { get; private set; }
        public bool NeedsRelight { get; private set; }
        public bool Burning { get { return Remaining>0 && !NeedsRelight; } }
        public bool Advance(double seconds,bool equipped,Func<bool> consume) { return Advance(seconds,equipped,consume,SecondsPerResin); }
        /// <summary>
        /// The return value is true when a unit was consumed or the fire went out, and false for a
        /// plain countdown. Example with Remaining 100, seconds 700 and 600 per unit: the loop
        /// spends 100 and consumes a unit, then spends all 600 and consumes another, which leaves
        /// 600. Because the loop uses &gt;=, a unit that reaches exactly zero is replaced at once.
        /// </summary>
        public bool Advance(double seconds,bool equipped,Func<bool> consume,double secondsPerFuel)
        {
            if(!equipped||NeedsRelight)return false;
            if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<0||double.IsNaN(secondsPerFuel)||double.IsInfinity(secondsPerFuel)||secondsPerFuel<=0)return false;
            bool changed=false;
            // An empty tank draws a unit before any time is spent. If consume fails, the fire goes
            // out and true reports that change.
            if(Remaining<=0) { if(!consume()) { NeedsRelight=true; return true; } Remaining=secondsPerFuel; changed=true; }
            while(seconds>=Remaining)
            {
                seconds-=Remaining; Remaining=0; changed=true;
                if(!consume()) { NeedsRelight=true; return true; }
                Remaining=secondsPerFuel;
            }
            Remaining-=seconds;
            return changed;
        }
        public void Extinguish() { NeedsRelight=true; }
        public bool Relight(bool nearby,Func<bool> consume) { return Relight(nearby,consume,SecondsPerResin); }
        public bool Relight(bool nearby,Func<bool> consume,double secondsPerFuel)
        {
            if(!nearby||double.IsNaN(secondsPerFuel)||double.IsInfinity(secondsPerFuel)||secondsPerFuel<=0)return false;
            // Leftover time is reused, so a unit is consumed only when the tank is empty. If that
            // consume fails, the relight flag stays set.
            if(Remaining<=0) { if(!consume()) return false; Remaining=secondsPerFuel; }
            NeedsRelight=false;
            return true;
        }
        /// <summary>
        /// The "R" format with the invariant culture round-trips the double exactly and makes the
        /// text readable under any locale.
        /// </summary>
        public string Encode() { return Remaining.ToString("R",CultureInfo.InvariantCulture)+"|"+(NeedsRelight?"1":"0"); }
        public static FuelState Decode(string text) { return Decode(text,SecondsPerResin); }
        public static FuelState Decode(string text,double maxSeconds)
        {
            var state=new FuelState();
            if(string.IsNullOrEmpty(text))return state;
            var parts=text.Split('|');
            double seconds;
            // The default maxSeconds is one unit, so a saved remainder above 600 is rejected just
            // like unparseable text.
            if(double.IsNaN(maxSeconds)||double.IsInfinity(maxSeconds)||maxSeconds<=0||parts.Length!=2||!double.TryParse(parts[0],NumberStyles.Float,CultureInfo.InvariantCulture,out seconds)||double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<0||seconds>maxSeconds||(parts[1]!="0"&&parts[1]!="1"))
            {
                state.NeedsRelight=true;
                return state;
            }
            state.Remaining=seconds; state.NeedsRelight=parts[1]=="1";
            return state;
        }
    }
}
