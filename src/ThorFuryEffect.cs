/*
 * Builds each frame of a 5.6 s lightning aura into an AuraFrame. Stroke draws one bolt segment as
 * three nested bands, and Jagged gives hashed zigzag points between two endpoints. Evaluate first
 * draws SkyStrike, a single bolt from high above that grows down to the origin with three forks.
 * It then draws 36 dark cloud cells flashed by a shared twinkle and 100 sparks thrown out at the
 * strike. CloudLightning's six repeating bolts inside the cloud follow, and finally 92 rising
 * vapour dots, every third with a small bent spark.
 */
using System;
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    /// <summary>
    ///   Thor's Fury: two visibly distinct sky bolts and brightly lit stable cloud cells.
    /// </summary>
    internal sealed class ThorFuryEffect : IAuraEffect
    {
        internal const float Lifetime = 5.6f, Reach = 6f;

        private static readonly AuraTint Blue = new AuraTint(0.4f, 0.65f, 1f, 1f);
        private static readonly AuraTint White = new AuraTint(0.85f, 0.94f, 1f, 1f);

        public float Duration { get { return Lifetime; } }

        private static void Stroke(AuraFrame f, AuraVec a, AuraVec b, float width, float alpha)
        {
            // Flattened cross-section: depth is 35% of width. The glow at 2.6× width and 18% alpha
            // sits under a core at 70% and a white centre at 44% width and full alpha.
            var major = new AuraVec(width, 0f, width * 0.35f);
            f.CrossBand(a, b, major * 2.6f, major * 2.6f, Blue.Opacity(alpha * 0.18f));
            f.CrossBand(a, b, major, major, Blue.Opacity(alpha * 0.7f));
            f.CrossBand(a, b, major * 0.44f, major * 0.44f, White.Opacity(alpha));
        }

        private static AuraVec Jagged(AuraVec a, AuraVec b, float u, int n, int seed, float amplitude)
        {
            // The offset is scaled by sin(uπ), so points at u 0 and u 1 land exactly on a and b.
            // Vertical jitter is 0.7 of the horizontal.
            var envelope = AuraMath.Sin(u * Mathf.PI);
            return AuraVec.Lerp(a, b, u) + new AuraVec(
                AuraMath.Hash(seed * 173 + n * 31) - 0.5f,
                (AuraMath.Hash(seed * 197 + n * 47) - 0.5f) * 0.7f,
                AuraMath.Hash(seed * 229 + n * 59) - 0.5f) * (amplitude * envelope);
        }

        private static void SkyStrike(float age, AuraFrame f, bool reduced)
        {
            var alpha = AuraMath.Window(age, 0f, reduced ? 0.035f : 0.008f, 0.19f, 0.43f) *
                (reduced ? 0.25f : 1f);
            // Skipped once the window has fully faded.
            if (alpha <= 0.0005f)
            {
                return;
            }

            // The bolt front reaches the origin 0.055 s after the start. Segments past the front
            // are clamped to it and then the loop breaks.
            var progress = AuraMath.Smooth(age / 0.055f);
            var tip = new AuraVec(0.85f, 8.5f, -0.35f);
            var root = default(AuraVec);
            var previous = tip;
            for (var n = 1; n <= 30; n++)
            {
                var along = Math.Min(n / 30f, progress);
                var current = Jagged(tip, root, along, n, 7, 0.78f);
                // The width factor grows from 0.65 at the tip to 1 at the root.
                Stroke(f, previous, current, 0.026f * (0.65f + 0.35f * along), alpha);
                // Forks at segments 8, 14 and 21 appear only once the front has passed them. Each
                // is a five-step tapering bolt whose last step is a sixth of the base width.
                if ((n == 8 || n == 14 || n == 21) && along < progress)
                {
                    var branch = current +
                        AuraVec.Polar(0.65f + AuraMath.Hash(n) * 0.55f, n * 2.1f, -0.6f - AuraMath.Hash(n * 3) * 0.65f);
                    var previousBranch = current;
                    for (var b = 1; b <= 5; b++)
                    {
                        var p = Jagged(current, branch, b / 5f, b, n, 0.32f);
                        Stroke(f, previousBranch, p, 0.013f * (1f - b / 6f), alpha * 0.7f);
                        previousBranch = p;
                    }
                }

                previous = current;
                if (along >= progress)
                {
                    break;
                }
            }
        }

        private static void CloudLightning(float age, float grow, float storm, AuraFrame f, bool reduced)
        {
            for (var k = 0; k < 6; k++)
            {
                // The six bolts start 0.065 s in, staggered by 0.43 / 6 s, and each repeats on a
                // 0.43 s cycle.
                var local = age - 0.065f - k * (0.43f / 6f);
                if (local <= 0f)
                {
                    continue;
                }

                // The cycle count changes identity, so every repeat picks new hashed geometry. For
                // k 1 at age 0.6: local ≈ 0.463, cycle 1, phase ≈ 0.033, identity 31 + 97 = 128.
                var identity = (int)(local / 0.43f) * 31 + k * 97;
                var phase = local % 0.43f;
                // In reduced mode the flare is a steady 0.18 instead of a brief flash.
                var flare = reduced ? 0.18f : AuraMath.Window(phase, 0f, 0.012f, 0.11f, 0.3f);
                var alpha = storm * flare;
                if (alpha <= 0.0005f)
                {
                    continue;
                }

                var yaw = k * AuraMath.Tau / 6f + AuraMath.Hash(identity + 3) * 0.8f;
                var radial = 0.18f + AuraMath.Hash(identity + 11) * 0.18f;
                var height = 0.24f + AuraMath.Hash(identity + 17) * 0.25f;
                var start = AuraVec.Polar(radial * grow * Reach, yaw, 0.2f + height * grow * Reach);
                var radial2 = 0.2f + AuraMath.Hash(identity + 23) * 0.16f;
                var height2 = 0.21f + AuraMath.Hash(identity + 37) * 0.28f;
                // The end is offset about 2.35 to 2.85 rad in yaw from the start, so each bolt
                // crosses the cloud rather than running along its edge.
                var end = AuraVec.Polar(
                    radial2 * grow * Reach,
                    yaw + 2.35f + AuraMath.Hash(identity + 29) * 0.5f,
                    0.2f + height2 * grow * Reach);
                var previous = start;
                for (var n = 1; n <= 14; n++)
                {
                    var p = n / 14f;
                    var current = Jagged(start, end, p, n, identity, 0.17f * grow * Reach);
                    Stroke(f, previous, current, 0.011f * (1f + 1.2f * grow) * (1f - p * 0.35f), alpha);
                    // Forks at segments 5 and 10 are short jagged branches whose length and
                    // thickness scale with grow.
                    if (n == 5 || n == 10)
                    {
                        var branch = current + AuraVec.Polar(
                            (0.12f + AuraMath.Hash(identity + n) * 0.1f) * grow * Reach,
                            yaw + n * 0.45f,
                            (AuraMath.Hash(identity + n * 7) - 0.5f) * 0.28f * grow * Reach);
                        var previousBranch = current;
                        for (var b = 1; b <= 5; b++)
                        {
                            var q = Jagged(current, branch, b / 5f, b, identity + n, 0.09f * grow * Reach);
                            Stroke(f, previousBranch, q, 0.007f * (1f + grow) * (1f - b / 6f), alpha * 0.85f);
                            previousBranch = q;
                        }
                    }

                    previous = current;
                }
            }
        }

        public void Evaluate(float age, AuraFrame f, bool reduced)
        {
            f.Clear();
            if (age <= 0f || age >= Duration)
            {
                return;
            }

            // grow expands the cloud over 0.7 s. hold sets cloud opacity, and storm gates every
            // flash.
            var grow = AuraMath.Smooth(age / 0.7f);
            var hold = AuraMath.Window(age, 0.04f, 0.4f, Duration - 2.5f, Duration - 0.9f);
            var storm = AuraMath.Window(age, 0.07f, 0.1f, Duration - 2.7f, Duration - 1.6f);
            var warning = age - 0.065f;
            // C# % keeps the sign of the left operand, so before 0.065 s cycle is negative and the
            // check gives no flash.
            var cycle = warning % 0.31f;
            var flash = cycle < 0f ? 0f : AuraMath.Window(cycle, 0f, 0.018f, 0.075f, 0.2f);
            var twinkle = reduced ? 0.15f : flash;
            SkyStrike(age, f, reduced);
            for (var n = 0; n < 36; n++)
            {
                var yaw = AuraMath.Hash(n * 19) * AuraMath.Tau;
                // The hashed radius is square-rooted before scaling, which pushes cells outward
                // from the centre.
                var radial = (float)Math.Sqrt(AuraMath.Hash(n * 13 + 4)) * 0.19f * grow * Reach;
                var height = 0.2f + (0.18f + AuraMath.Hash(n * 29) * 0.3f) * grow * Reach;
                // n % 3 groups the cells into three clusters whose centres turn slowly with age.
                var drift = AuraVec.Polar(0.2f * grow * Reach, n % 3 * AuraMath.Tau / 3f + age * 0.06f, 0f);
                var rim = AuraVec.Polar(radial, yaw + age * 0.055f, height);
                rim += drift;
                rim.X += AuraMath.Sin(age * 0.55f + n) * 0.025f * grow * Reach;
                rim.Z += AuraMath.Cos(age * 0.48f + n) * 0.025f * grow * Reach;
                // From 3.2 s over 1.5 s the cells spread outward and upward as the storm breaks
                // up.
                var disperse = AuraMath.Smooth((age - 3.2f) / 1.5f);
                rim += AuraVec.Polar(
                    disperse * 0.14f * Reach,
                    yaw,
                    disperse * 0.12f * Reach);
                var shade = 0.6f + 0.65f * AuraMath.Hash(n * 43);
                // The flash is added most to blue and least to red, so flashes tint the grey cells
                // blue-white.
                var flash2 = twinkle * storm * (0.12f + 0.14f * AuraMath.Hash(n));
                f.Dot(
                    rim,
                    (0.09f + AuraMath.Hash(n * 7) * 0.105f) * (0.25f + 0.75f * grow) *
                        (1f + 5f * grow),
                    new AuraTint(
                        0.12f * shade + flash2,
                        0.16f * shade + flash2 * 1.2f,
                        0.22f * shade + flash2 * 1.5f,
                        hold * 0.55f),
                    1,
                    1.05f,
                    AuraMath.Hash(n * 3) * 6f,
                    true);
            }
            for (var n = 0; n < 100; n++)
            {
                // All sparks launch together at 0.055 s and live between 0.35 s and 0.35 + 0.55 ×
                // Hash seconds.
                var local = age - 0.055f;
                var life = 0.35f + AuraMath.Hash(n * 17) * 0.55f;
                if (local <= 0f || local >= life)
                {
                    continue;
                }

                var yaw = AuraMath.Hash(n * 37 + 1) * AuraMath.Tau;
                var radial = 0.35f + AuraMath.Hash(n * 3 + 17) * 1f;
                // Each spark moves straight out at a hashed speed, and its height loses 0.75 ×
                // local², a ballistic arc.
                var position = AuraVec.Polar(
                    local * radial * Reach,
                    yaw,
                    0.16f + local * (AuraMath.Hash(n * 23) * 0.9f - 0.25f) * Reach - 0.75f * local * local);
                f.Dot(
                    position,
                    (0.005f + AuraMath.Hash(n + 33) * 0.009f) * (1f + 1.2f * grow),
                    White.Opacity(
                        AuraMath.Window(local, 0f, 0.012f, life * 0.3f, life) * (reduced ? 0.35f : 0.9f)),
                    0,
                    1.7f,
                    yaw,
                    false);
            }

            CloudLightning(age, grow, storm, f, reduced);
            var envelope = AuraMath.Window(age, 0.35f, 0.4f, Duration - 1.2f, Duration);
            for (var n = 0; n < 92; n++)
            {
                var yaw = AuraMath.Hash(n * 31 + 4) * AuraMath.Tau;
                // Vapour rises slowly with age and turns at 0.1 rad per second.
                var height = 0.24f + (AuraMath.Hash(n * 7) * 0.52f + age * 0.025f) * grow * Reach;
                var vapour = AuraVec.Polar(
                    (0.12f + AuraMath.Hash(n * 11) * 0.4f) * grow * Reach,
                    yaw + age * 0.1f,
                    height);
                f.Dot(
                    vapour,
                    (0.004f + AuraMath.Hash(n * 5) * 0.005f) * (1f + 1.2f * grow),
                    White.Opacity(envelope * (reduced ? 0.35f : 0.8f)),
                    0,
                    1f,
                    0f,
                    false);
                if (n % 3 == 0)
                {
                    // Each spark flashes on a 0.43 s cycle offset by n × 0.057 s, so they flicker
                    // out of step, or shows a steady 0.17 in reduced mode.
                    var localFlash = reduced ? 0.17f : AuraMath.Window(
                        (age + n * 0.057f) % 0.43f,
                        0f,
                        0.018f,
                        0.08f,
                        0.17f);
                    var branch = vapour + AuraVec.Polar(
                        (0.06f + AuraMath.Hash(n) * 0.04f) * Reach,
                        yaw + 0.7f,
                        0.21f);
                    // The knee bends the spark off the straight line. The second band narrows to
                    // 20% width at its far end.
                    var knee = AuraVec.Lerp(vapour, branch, 0.45f) +
                        new AuraVec(0.013f, -0.012f, 0.012f) * Reach;
                    f.CrossBand(
                        vapour,
                        knee,
                        new AuraVec(0.0055f, 0f, 0.0022f),
                        new AuraVec(0.0055f, 0f, 0.0022f),
                        Blue.Opacity(envelope * localFlash * 0.85f));
                    f.CrossBand(
                        knee,
                        branch,
                        new AuraVec(0.0055f, 0f, 0.0022f),
                        new AuraVec(0.0055f, 0f, 0.0022f) * 0.2f,
                        White.Opacity(envelope * localFlash * 0.85f));
                }
            }
        }
    }
}
