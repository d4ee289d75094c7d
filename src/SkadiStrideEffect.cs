/*
 * Builds each frame of a frost aura lasting 5.8 s by filling an AuraFrame for a given age. Flow
 * maps a stream position u and stream index to a point that moves forward with u² and rises with
 * u. A swirl adds a sideways offset that drifts with age, and Side gives the matching ribbon
 * width. Evaluate draws seven ribbon streams of 50 segments, 34 haze dots along the streams, and
 * 330 short-lived particles that each travel once along a stream.
 */
using System;
using UnityEngine;

namespace OctoPack_addon_Lantern
{
    /// <summary>
    ///   Skadi's Stride: a flat bounded radial frost field with slow per-stream advection.
    /// </summary>
    internal sealed class SkadiStrideEffect : IAuraEffect
    {
        internal const float Lifetime = 5.8f, Reach = 6f;

        private static readonly AuraTint Air = new AuraTint(0.57f, 0.78f, 0.95f, 1f);
        private static readonly AuraTint White = new AuraTint(0.9f, 0.97f, 1f, 1f);

        public float Duration { get { return Lifetime; } }

        private static AuraVec Flow(float u, int stream, float age)
        {
            var phi = u * 7.4f - age * 0.72f + stream * 0.93f;
            // The swirl radius is zero at both ends because of sin(uπ). At u 0.5 it is (0.08 +
            // 0.115) × 1 = 0.195 before scaling by Reach.
            var lag = (0.08f + 0.23f * u) * AuraMath.Sin(u * Mathf.PI);
            return new AuraVec(
                (0.64f * u * u + lag * AuraMath.Cos(phi)) * Reach,
                0.02f + (0.78f * u + 0.07f * AuraMath.Sin(u * 6f + stream) * u) * Reach,
                lag * AuraMath.Sin(phi) * Reach);
        }

        private static AuraVec Side(float u, int stream, float age, float thin)
        {
            // Width peaks mid-stream and grows toward the far end, up to three times at u 1. Full
            // thinning shrinks it to 15%.
            var span = (0.08f + 0.07f * u) * AuraMath.Sin(u * Mathf.PI) *
                (1f - thin * 0.85f) * (1f + 2f * u);
            // Same phase as Flow, so the ribbon's twist follows the swirl.
            var phase = u * 7.4f - age * 0.72f + stream * 0.93f;
            return new AuraVec(-0.25f * span, AuraMath.Sin(phase) * span, AuraMath.Cos(phase) * span);
        }

        public void Evaluate(float age, AuraFrame f, bool reduced)
        {
            f.Clear();
            if (age <= 0f || age >= Duration)
            {
                return;
            }

            // grow lengthens the streams over the first 1.25 s. thin narrows them between 3.15 s
            // and 4.4 s.
            var grow = AuraMath.Smooth(age / 1.25f);
            var thin = AuraMath.Smooth((age - 3.15f) / 1.25f);
            var envelope = AuraMath.Window(age, 0f, 0.4f, 3.85f, Duration);
            var vibrancy = reduced ? 0.65f : 1f;
            for (var s = 0; s < 7; s++)
            {
                for (var i = 0; i < 50; i++)
                {
                    // Endpoints are scaled by grow, so all 50 segments cover only the grown
                    // length. At grow 0.5, u runs from 0 to 0.5.
                    var u0 = i / 50f * grow;
                    var u1 = (i + 1) / 50f * grow;
                    f.Band(
                        Flow(u0, s, age),
                        Flow(u1, s, age),
                        Side(u0, s, age, thin),
                        Side(u1, s, age, thin),
                        Air.Opacity(envelope * (0.14f + s % 3 * 0.025f) * vibrancy),
                        4);
                }
            }

            for (var i = 0; i < 34; i++)
            {
                // Each dot takes a fixed hashed position along stream i % 7 and a hashed spread.
                // The spread and size widen as the field grows.
                var local = AuraMath.Hash(i * 19) * grow;
                var position = Flow(local, i % 7, age);
                position += new AuraVec(
                    (AuraMath.Hash(i * 31) - 0.5f) * 0.09f,
                    0f,
                    (AuraMath.Hash(i * 7) - 0.5f) * 0.14f) * (1f + 1.2f * grow);
                f.Dot(
                    position,
                    (0.06f + AuraMath.Hash(i * 11) * 0.07f) * (1f - thin * 0.4f) * (1f + 3f * grow),
                    Air.Opacity(envelope * 0.13f * vibrancy),
                    1,
                    1.5f,
                    AuraMath.Hash(i) * 6f,
                    true);
            }

            for (var n = 0; n < 330; n++)
            {
                var release = AuraMath.Hash(n * 43) * 4.1f;
                var life = 0.75f + AuraMath.Hash(n * 17) * 0.85f;
                var local = age - release;
                // A particle exists only between its hashed release time and release plus its
                // life.
                if (local <= 0f || local >= life)
                {
                    continue;
                }

                var progress = local / life;
                // The tail point trails 0.042 of progress behind the head, clamped at the stream
                // start.
                var tail = Math.Max(0f, progress - 0.042f);
                var alpha = AuraMath.Window(local, 0f, 0.1f, life - 0.4f, life) *
                    (1f - AuraMath.Smooth((age - 5.15f) / 0.65f));
                var jitter = new AuraVec(
                    (AuraMath.Hash(n * 13) - 0.5f) * 0.07f,
                    (AuraMath.Hash(n * 7) - 0.5f) * 0.065f,
                    (AuraMath.Hash(n * 29) - 0.5f) * 0.12f);
                var position = Flow(progress, n % 7, age) + jitter * (1f + 1.2f * progress);
                var previous = Flow(tail, n % 7, age) + jitter * (1f + 1.2f * tail);
                var span = new AuraVec(0.0031f, 0f, 0.0022f);
                f.CrossBand(previous, position, span, span, White.Opacity(alpha * 0.58f * vibrancy));
                // Every even particle also gets a small dot at its head.
                if (n % 2 == 0)
                {
                    f.Dot(
                        position,
                        (0.0035f + AuraMath.Hash(n * 3) * 0.003f) * (1f + 1.2f * progress),
                        White.Opacity(alpha * 0.55f * vibrancy),
                        0,
                        1f,
                        0f,
                        false);
                }
            }
        }
    }
}
