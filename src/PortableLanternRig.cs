/*
 * Drives the lantern shown on a portable pack: it finds the lamp in the pack's contents, keeps its
 * fuel clock running and draws a model and light for it. Refresh is handed the pack item, its
 * inventory and a commit callback. A non-null callback marks this client as owner, the only one
 * that burns fuel items, writes fuel data and saves contact settings. LateUpdate builds the mount
 * on one of three anchors when needed: stored ground contacts, an arm hinge, or the bedroll bone.
 * It ticks fuel about once a second and, while carried, swings the mount as a pendulum driven by
 * its own acceleration. OnDisable and OnDestroy flush fuel, pause the clock and tear the visuals
 * down, and Shutdown also unregisters from PortableLanterns.Active.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using OctoPack;

namespace OctoPack_addon_Lantern
{
    /// <summary>
    ///     A lantern added by a portable pack.
    /// </summary>
    [DefaultExecutionOrder(3200)]
    internal sealed class PortableLanternRig : MonoBehaviour
    {
        private ItemDrop.ItemData pack;
        private ItemDrop.ItemData lamp;
        private Inventory contents;
        /// <summary>
        /// Also the owner flag: ConsumeFuel, Flush and AdvanceFuel only write or remove items when
        /// this is set.
        /// </summary>
        private Action commit;
        /// <summary>
        /// Set by Refresh only when the pack sits under an ItemDrop. When set, the lamp is placed
        /// from these settings and the pendulum is skipped.
        /// </summary>
        private PortableContacts.GroundSettings ground;
        /// <summary>
        /// Stays true once set, so a non-owner sends at most one contact request per component.
        /// </summary>
        private bool contactRequested;
        private PortableFuelClock clock;
        private OctoPack_addon_LanternArm.ArmRig arm;
        private Transform mount;
        private Transform roll;
        private Transform attachment;
        private LanternModel model;
        private LanternLight light;
        private Vector3 strapAnchor;
        private Vector3 previousAnchor;
        private Vector3 velocity;
        private Vector3 acceleration;
        private readonly OctoPack.CharmPendulum motion = new OctoPack.CharmPendulum();
        /// <summary>
        /// -1 means there is no lamp. Otherwise it is the variant from LanternVariants.Of.
        /// </summary>
        private int kind = -1;
        /// <summary>
        /// The kind the current mount was built for. LateUpdate rebuilds when it differs from kind.
        /// </summary>
        private int builtKind = -1;
        private float height;
        private float nextFuel;
        private float nextCommit;
        /// <summary>
        /// Realtime before which LateUpdate does nothing after a build or tick threw.
        /// </summary>
        private float retry;
        private bool motionReady;
        private bool selectedArm;
        private bool wasOwner;
        /// <summary>
        /// Lets the disabled path in LateUpdate flush and pause only on the first frame after being
        /// enabled.
        /// </summary>
        private bool wasEnabled;
        private readonly System.Collections.Generic.List<Vector3> samples =
            new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// Created once in Awake, so AdvanceFuel passes the same delegate each tick instead of
        /// converting the method group again.
        /// </summary>
        private Func<bool> consume;
        internal int Kind
        {
            get
            {
                return kind;
            }
        }
        internal bool OnArm
        {
            get
            {
                // True only while the built mount counts as arm-mounted and the arm still exposes
                // an anchor. With ground contacts, builtArm comes from the stored settings rather
                // than the hinge.
                return builtArm && arm && arm.Anchor;
            }
        }
        private bool builtArm;
        internal Vector3 EmitterPosition
        {
            get
            {
                // The `is var` pattern always matches, so it only names the offset. The fallback
                // to the rig's own position is taken only when there is no mount.
                return mount && LanternVariants.EmitterOffset(kind, height) is var vector
                    ? mount.TransformPoint(vector)
                    : transform.position;
            }
        }
        internal bool AuraReady
        {
            get
            {
                // Requires a built, burning lamp of an aura variant with the plugin enabled. A
                // pack with a lamp that has no mount yet is not ready.
                return gameObject.activeInHierarchy && mount && model != null && light != null && clock != null &&
                       clock.Fuel.Burning && WispRules.IsAura(kind) && LanternPlugin.Instance &&
                       LanternPlugin.Instance.Enabled.Value;
            }
        }
        private void Awake()
        {
            consume = ConsumeFuel;
            // Registered for the component's whole life. Shutdown removes it.
            PortableLanterns.Active.Add(this);
        }
        internal void Refresh(ItemDrop.ItemData pack, Inventory contents, Action commit)
        {
            // Kept to detect whether a different lamp item was picked, which forces a new fuel
            // clock below.
            var previous = lamp;
            var owner = commit != null;
            this.pack = pack;
            this.contents = contents;
            this.commit = commit;
            lamp = null;
            selectedArm = false;
            // The first wanted item becomes the lamp, while any selected arm item sets
            // selectedArm. Later lamp items are ignored.
            foreach (var item in contents.GetAllItems())
            {
                if (lamp == null && LanternItems.Wanted(item))
                {
                    lamp = item;
                }

                if (OctoPack_addon_LanternArm.ArmItems.Selected(item))
                {
                    selectedArm = true;
                }
            }

            var oldContacts = ground;
            ground = null;
            // Contact settings apply only when the pack lies in the world as an ItemDrop. Carried
            // packs leave ground null.
            if (GetComponentInParent<ItemDrop>())
            {
                OctoPack.PortableContactShape[] shapes;
                // Readable only if the settings parse and the stored contact-shape payload also
                // decodes.
                var readable = PortableContacts.TryRead(pack, out ground) &&
                               pack.m_customData.TryGetValue("OctoPack.WorldContacts.v1", out var payload) &&
                               OctoPack.PortableContactProfile.TryDecode(payload, out shapes);
                // Recaptures from the contents when the stored data is unreadable, or when it
                // records a lamp that is now missing or of another variant. The owner saves and
                // commits the new settings. Others send a single request carrying the encoded
                // shape profile and settings.
                if (!readable || (ground.Lamp && (lamp == null || ground.Variant != LanternVariants.Of(lamp))))
                {
                    ground = PortableContacts.Capture(contents);
                    if (owner)
                    {
                        PortableContacts.Apply(pack, ground);
                        commit();
                    }
                    else if (!contactRequested)
                    {
                        contactRequested = true;
                        OctoPack.BackpackPlugin.RequestPortableContacts(
                            transform,
                            OctoPack.PortableContactProfile.Encode(PortableContacts.Build(ground)),
                            PortableContacts.Encode(ground));
                    }
                }

                // Ground settings that record no lamp hide it even if one is packed.
                if (!ground.Lamp)
                {
                    lamp = null;
                }
            }

            // Any change in contacts, including appearing or disappearing, is found by comparing
            // encodings. The model is cleared so the next LateUpdate rebuilds it at the new place.
            if ((oldContacts == null) != (ground == null) || (oldContacts != null && ground != null &&
                PortableContacts.Encode(oldContacts) != PortableContacts.Encode(ground)))
            {
                ClearModel();
            }

            var variant = lamp == null ? -1 : LanternVariants.Of(lamp);
            // A new clock is made from the lamp's stored fuel data when the lamp item, owner state
            // or variant changes. For example, a remote pack becoming owned gets a fresh clock
            // that may now consume items. The first tick runs at once and the first timed commit
            // comes 10 s later.
            if (!ReferenceEquals(previous, lamp) || clock == null || wasOwner != owner || variant != kind)
            {
                kind = variant;
                clock = lamp == null
                    ? null
                    : new PortableFuelClock(
                        lamp.m_customData.TryGetValue(LanternItems.Fuel, out var data) ? data : null,
                        kind);
                wasOwner = owner;
                nextFuel = Time.realtimeSinceStartup;
                nextCommit = Time.realtimeSinceStartup + 10f;
            }

            // The arm is looked up again here and on every LateUpdate, since arm selection and
            // contacts may have changed.
            arm = OctoPack_addon_LanternArm.Plugin.Portable(transform, selectedArm, ground);
            if (lamp == null)
            {
                ClearModel();
            }
        }
        private bool ConsumeFuel()
        {
            // Only the owner with a lamp may take fuel from the inventory.
            if (commit == null || contents == null || lamp == null)
            {
                return false;
            }

            var resource = LanternFuelRules.Resource(kind);
            if (resource == null)
            {
                return false;
            }

            // Takes one unit from the first stack of the variant's fuel resource and reports
            // whether RemoveItem succeeded. The clock calls this through consume.
            foreach (var item in contents.GetAllItems())
            {
                if (LanternItems.Is(item, resource) && item.m_stack > 0)
                {
                    return contents.RemoveItem(item, 1);
                }
            }

            return false;
        }
        internal void Flush()
        {
            // Non-owners never write fuel data, so this returns early for them and after Shutdown
            // has nulled commit.
            if (commit == null || lamp == null || clock == null)
            {
                return;
            }

            // Advances first so the saved state covers time up to now, then restarts the 10 s
            // periodic commit timer.
            AdvanceFuel();
            lamp.m_customData[LanternItems.Fuel] = clock.Fuel.Encode();
            nextCommit = Time.realtimeSinceStartup + 10f;
            commit();
        }
        private bool AdvanceFuel()
        {
            // The clock is given the current realtime, whether it may consume, and the consume
            // callback. LateUpdate treats a true result as a change that must be flushed at once.
            var extinguished = clock.Advance(Time.realtimeSinceStartup, commit != null, consume);
            if (commit != null)
            {
                lamp.m_customData[LanternItems.Fuel] = clock.Fuel.Encode();
            }

            return extinguished;
        }
        /// <summary>
        /// Always clears the previous mount first, so Build can be called again whenever its inputs
        /// change.
        /// </summary>
        private void Build(Transform hinge)
        {
            ClearModel();
            var settings = LanternPlugin.Instance;
            // Ground settings override the configured height. LateUpdate compares against the same
            // expression to detect height changes.
            height = ground?.LampHeight ?? settings.EffectiveHeight;
            attachment = hinge;
            // Unity's object-to-bool conversion: true when a live hinge was given. Ground settings
            // may override it below.
            builtArm = hinge;
            builtKind = kind;
            mount = new GameObject("OctoPack_PortableLanternMount").transform;
            mount.gameObject.layer = gameObject.layer;
            // Three placements: stored ground position under the pack itself, the arm hinge
            // origin, or a point on the bedroll bone.
            if (ground != null)
            {
                mount.SetParent(transform, false);
                strapAnchor = ground.LampPosition;
                builtArm = ground.Arm;
            }
            else if (hinge)
            {
                mount.SetParent(hinge, false);
                strapAnchor = Vector3.zero;
            }
            else
            {
                // Searches inactive children too. It uses the first transform named exactly
                // BedrollSwing.
                foreach (var transformComponent in GetComponentsInChildren<Transform>(true))
                {
                    if (transformComponent.name == "BedrollSwing")
                    {
                        roll = transformComponent;
                        break;
                    }
                }

                if (!roll)
                {
                    // Thrown inside LateUpdate's try, so a missing bone clears the visuals and
                    // retries after 10 s.
                    throw new InvalidOperationException("Portable backpack bedroll bone is missing.");
                }

                // Meshes, bone positions and the rear-surface helper are read by reflection from
                // the backpack assembly.
                var asset = BackpackBridge.Asset;
                var backpackAssembly = BackpackBridge.Assembly;
                var meshes = AccessTools
                    .Field(asset.GetType(), "Meshes")
                    .GetValue(asset) as System.Collections.Generic.List<Mesh>;
                var positions = (Vector3[])AccessTools
                    .Field(backpackAssembly.GetType("OctoPack.BackpackAsset"), "BonePositions")
                    .GetValue(null);
                const float CarrierX = -0.152512f;
                const float CarrierY = 0.095976f;
                var backSurface = (float)AccessTools
                    .Method(
                        backpackAssembly.GetType("OctoPack.KeepsakeRig"),
                        "RearSurface")
                    .Invoke(null, new object[] { meshes, CarrierX, CarrierY });
                // The anchor sits 2 mm in front of the rear surface found at the fixed carrier
                // X/Y, minus the third stored bone position.
                strapAnchor = new Vector3(CarrierX, CarrierY, backSurface - 0.002f) - positions[2];
                mount.SetParent(roll, false);
            }

            // Same rule LateUpdate reapplies each frame. Only the bedroll case adds the configured
            // offset.
            mount.localPosition = ground != null
                ? ground.LampPosition
                : hinge
                ? Vector3.zero
                : strapAnchor + settings.Offset.Value;
            // Forward flattened onto the horizontal plane. Below 0.1 horizontal length
            // (sqrMagnitude 0.01) it falls back to world forward, which avoids a degenerate
            // LookRotation.
            var behind = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
            if (ground != null)
            {
                mount.localRotation = Quaternion.identity;
            }
            else
            {
                mount.rotation = Quaternion.LookRotation(
                    behind.sqrMagnitude > 0.01f ? behind : Vector3.forward,
                    Vector3.up);
            }
            model = LanternModel.Load(
                mount,
                gameObject.layer,
                height,
                samples,
                BackpackBridge.Material(),
                kind);
            light = new LanternLight(mount, kind, builtArm, height);
            // The pendulum restarts from rest. motionReady false makes the first LateUpdate reseed
            // previousAnchor so no jump is read as velocity.
            motion.Reset();
            motionReady = false;
        }
        private void LateUpdate()
        {
            var settings = LanternPlugin.Instance;
            // When disabled or missing, the lantern saves and pauses fuel once, then removes
            // visuals and releases the arm every frame.
            if (!settings || !settings.Enabled.Value)
            {
                if (wasEnabled && clock != null)
                {
                    Flush();
                    clock.Pause();
                }

                wasEnabled = false;
                ClearModel();
                if (arm)
                {
                    arm.SetPortable(false, null);
                }

                return;
            }

            wasEnabled = true;
            try
            {
                arm = OctoPack_addon_LanternArm.Plugin.Portable(transform, selectedArm, ground);
                var hinge = arm ? arm.Anchor : null;
                // With no lamp or clock there is nothing to draw.
                if (lamp == null || clock == null)
                {
                    ClearModel();
                    return;
                }

                if (Time.realtimeSinceStartup < retry)
                {
                    return;
                }

                // Rebuilds on a missing mount, a height change, a different hinge (including the
                // arm being lost), or a variant change.
                if (!mount ||
                    height != (ground?.LampHeight ?? settings.EffectiveHeight) ||
                    !ReferenceEquals(attachment, hinge) ||
                    builtKind != kind)
                {
                    Build(hinge);
                }

                // Fuel ticks once a second. The owner flushes when the clock reports a change or
                // when 10 s have passed since the last commit.
                if (Time.realtimeSinceStartup >= nextFuel)
                {
                    nextFuel = Time.realtimeSinceStartup + 1f;
                    var changed = AdvanceFuel();
                    if (commit != null && (changed || Time.realtimeSinceStartup >= nextCommit))
                    {
                        Flush();
                    }
                }

                // Reapplied every frame so offset setting changes and contact changes take effect
                // without a rebuild.
                mount.localPosition = ground != null
                    ? ground.LampPosition
                    : attachment
                    ? Vector3.zero
                    : strapAnchor + settings.Offset.Value;
                if (ground != null)
                {
                    mount.localRotation = Quaternion.identity;
                }
                var dt = Time.deltaTime;
                // The swing runs only while carried and time has advanced. Ground lamps keep
                // identity rotation.
                if (ground == null && dt > 0f)
                {
                    // Reseeds on the first frame, after a hitch over 0.25 s, or after a jump over
                    // 2 m (sqrMagnitude 4). dt is clamped to 0.02 so the step after a reset stays
                    // small. Velocity then reads zero because previousAnchor equals the current
                    // position.
                    if (!motionReady || dt > 0.25f ||
                        (mount.position - previousAnchor).sqrMagnitude > 4f)
                    {
                        motion.Reset();
                        velocity = acceleration = Vector3.zero;
                        previousAnchor = mount.position;
                        motionReady = true;
                        dt = Mathf.Min(dt, 0.02f);
                    }

                    // The 0.001 floor keeps the division finite.
                    var rawVelocity = (mount.position - previousAnchor) / Mathf.Max(0.001f, dt);
                    previousAnchor = mount.position;
                    // Acceleration from differencing velocity is capped at 18 m/s² so single-frame
                    // spikes cannot fling the lamp.
                    var rawAcceleration = Vector3.ClampMagnitude(
                        (rawVelocity - velocity) / Mathf.Max(0.001f, dt),
                        18f);
                    velocity = rawVelocity;
                    // Frame-rate independent smoothing: with dt 0.02 and smoothing 0.1 the blend
                    // factor is 1 − e^−0.2 ≈ 0.18.
                    acceleration = Vector3.Lerp(
                        acceleration,
                        rawAcceleration,
                        1f - Mathf.Exp(-dt / settings.AccelerationSmoothing.Value));
                    // The smoothed acceleration, scaled by Response, drives the pendulum with
                    // standard gravity 9.81.
                    motion.Step(
                        acceleration.x * settings.Response.Value,
                        acceleration.y * settings.Response.Value,
                        acceleration.z * settings.Response.Value,
                        settings.Length.Value,
                        settings.Mass.Value,
                        settings.Drag.Value,
                        dt,
                        9.81,
                        settings.Limit.Value);
                    var backAligned = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                    var yawRotation = Quaternion.LookRotation(
                        backAligned.sqrMagnitude > 0.01f
                            ? backAligned
                            : Vector3.forward,
                        Vector3.up);
                    // The pendulum state is used as the weight direction. The mount's down axis is
                    // turned toward it after yawing to face behind the wearer, and the result is
                    // eased with the same exponential factor.
                    var weightDirection = new Vector3((float)motion.X, (float)motion.Y, (float)motion.Z);
                    mount.rotation = Quaternion.Slerp(
                        mount.rotation,
                        Quaternion.FromToRotation(Vector3.down, weightDirection) * yawRotation,
                        1f - Mathf.Exp(-dt / settings.VisualSmoothing.Value));
                }

                var burning = clock.Fuel.Burning;
                light.Tick(burning, burning);
                model.SetGlassOpacity(settings.GlassOpacity.Value);
                model.SetLit(burning, true);
            }
            catch (Exception error)
            {
                ClearModel();
                retry = Time.realtimeSinceStartup + 10f;
                settings.LoggerInfo("Portable lantern visual unavailable; packed items retained: " + error);
            }
        }
        private void ClearModel()
        {
            light?.Dispose();
            light = null;
            if (mount)
            {
                Destroy(mount.gameObject);
            }

            // roll and attachment are cleared too, so the next Build searches again and the hinge
            // comparison in LateUpdate forces a rebuild.
            mount = roll = attachment = null;
            model?.Dispose();
            model = null;
            samples.Clear();
            motionReady = false;
            // builtArm is reset so OnArm reports false while no mount exists.
            builtArm = false;
        }
        private void OnDisable()
        {
            // finally still pauses, clears and releases the arm even if Flush throws.
            try
            {
                Flush();
            }
            finally
            {
                clock?.Pause();
                ClearModel();
                if (arm)
                {
                    arm.SetPortable(false, null);
                }

                wasEnabled = false;
            }
        }
        internal void Shutdown()
        {
            ClearModel();
            // Unlike the disable path, the arm component is shut down and destroyed here, not just
            // released.
            if (arm != null)
            {
                arm.Shutdown();
                Destroy(arm);
                arm = null;
            }

            PortableLanterns.Active.Remove(this);
            // Nulling commit and lamp makes any later Flush or ConsumeFuel return early.
            commit = null;
            clock = null;
            contents = null;
            lamp = pack = null;
            ground = null;
        }
        private void OnDestroy()
        {
            // Flushes while references are still set, because Shutdown nulls them.
            Flush();
            Shutdown();
        }
    }
}
