/*
 * A seven-second procedural aura, written into an AuraFrame for a given age. Each call clears the
 * frame and then draws three tapered ribbon strands along Flow, widened by Side, followed by 170
 * motes riding the strands that later drop and drift, and finally 165 late sparks falling from the
 * fully opened spiral. Every position and timing comes from the age and from AuraMath.Hash of
 * index-based seeds, so the same age always yields the same frame. Reduced mode scales opacities
 * by .65.
 */
using System;

namespace OctoPack_addon_Lantern
{
    // Mimir's Wisdom: a seven-second effect of three violet ribbons spiralling upward that
    // open out, shed falling motes and end in a fall of finer sparks.
    internal sealed class MimirWisdomEffect : IAuraEffect
    {
        /// <summary>
        /// Reach multiplies each point's distance from the strand origin.
        /// </summary>
        internal const float Lifetime = 7f, Reach = 6f;
        public float Duration => Lifetime;
        /// <summary>
        /// At u = 0, start gets the same arguments as origin and the open term gets zero radius and
        /// height, so the strand base is not pushed out by the Reach scaling.
        /// </summary>
        internal static AuraVec Flow(float u, float age, float open, int strand = 0)
        {
            float angle = u * 8.2f + .8f * AuraMath.Sin(u * 4.5f + strand * .7f) + age * .5f + strand * 2.1f;
            AuraVec start = AuraVec.Polar(.075f + .18f * AuraMath.Sin(u * 3.14f) + .035f * AuraMath.Sin(u * 13f + age * .9f + strand * 2), angle, .07f + .78f * u + .025f * AuraMath.Sin(u * 11f + age * .7f + strand));
            AuraVec point = start + AuraVec.Polar(open * .32f * u, angle + .65f, open * .05f * AuraMath.Sin(u * 5f));
            float originAngle = .8f * AuraMath.Sin(strand * .7f) + age * .5f + strand * 2.1f;
            AuraVec origin = AuraVec.Polar(.075f + .035f * AuraMath.Sin(age * .9f + strand * 2), originAngle, .07f + .025f * AuraMath.Sin(age * .7f + strand));
            return origin + (point - origin) * Reach;
        }
        /// <summary>
        /// sqrt(sin(πu)) is zero at both ends, so ribbons taper to points; strand 0 is full width,
        /// the others .55, and opening narrows them by up to 45%.
        /// </summary>
        static AuraVec Side(float u, float time, float age, float open, int j)
        {
            float angle = u * 8.2f + .8f * AuraMath.Sin(u * 4.5f + j * .7f) + time * .5f + j * 2.1f;
            float scale = (float)Math.Sqrt(Math.Max(0f, AuraMath.Sin(u * 3.1415927f)));
            return AuraVec.Polar((.048f + .022f * AuraMath.Sin(u * 17f + age * 1.3f + j)) * (j == 0 ? 1f : .55f) * (1f - open * .45f) * scale * (1f + 1.2f * u), angle, 0f);
        }
        public void Evaluate(float age, AuraFrame f, bool reduced)
        {
            f.Clear();
            // Outside the open interval from 0 to 7 seconds the frame stays empty.
            if (age <= 0 || age >= Lifetime) return;
            float intro = AuraMath.Smooth((age - .05f) / 1.25f), open = AuraMath.Smooth((age - 2.65f) / 1.15f);
            // Time is held at 3.65 so the spiral stops rotating from then on, while age keeps
            // driving the fades.
            float a = AuraMath.Window(age, 0, .35f, 3.25f, 4.55f), time = Math.Min(age, 3.65f);
            float reduce = reduced ? .65f : 1f;
            for (int strand = 0; strand < 3; strand++)
                for (int i = 0; i < 64; i++)
                {
                    // Scaling u by intro makes each strand grow from its base toward full length.
                    float u0 = i / 64f * intro, u1 = (i + 1) / 64f * intro;
                    AuraVec p0 = Flow(u0, time, open, strand), p1 = Flow(u1, time, open, strand);
                    AuraVec s0 = Side(u0, time, age, open, strand), s1 = Side(u1, time, age, open, strand);
                    f.Band(p0, p1, s0, s1, Violet.Opacity(a * .44f * reduce), 4);
                    // Thin silver cross band along each ribbon.
                    f.CrossBand(p0 + s0 * .58f, p1 + s1 * .58f, new AuraVec(.002f, 0, .001f) * (1 + 1.2f * u0), new AuraVec(.002f, 0, .001f) * (1 + 1.2f * u1), Silver.Opacity(a * .25f * reduce));
                }
            for (int i = 0; i < 170; i++)
            {
                // Each mote appears at .05 plus a hashed delay and then fades in over .3 s.
                float start = .05f + AuraMath.Hash(i * 17) * 1f;
                float b = AuraMath.Smooth((age - start) / .3f);
                if (b <= 0) continue;
                float u = AuraMath.Hash(i * 31 + 6), releaseAt = 4.05f + AuraMath.Hash(i * 43) * .65f;
                float fall = Math.Max(0f, age - releaseAt);
                // The mote rides strand i % 3 at a hashed position along it.
                AuraVec p = Flow(u * intro, time, open, i % 3);
                p += new AuraVec((AuraMath.Hash(i * 19) - .5f) * .07f, AuraMath.Sin(age * .8f + i) * .013f, (AuraMath.Hash(i * 13) - .5f) * .07f) * (1 + 1.2f * intro);
                // Drop grows quadratically after release: one second after releaseAt it is 2.5 ×
                // (.075 + .1) = .4375.
                p.Y -= 2.5f * (.075f * fall + .1f * fall * fall);
                p.X += AuraMath.Sin(i + age * .6f) * fall * .035f * Reach;
                // End time is capped at Lifetime, and alpha fades over the .75 s before end.
                float end = Math.Min(Lifetime, releaseAt + 1.65f + AuraMath.Hash(i * 7) * .65f);
                float alpha = b * (1 - AuraMath.Smooth((age - (end - .75f)) / .75f)) * reduce;
                float size = (.010f + AuraMath.Hash(i * 3) * .010f) * (1 + 1.2f * intro);
                f.Dot(p, size, Violet.Opacity(alpha * .8f), 2, 1.32f, .2f * AuraMath.Sin(i), false);
                f.Dot(p, size * .31f, Silver.Opacity(alpha * .95f), 0, 1, 0, false);
                // Every fifth mote carries a faint wider halo.
                if (i % 5 == 0) f.Dot(p, size * 2f, Violet.Opacity(alpha * .11f), 0, 1, 0, false);
            }
            // Late, smaller sparks falling from the opened spiral.
            for (int i = 0; i < 165; i++)
            {
                // Each spark starts at 3.8 plus a hashed delay and lives for its hashed span.
                float at = 3.8f + AuraMath.Hash(i * 41) * 1.35f, life = age - at, span = 1.1f + AuraMath.Hash(i * 29) * .8f;
                if (life <= 0 || life >= span) continue;
                // Sparks sample the fully opened spiral at the held time 3.65.
                AuraVec p = Flow(AuraMath.Hash(i * 37), 3.65f, 1f, i % 3);
                // One second into its life a spark has dropped 2.5 × (.12 + .19) = .775.
                p.Y -= 2.5f * (life * .12f + .19f * life * life);
                p.X += AuraMath.Sin(i) * life * .06f * Reach; p.Z += AuraMath.Cos(i) * life * .04f * Reach;
                // The global factor also fades every spark over the last .75 s of Lifetime.
                float alpha = AuraMath.Window(life, 0, .12f, span - .55f, span) * (1 - AuraMath.Smooth((age - (Lifetime - .75f)) / .75f));
                f.Dot(p, (.004f + AuraMath.Hash(i) * .004f) * 2.2f, Violet.Opacity(alpha * .65f * reduce), 0, 1, 0, false);
            }
        }
        static readonly AuraTint Violet = new AuraTint(.58f, .28f, .96f, 1f), Silver = new AuraTint(.87f, .88f, 1f, 1f);
    }
}
