/*
 * Attaches a swinging lantern model to a player's left hand, to a resolved attachment bone, or to
 * the pack's bedroll strap, and rebuilds it whenever the pack, variant, hold mode, attachment or
 * model height changes. Each LateUpdate works out the mount's acceleration from how far it moved
 * since the last frame and feeds that into a pendulum. It turns the pendulum's down vector into a
 * target rotation. On the back, it tilts that rotation until the sampled model points clear the
 * pack and bedroll envelopes. Release undoes everything Build sets up, and an exception pauses
 * rebuilding for ten seconds.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace OctoPack_addon_Lantern;

/// <summary>
/// The high order value makes this LateUpdate run after scripts that use the default order, so it
/// reads pack and hand transforms that have already been updated for the frame.
/// </summary>
[DefaultExecutionOrder(3200)]
internal sealed class LanternRig : MonoBehaviour
{
    /// <summary>
    /// Reflection handles to VisEquipment's private left-item hash and instance, which
    /// HideNativeHand uses to find the game's own left-hand object.
    /// </summary>
    private static readonly System.Reflection.FieldInfo LeftHash =
        AccessTools.Field(typeof(VisEquipment), "m_currentLeftItemHash");
    private static readonly System.Reflection.FieldInfo LeftInstance =
        AccessTools.Field(typeof(VisEquipment), "m_leftItemInstance");
    /// <summary>
    /// The pendulum is reset on every rebuild, after long frames and after large jumps, so stale
    /// swing never carries across a discontinuity.
    /// </summary>
    private readonly OctoPack.CharmPendulum motion = new OctoPack.CharmPendulum();
    /// <summary>
    /// Model-local points filled by LanternModel.Load; Clear scales and rotates them to test for
    /// penetration, and Release empties the list.
    /// </summary>
    private readonly List<Vector3> samples = new List<Vector3>();
    private int variant;
    /// <summary>
    /// Records whether renderers were last disabled, so LateUpdate touches them only when
    /// visibility actually changes.
    /// </summary>
    private bool visualsHidden; private Renderer[] renderers;
    private Player player; private Transform root, mount, roll, extension;
    private LanternLight light; private LanternModel customModel;
    private Vector3 strapAnchor, previousAnchor, velocity, acceleration;
    /// <summary>
    /// ready stays false until the first update after a build seeds previousAnchor; litBefore holds
    /// the last frame's visible flag for FeedbackVisible.
    /// </summary>
    private bool ready, litBefore;
    private OctoPack.PackEnvelope envelope, rollEnvelope;
    /// <summary>
    /// nextRetry is the realtime before which LateUpdate skips rebuilding after a caught exception.
    /// </summary>
    private Vector3 rollOrigin; private float modelHeight; private float nextRetry;
    private bool lightFailed; private bool heldMode;
    /// <summary>
    /// The native hand object and its original active state are remembered so Release can restore
    /// exactly what was hidden.
    /// </summary>
    private GameObject nativeHand; private bool nativeHandActive;

    internal bool EmitterReady => mount && !lightFailed;
    /// <summary>
    /// This reads mount directly, so callers need EmitterReady to be true first.
    /// </summary>
    internal Vector3 EmitterPosition => mount.TransformPoint(LanternVariants.EmitterOffset(variant, modelHeight));
    internal int EmitterVariant => variant;
    internal bool FeedbackVisible => EmitterReady && litBefore && player &&
        LanternPlugin.Instance &&
        (player == Player.m_localPlayer || LanternPlugin.Instance.OtherPlayers.Value);
    /// <summary>
    /// Example: a modelHeight of 0.3 with a world y scale of 1 gives 1, and a modelHeight of 0.15
    /// at a scale of 2 also gives 1; the result never drops below 0.1 and is 1 when there is no
    /// mount.
    /// </summary>
    internal float EmitterVisualScale =>
        !mount ? 1f : Mathf.Max(0.1f, modelHeight * Mathf.Abs(mount.lossyScale.y) / 0.3f);

    internal bool Contains(Transform t) => mount && t.IsChildOf(mount);
    private void Awake() => player = GetComponent<Player>();

    /// <summary>
    /// Starts with Release so nothing from a previous build survives. It throws when the pack
    /// asset, hand bone or bedroll transform is missing, and LateUpdate turns that into a
    /// ten-second retry delay.
    /// </summary>
    private void Build(Transform pack, bool held, Transform attachment)
    {
        Release();
        variant = LanternVariants.For(player); root = pack; heldMode = held;
        extension = attachment;
        modelHeight = LanternPlugin.Instance.EffectiveHeight;
        var octopack = typeof(OctoPack.BackpackPlugin).Assembly;
        // The static plugin instance and its Asset field are read by reflection because neither is
        // reached through a public member here.
        var host = AccessTools.Field(typeof(OctoPack.BackpackPlugin), "Instance")
            .GetValue(null);
        var asset = AccessTools.Field(typeof(OctoPack.BackpackPlugin), "Asset").GetValue(host);
        if (asset == null) throw new InvalidOperationException("OctoPack model is not ready.");
        var mountObject = new GameObject("OctoPack_LanternMount");
        mount = mountObject.transform;
        List<Material> materials;
        if (held)
        {
            var vis = player.GetComponentInChildren<VisEquipment>();
            if (!vis || !vis.m_leftHand) throw new InvalidOperationException("Player left-hand bone missing.");
            mount.SetParent(vis.m_leftHand, false);
            // Divides the pack root's world scale by the hand's world scale, so the lantern keeps
            // the pack's size whatever the hand bone's scale is.
            mount.localScale = LanternSizing.Compensate(root.lossyScale, vis.m_leftHand.lossyScale);
            // A zero anchor makes the per-frame local position equal HandOffset alone.
            strapAnchor = Vector3.zero;
            mount.localPosition = LanternPlugin.Instance.HandOffset.Value;
            HideNativeHand(vis);
        }
        else
        {
            // These envelopes are what Clear tests samples against; either may be null, and Clear
            // then skips that check.
            envelope = AccessTools.Field(asset.GetType(), "ContactEnvelope").GetValue(asset) as OctoPack.PackEnvelope;
            rollEnvelope = AccessTools.Field(asset.GetType(), "RollEnvelope").GetValue(asset) as OctoPack.PackEnvelope;
            foreach (var transform in root.GetComponentsInChildren<Transform>(true))
                if (transform.name == "BedrollSwing") { roll = transform; break; }
            if (!roll) throw new InvalidOperationException("OctoPack bedroll attachment missing.");
            // Element 2 of the static bone positions is treated as the bedroll origin. Subtracting
            // it expresses the strap anchor in the roll transform's local space, and Clear adds it
            // back.
            var anchors = (Vector3[])AccessTools.Field(octopack.GetType("OctoPack.BackpackAsset"), "BonePositions").GetValue(null);
            rollOrigin = anchors[2];
            var meshes = (List<Mesh>)AccessTools.Field(asset.GetType(), "Meshes").GetValue(asset);
            const float x = -0.152512f, y = 0.095976f;
            float surface = (float)AccessTools.Method(octopack.GetType("OctoPack.KeepsakeRig"), "RearSurface")
                .Invoke(null, new object[] { meshes, x, y });
            // The anchor sits 0.002 below the rear surface depth sampled at the fixed x and y.
            strapAnchor = new Vector3(x, y, surface - 0.002f) - rollOrigin;
            if (extension)
            {
                // A generic zero-size proxy has no anchors yet; become a true
                // child of the bone, then adopt its local coordinate system.
                strapAnchor = Vector3.zero;
                mount.SetParent(extension, false);
                mount.localPosition = Vector3.zero;
            }
            else
            {
                mount.SetParent(roll, false);
                mount.localPosition = strapAnchor + LanternPlugin.Instance.Offset.Value;
            }
            mount.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(root.forward, Vector3.up).normalized, Vector3.up);
        }
        mount.rotation = Quaternion.LookRotation(Vector3.ProjectOnPlane(root.forward, Vector3.up).normalized, Vector3.up);
        materials = (List<Material>)AccessTools.Field(asset.GetType(), "Materials").GetValue(asset);
        // Loading the model also fills samples; the asset's first material is handed to the
        // loader.
        customModel = LanternModel.Load(mount, player.gameObject.layer, modelHeight, samples,
            materials[0], variant);
        renderers = mount.GetComponentsInChildren<Renderer>(true);
        // A lighting failure is not fatal: the model stays mounted, and lightFailed keeps the
        // emitter reported as not ready.
        try { light = new LanternLight(mount, player == Player.m_localPlayer, player); lightFailed = false; }
        catch (Exception exception)
        {
            lightFailed = true;
            LanternPlugin.Instance.LoggerInfo("Lantern model mounted; lighting setup failed: " + exception);
        }
        LanternPlugin.Instance.LoggerInfo("Custom lantern visible: " + (held ? "off-hand on " :
            extension ? "optional attachment on " : "left bedroll strap on ") + player.name);
        // Clearing ready makes the next LateUpdate seed previousAnchor instead of reading the move
        // to the new mount as a huge velocity.
        motion.Reset(); ready = false;
    }

    /// <summary>
    /// Acts only when the left item's prefab is named "Lantern". If the game swaps in a new
    /// instance, the previously hidden one is restored before the new one is recorded and
    /// deactivated. It is called every frame in held mode, so a re-created instance is caught.
    /// </summary>
    private void HideNativeHand(VisEquipment vis)
    {
        if (!vis || !ObjectDB.instance) return;
        int hash = (int)LeftHash.GetValue(vis);
        var prefab = ObjectDB.instance.GetItemPrefab(hash);
        if (!prefab || prefab.name != "Lantern") return;
        var hand = LeftInstance.GetValue(vis) as GameObject;
        if (!hand) return;
        if (hand != nativeHand)
        {
            if (nativeHand) nativeHand.SetActive(nativeHandActive);
            nativeHand = hand; nativeHandActive = hand.activeSelf;
        }
        hand.SetActive(false);
    }

    /// <summary>
    /// Returns false as soon as any sample is deeper than 0.004 inside the pack envelope, checked
    /// in root space, or inside the roll envelope, checked in bedroll asset space. With no samples
    /// it returns true.
    /// </summary>
    private bool Clear(Quaternion rotation)
    {
        var pivot = mount.position; var scale = mount.lossyScale;
        var toRoot = root.worldToLocalMatrix;
        var toRoll = roll ? roll.worldToLocalMatrix : Matrix4x4.identity;
        foreach (var sample in samples)
        {
            // Uses the candidate rotation about the current pivot, not the mount's present
            // rotation, so candidates can be tested before any of them is applied.
            var world = pivot + rotation * Vector3.Scale(sample, scale);
            var local = toRoot.MultiplyPoint3x4(world);
            if (envelope != null && envelope.Depth(local.x, local.y, local.z) > 0.004f) return false;
            if (roll && rollEnvelope != null)
            {
                var beforeRoll = toRoll.MultiplyPoint3x4(world) + rollOrigin;
                if (rollEnvelope.Depth(beforeRoll.x, beforeRoll.y, beforeRoll.z) > 0.004f) return false;
            }
        }
        return true;
    }

    private void LateUpdate()
    {
        // A missing plugin or player, a failed VisualState or a missing pack each tear the rig
        // down rather than leaving a stale model.
        var lp = LanternPlugin.Instance; if (!lp || !player) { Release(); return; }
        try
        {
            bool visible;
            if (!lp.VisualState(player, out visible, true)) { Release(); return; }
            var pack = BackpackBridge.Root(player); if (!pack) { Release(); return; }
            // The cooldown check comes after the release checks, so a vanished pack is still
            // cleaned up while a retry is pending.
            if (Time.realtimeSinceStartup < nextRetry) return;
            bool held = lp.HeldFor(player);
            var attachment = held ? null : LanternAttachments.Resolve(player, pack);
            // Any change in variant, pack root, hold mode or attachment, or a height drift above
            // 0.001, forces a full rebuild.
            if (!mount || variant != LanternVariants.For(player) || root != pack ||
                heldMode != held || extension != attachment ||
                Mathf.Abs(modelHeight - lp.EffectiveHeight) > 0.001f) Build(pack, held, attachment);
            if (!mount) return;
            if (heldMode)
            {
                HideNativeHand(player.GetComponentInChildren<VisEquipment>());
                // Compensation is redone each frame because the root or hand scale can change
                // without triggering a rebuild.
                mount.localScale = LanternSizing.Compensate(root.lossyScale, mount.parent.lossyScale);
            }
            // Either follow an arbitrary dressing joint or preserve the strap
            // offset from the movable bedroll.
            mount.localPosition = extension ? Vector3.zero :
                strapAnchor + (heldMode ? lp.HandOffset.Value : lp.Offset.Value);
            // A zero delta, such as when paused, skips the physics, lighting and visibility
            // updates for this frame.
            float dt = Time.deltaTime; if (dt <= 0f) return;
            // A reset happens on the first frame, when a frame is longer than 0.25 s, or after a
            // jump of more than 2 units (sqrMagnitude above 4). previousAnchor is then the current
            // position, so velocity and acceleration start at zero. The step is capped at 0.02 s.
            if (!ready || dt > 0.25f || (mount.position - previousAnchor).sqrMagnitude > 4f)
            { motion.Reset(); acceleration = velocity = Vector3.zero; previousAnchor = mount.position; ready = true; dt = Mathf.Min(dt, 0.02f); }
            // Example: moving 0.01 in 0.02 s gives 0.5 units per second; the 0.001 floor keeps the
            // division finite.
            var instantVelocity = (mount.position - previousAnchor) / Mathf.Max(0.001f, dt);
            previousAnchor = mount.position;
            // Clamping to 18 stops a single jerky frame from kicking the pendulum.
            var instantAcceleration = Vector3.ClampMagnitude((instantVelocity - velocity) / Mathf.Max(0.001f, dt), 18f);
            velocity = instantVelocity;
            // The weight 1 - exp(-dt/τ) makes smoothing independent of frame rate. With dt 0.02
            // and τ 0.1 it is about 0.18; with τ 0 it becomes 1, which means no smoothing.
            acceleration = Vector3.Lerp(acceleration, instantAcceleration,
                1f - Mathf.Exp(-dt / lp.AccelerationSmoothing.Value));
            // Pendulum input is the smoothed acceleration scaled by Response, with gravity fixed
            // at 9.81.
            motion.Step(acceleration.x * lp.Response.Value,
                acceleration.y * lp.Response.Value,
                acceleration.z * lp.Response.Value,
                lp.Length.Value, lp.Mass.Value, lp.Drag.Value, dt, 9.81, lp.Limit.Value);
            // Follow the pack root's horizontal facing.
            var facing = Vector3.ProjectOnPlane(root.forward, Vector3.up);
            // A root facing straight up or down would have no horizontal heading, so world forward
            // is used instead.
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
            var headingRotation = Quaternion.LookRotation(facing.normalized, Vector3.up);
            var down = new Vector3((float)motion.X, (float)motion.Y, (float)motion.Z);
            // Turns model-down onto the pendulum direction, applied after the heading, so the
            // lantern hangs along the swing while facing the pack's way.
            var desiredRotation = Quaternion.FromToRotation(Vector3.down, down) * headingRotation;
            // Only back-mounted lanterns are tested. The search tilts about the horizontal right
            // axis in 3° steps up to 72°, which is 24 candidates. If none is clear, the current
            // rotation is kept. Contact then gives the pendulum the accepted direction, so it
            // stops pushing into the pack.
            if (!heldMode && !Clear(desiredRotation))
            {
                var right = Vector3.Cross(Vector3.up, facing.normalized).normalized;
                bool found = false;
                for (float angle = 3f; angle <= 72f; angle += 3f)
                {
                    var candidate = Quaternion.AngleAxis(angle, right) * desiredRotation;
                    if (Clear(candidate)) { desiredRotation = candidate; found = true; break; }
                }
                if (!found) desiredRotation = mount.rotation;
                var corrected = desiredRotation * Vector3.down;
                motion.Contact(corrected.x, corrected.y, corrected.z);
            }
            // Uses the same exponential weighting as the acceleration smoothing, but with
            // VisualSmoothing as the time constant.
            mount.rotation = Quaternion.Slerp(mount.rotation, desiredRotation,
                1f - Mathf.Exp(-dt / lp.VisualSmoothing.Value));
            // The first argument lights the lantern only when it is visible and shown on this
            // client; the second passes the raw visible flag.
            if (!lightFailed && light != null)
            try { light.Tick(visible && (player == Player.m_localPlayer || lp.OtherPlayers.Value), visible); }
            catch (Exception exception)
            {
                // Procedural lighting is optional; a model failure is not.
                lightFailed = true; light.Dispose(); light = null;
                lp.LoggerInfo("Lantern lighting disabled after error; model retained: " + exception);
            }
            bool showModel = player == Player.m_localPlayer || lp.OtherPlayers.Value;
            // Equality here means the recorded state disagrees with the wanted one, so renderers
            // are switched only on a change.
            if (visualsHidden == showModel)
            {
                foreach (var renderer in renderers)
                    if (renderer) renderer.enabled = showModel;
                visualsHidden = !showModel;
            }
            customModel.SetGlassOpacity(showModel ? lp.GlassOpacity.Value : 0f);
            // Opacity falls to zero while hidden, and litBefore records this frame's visible flag
            // for FeedbackVisible.
            customModel.SetLit(visible && showModel, showModel); litBefore = visible;
        }
        catch (Exception exception)
        { Release(); nextRetry = Time.realtimeSinceStartup + 10f; lp.LoggerInfo("Lantern visual error; retrying in 10 seconds: " + exception); }
    }

    /// <summary>
    /// Can be called repeatedly, since every step checks for null. It restores the native hand
    /// before clearing the references Build would overwrite.
    /// </summary>
    private void Release()
    {
        if (nativeHand) nativeHand.SetActive(nativeHandActive);
        nativeHand = null;
        if (light != null) light.Dispose();
        light = null; if (mount) Destroy(mount.gameObject);
        mount = null; root = null; visualsHidden = false; roll = null; extension = null; if (customModel != null) customModel.Dispose();
        customModel = null; samples.Clear(); envelope = rollEnvelope = null;
        ready = false; litBefore = false;
    }

    private void OnDestroy() => Release();
}
