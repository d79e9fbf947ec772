/*
 * Keeps per-camera HDRP frame-setting overrides in layers and writes the winning value straight
 * into each camera's HDAdditionalCameraData. A static dictionary maps each camera to a
 * CameraState, in which role profiles (Unlit, UiCompositor, Feed) and CameraRenderLease holders
 * create FieldState records. Write picks lease over profile over the camera's own value, and hands
 * a field back and drops its record once nothing holds it. The first hold turns on custom
 * rendering if it was off, saving the camera's settings, which are restored once the role and all
 * fields are gone; the state itself is dropped when no role, field, lease or suppressed overlay
 * remains. Overlay leases change no settings, and a CameraRenderProfileOwner component on the
 * camera discards the state when it is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace TelviVia.ShipSystems.Rendering
{
    /// <summary>
    /// Handle for one hold on a camera: either a frame-setting override (IsOverlay false) or an
    /// overlay registration. Disposing it ends the hold through CameraRenderProfile.End; once
    /// IsActive is false, End does nothing and Revoke returns false.
    /// </summary>
    internal sealed class CameraRenderLease : System.IDisposable
    {
        internal CameraRenderLease(
            Camera camera,
            string effect,
            bool isOverlay,
            FrameSettingsField field,
            bool enabled)
        {
            Camera = camera;
            Effect = effect ?? string.Empty;
            IsOverlay = isOverlay;
            Field = field;
            Enabled = enabled;
            StartFrame = Time.frameCount;
            IsActive = true;
        }

        internal Camera Camera { get; }
        internal string Effect { get; }
        internal bool IsOverlay { get; }
        internal FrameSettingsField Field { get; }
        internal bool Enabled { get; }
        internal int StartFrame { get; }
        internal bool IsActive { get; private set; }
        internal bool IsRevoked { get; private set; }

        public void Dispose()
        {
            CameraRenderProfile.End(this);
        }

        /// <summary>
        /// Called on every path that ends a hold. IsRevoked is set here and never cleared.
        /// </summary>
        internal void MarkEnded(bool revoked)
        {
            IsActive = false;
            if (revoked)
            {
                IsRevoked = true;
            }
        }
    }

    internal static partial class CameraRenderProfile
    {
        /// <summary>
        /// Everything tracked for one camera. CustomHeld, OriginalCustomRendering, SavedSettings
        /// and SavedMask let RelaxCustomRendering undo EnsureCustomRendering, and ProfileEpoch
        /// tells EndProfile which fields the latest profile touched. Leases keeps live holds in
        /// start order, which NewestOverlay relies on.
        /// </summary>
        internal sealed class CameraState
        {
            internal Camera Camera;
            internal HDAdditionalCameraData Data;
            internal CameraRenderProfileOwner Owner;
            internal CameraRenderRole Role;
            internal bool CustomHeld;
            internal bool OriginalCustomRendering;
            internal FrameSettings SavedSettings;
            internal FrameSettingsOverrideMask SavedMask;
            internal int ProfileEpoch;
            /// <summary>
            /// Copy of the global _overlaySerial taken at the most recent TryBeginOverlay on this
            /// camera.
            /// </summary>
            internal int OverlayGeneration;
            internal readonly List<FieldState> Fields = new List<FieldState>(4);
            internal readonly List<CameraRenderLease> Leases = new List<CameraRenderLease>(2);
            /// <summary>
            /// Effect names whose overlay was revoked; TryBeginOverlay refuses these until
            /// ReleaseProfile clears the list.
            /// </summary>
            internal readonly List<string> SuppressedOverlays = new List<string>(1);
        }

        /// <summary>
        /// Layers for one frame setting: the camera's value and override bit when the field was
        /// first touched, the profile's value stamped with the epoch that set it, and a count of
        /// leases that all agree on LeaseEnabled. Write turns these into the value actually
        /// applied.
        /// </summary>
        internal sealed class FieldState
        {
            internal FrameSettingsField Field;
            internal bool OriginalEnabled;
            internal bool OriginalOverridden;
            internal bool HasProfile;
            internal bool ProfileEnabled;
            internal int ProfileEpoch;
            internal int LeaseCount;
            internal bool LeaseEnabled;
        }

        /// <summary>
        /// Settings the Unlit profile forces off; the UiCompositor list below starts with these
        /// same five and adds shadow, screen-space, decal, probe and other passes.
        /// </summary>
        private static readonly FrameSettingsField[] UnlitFields =
        {
            FrameSettingsField.Postprocess,
            FrameSettingsField.CustomPostProcess,
            FrameSettingsField.AfterPostprocess,
            FrameSettingsField.ExposureControl,
            FrameSettingsField.Volumetrics
        };

        private static readonly FrameSettingsField[] UiCompositorFields =
        {
            FrameSettingsField.Postprocess,
            FrameSettingsField.CustomPostProcess,
            FrameSettingsField.AfterPostprocess,
            FrameSettingsField.ExposureControl,
            FrameSettingsField.Volumetrics,
            FrameSettingsField.ShadowMaps,
            FrameSettingsField.ContactShadows,
            FrameSettingsField.ScreenSpaceShadows,
            FrameSettingsField.SSR,
            FrameSettingsField.SSAO,
            FrameSettingsField.SSGI,
            FrameSettingsField.Decals,
            FrameSettingsField.CustomPass,
            FrameSettingsField.MotionVectors,
            FrameSettingsField.EnableReflectionProbe,
            FrameSettingsField.EnablePlanarProbe,
            FrameSettingsField.SubsurfaceScattering,
            FrameSettingsField.Distortion,
            FrameSettingsField.Refraction
        };

        /// <summary>
        /// Same as the UiCompositor list minus ShadowMaps and SSAO, which ApplyFeedProfile sets
        /// from its arguments instead.
        /// </summary>
        private static readonly FrameSettingsField[] FeedStrippedFields =
        {
            FrameSettingsField.Postprocess,
            FrameSettingsField.CustomPostProcess,
            FrameSettingsField.AfterPostprocess,
            FrameSettingsField.ContactShadows,
            FrameSettingsField.ScreenSpaceShadows,
            FrameSettingsField.SSR,
            FrameSettingsField.SSGI,
            FrameSettingsField.Decals,
            FrameSettingsField.CustomPass,
            FrameSettingsField.MotionVectors,
            FrameSettingsField.EnableReflectionProbe,
            FrameSettingsField.EnablePlanarProbe,
            FrameSettingsField.ExposureControl,
            FrameSettingsField.Volumetrics,
            FrameSettingsField.SubsurfaceScattering,
            FrameSettingsField.Distortion,
            FrameSettingsField.Refraction
        };

        /// <summary>
        /// One entry per camera that still has a role, field record, lease or suppressed overlay;
        /// entries for destroyed cameras are swept by Prune when a new entry is created.
        /// </summary>
        private static readonly Dictionary<Camera, CameraState> States =
            new Dictionary<Camera, CameraState>();
        /// <summary>
        /// Reused scratch list, because Prune cannot remove keys from States while enumerating it.
        /// </summary>
        private static readonly List<Camera> PruneBuffer = new List<Camera>();
        /// <summary>
        /// Counter shared by all cameras, raised on each overlay start, so a caller can compare two
        /// OverlayGeneration readings to see whether an overlay began in between.
        /// </summary>
        private static int _overlaySerial;

        /// <summary>
        /// Sets the role to Unlit or UiCompositor and forces that list of settings off. Any other
        /// requested role, a camera without HDAdditionalCameraData, or a camera already in the Feed
        /// role returns false and changes nothing. Switching from one role to the other releases
        /// fields that only the old list held, through the epoch check in EndProfile.
        /// </summary>
        internal static bool ApplyProfile(Camera camera, CameraRenderRole role)
        {
            FrameSettingsField[] fields;
            if (role == CameraRenderRole.Unlit)
            {
                fields = UnlitFields;
            }
            else if (role == CameraRenderRole.UiCompositor)
            {
                fields = UiCompositorFields;
            }
            else
            {
                return false;
            }

            CameraState state = ResolveWithData(camera);
            if (state == null || state.Role == CameraRenderRole.Feed)
            {
                return false;
            }
            BeginProfile(state, role);
            for (int index = 0; index < fields.Length; index++)
            {
                SetProfileField(state, fields[index], false);
            }
            EndProfile(state);
            return true;
        }

        /// <summary>
        /// Puts the camera in the Feed role, replacing any current role. The role is set before
        /// leases are revoked, so the idle check in EndLease cannot drop the state mid-loop.
        /// Frame-setting leases end with IsRevoked set, while overlay leases are kept. Until
        /// ReleaseProfile runs, TryAcquireFrameSetting and ApplyProfile refuse this camera.
        /// </summary>
        internal static bool ApplyFeedProfile(
            Camera camera,
            bool shadowMaps,
            bool ambientOcclusion)
        {
            CameraState state = ResolveWithData(camera);
            if (state == null)
            {
                return false;
            }
            BeginProfile(state, CameraRenderRole.Feed);
            // Walks backwards because EndLease removes the lease from this list.
            for (int index = state.Leases.Count - 1; index >= 0; index--)
            {
                CameraRenderLease lease = state.Leases[index];
                if (!lease.IsOverlay)
                {
                    EndLease(state, lease, true);
                }
            }
            for (int index = 0; index < FeedStrippedFields.Length; index++)
            {
                SetProfileField(state, FeedStrippedFields[index], false);
            }
            // Example: shadowMaps true and ambientOcclusion false leave shadow maps forced on and
            // SSAO forced off, both overriding the camera's own values.
            SetProfileField(state, FrameSettingsField.ShadowMaps, shadowMaps);
            SetProfileField(state, FrameSettingsField.SSAO, ambientOcclusion);
            EndProfile(state);
            return true;
        }

        /// <summary>
        /// Drops the role and every profile hold, so each field goes back to its lease value if one
        /// is held, or else to the camera's own value. Overlay leases are ended without revoking
        /// and the suppressed list is cleared, even when no role was set, while frame-setting
        /// leases survive. The 'is null' test stops only on a true null reference; a destroyed
        /// camera, which compares equal to null with ==, still goes on to the lookup.
        /// </summary>
        internal static void ReleaseProfile(Camera camera)
        {
            CameraState state;
            if (camera is null || !States.TryGetValue(camera, out state))
            {
                return;
            }
            if (state.Role != CameraRenderRole.None)
            {
                state.ProfileEpoch++;
                state.Role = CameraRenderRole.None;
                // Backwards because Write removes a field's record from Fields once nothing holds
                // it.
                for (int index = state.Fields.Count - 1; index >= 0; index--)
                {
                    FieldState field = state.Fields[index];
                    if (field.HasProfile)
                    {
                        field.HasProfile = false;
                        Write(state, field);
                    }
                }
                RelaxCustomRendering(state);
            }
            for (int index = state.Leases.Count - 1; index >= 0; index--)
            {
                CameraRenderLease lease = state.Leases[index];
                if (lease.IsOverlay)
                {
                    EndLease(state, lease, false);
                }
            }
            state.SuppressedOverlays.Clear();
            RemoveIfIdle(state);
        }

        /// <summary>
        /// Returns None for a null or destroyed camera, or for one with no entry.
        /// </summary>
        internal static CameraRenderRole RoleOf(Camera camera)
        {
            CameraState state;
            return camera != null && States.TryGetValue(camera, out state)
                ? state.Role
                : CameraRenderRole.None;
        }

        internal static bool IsFeed(Camera camera)
        {
            return RoleOf(camera) == CameraRenderRole.Feed;
        }

        /// <summary>
        /// Adds a lease that forces one setting on or off above any profile. Leases on one field
        /// stack only when they agree: with SSR leased off once, a second off request raises
        /// LeaseCount to 2 and succeeds, while an on request returns false. The value falls back to
        /// the profile or the camera's own setting only after both off leases end. Fails for a null
        /// camera, a Feed camera, or one without HDAdditionalCameraData.
        /// </summary>
        internal static bool TryAcquireFrameSetting(
            Camera camera,
            FrameSettingsField field,
            bool enabled,
            string effect,
            out CameraRenderLease lease)
        {
            lease = null;
            if (camera == null || IsFeed(camera))
            {
                return false;
            }
            CameraState state = ResolveWithData(camera);
            if (state == null)
            {
                return false;
            }
            FieldState slot = FindField(state, field);
            if (slot != null && slot.LeaseCount > 0 && slot.LeaseEnabled != enabled)
            {
                return false;
            }
            // Fields are only added after EnsureCustomRendering has run, so an existing record
            // means custom rendering is already set up.
            if (slot == null)
            {
                EnsureCustomRendering(state);
                slot = AddField(state, field);
            }
            slot.LeaseCount++;
            slot.LeaseEnabled = enabled;
            Write(state, slot);
            lease = new CameraRenderLease(camera, effect, false, field, enabled);
            state.Leases.Add(lease);
            return true;
        }

        /// <summary>
        /// Records that the named effect is drawing on this camera without touching frame settings,
        /// so a camera without HDAdditionalCameraData is accepted and gets a state with null Data.
        /// A null effect is stored as an empty name. Returns false if that name was revoked on this
        /// camera and ReleaseProfile has not run since.
        /// </summary>
        internal static bool TryBeginOverlay(
            Camera camera,
            string effect,
            out CameraRenderLease lease)
        {
            lease = null;
            if (camera == null)
            {
                return false;
            }
            CameraState state;
            if (!States.TryGetValue(camera, out state))
            {
                state = Resolve(
                    camera,
                    camera.GetComponent<HDAdditionalCameraData>());
            }
            string name = effect ?? string.Empty;
            if (state.SuppressedOverlays.Contains(name))
            {
                RemoveIfIdle(state);
                return false;
            }
            // EndLease reads Field only for non-overlay leases, so the LitShaderMode and false
            // passed here change no setting.
            lease = new CameraRenderLease(
                camera,
                name,
                true,
                FrameSettingsField.LitShaderMode,
                false);
            state.Leases.Add(lease);
            state.OverlayGeneration = ++_overlaySerial;
            return true;
        }

        internal static int OverlayGeneration(Camera camera)
        {
            CameraState state;
            return camera != null && States.TryGetValue(camera, out state)
                ? state.OverlayGeneration
                : 0;
        }

        /// <summary>
        /// Scans from the end because Leases keeps start order, so the first active overlay found
        /// is the most recently begun one still held; returns null when there is none.
        /// </summary>
        internal static CameraRenderLease NewestOverlay(Camera camera)
        {
            CameraState state;
            if (camera == null || !States.TryGetValue(camera, out state))
            {
                return null;
            }
            for (int index = state.Leases.Count - 1; index >= 0; index--)
            {
                CameraRenderLease lease = state.Leases[index];
                if (lease.IsOverlay && lease.IsActive)
                {
                    return lease;
                }
            }
            return null;
        }

        /// <summary>
        /// Ends a lease and flags it revoked. Revoking an overlay also suppresses its effect name
        /// on that camera, so TryBeginOverlay refuses that name until ReleaseProfile runs. When the
        /// camera has no entry the lease is only marked. Returns true for any lease that was
        /// active, and false for null or an already ended lease.
        /// </summary>
        internal static bool Revoke(CameraRenderLease lease)
        {
            if (lease == null || !lease.IsActive)
            {
                return false;
            }
            CameraState state;
            if (!(lease.Camera is null) && States.TryGetValue(lease.Camera, out state))
            {
                if (lease.IsOverlay && !state.SuppressedOverlays.Contains(lease.Effect))
                {
                    state.SuppressedOverlays.Add(lease.Effect);
                }
                EndLease(state, lease, true);
                return true;
            }
            lease.MarkEnded(true);
            return true;
        }

        /// <summary>
        /// Normal end, reached through Dispose; a null or already ended lease is ignored, so a
        /// second Dispose does nothing.
        /// </summary>
        internal static void End(CameraRenderLease lease)
        {
            if (lease == null || !lease.IsActive)
            {
                return;
            }
            CameraState state;
            if (!(lease.Camera is null) && States.TryGetValue(lease.Camera, out state))
            {
                EndLease(state, lease, false);
            }
            else
            {
                lease.MarkEnded(false);
            }
        }

        /// <summary>
        /// Called from the owner component's OnDestroy. Marks all leases ended without revoking,
        /// then discards the state without writing any frame settings back or restoring custom
        /// rendering. The dictionary entry is removed only while it still points at this state.
        /// </summary>
        internal static void Forget(CameraRenderProfileOwner owner)
        {
            CameraState state = owner.State;
            owner.State = null;
            if (state == null)
            {
                return;
            }
            for (int index = 0; index < state.Leases.Count; index++)
            {
                state.Leases[index].MarkEnded(false);
            }
            state.Leases.Clear();
            state.Fields.Clear();
            state.Data = null;
            CameraState current;
            if (States.TryGetValue(state.Camera, out current)
                && ReferenceEquals(current, state))
            {
                States.Remove(state.Camera);
            }
        }

        /// <summary>
        /// Prefers the component cached in the state and otherwise looks it up. Returns null and
        /// creates nothing when the camera has no HDAdditionalCameraData, which is why profiles and
        /// frame-setting leases need that component and overlays do not.
        /// </summary>
        private static CameraState ResolveWithData(Camera camera)
        {
            if (camera == null)
            {
                return null;
            }
            HDAdditionalCameraData data;
            CameraState state;
            data = States.TryGetValue(camera, out state) && state.Data != null
                ? state.Data
                : camera.GetComponent<HDAdditionalCameraData>();
            return data == null ? null : Resolve(camera, data);
        }

        /// <summary>
        /// Gets or creates the camera's state. A state created without data by TryBeginOverlay
        /// picks up the component on a later call. A new state first triggers Prune, then links
        /// both ways with the camera's CameraRenderProfileOwner, which is added and hidden from the
        /// inspector if absent, so destroying the camera's object reaches Forget.
        /// </summary>
        private static CameraState Resolve(
            Camera camera,
            HDAdditionalCameraData data)
        {
            CameraState state;
            if (States.TryGetValue(camera, out state))
            {
                if (state.Data == null && data != null)
                {
                    state.Data = data;
                }
                return state;
            }
            Prune();
            state = new CameraState { Camera = camera, Data = data };
            CameraRenderProfileOwner owner =
                camera.GetComponent<CameraRenderProfileOwner>();
            if (owner == null)
            {
                owner = camera.gameObject
                    .AddComponent<CameraRenderProfileOwner>();
                owner.hideFlags = HideFlags.HideInInspector;
            }
            owner.State = state;
            state.Owner = owner;
            States[camera] = state;
            return state;
        }

        /// <summary>
        /// Removes entries whose camera has been destroyed (Unity's == null is true for them) and
        /// marks their leases ended, without touching any settings.
        /// </summary>
        private static void Prune()
        {
            PruneBuffer.Clear();
            foreach (KeyValuePair<Camera, CameraState> entry in States)
            {
                if (entry.Key == null)
                {
                    PruneBuffer.Add(entry.Key);
                }
            }
            for (int index = 0; index < PruneBuffer.Count; index++)
            {
                CameraState state;
                if (States.TryGetValue(PruneBuffer[index], out state))
                {
                    for (int lease = 0; lease < state.Leases.Count; lease++)
                    {
                        state.Leases[lease].MarkEnded(false);
                    }
                    States.Remove(PruneBuffer[index]);
                }
            }
            PruneBuffer.Clear();
        }

        /// <summary>
        /// Each call starts a new epoch. SetProfileField stamps fields with it, and EndProfile
        /// releases profile holds that still carry an older stamp. Example: after UiCompositor then
        /// Unlit, ShadowMaps keeps the old stamp, so EndProfile drops its profile hold and Write
        /// restores the camera's value unless a lease holds it.
        /// </summary>
        private static void BeginProfile(CameraState state, CameraRenderRole role)
        {
            EnsureCustomRendering(state);
            state.Role = role;
            state.ProfileEpoch++;
        }

        /// <summary>
        /// Does its work once per hold, guarded by CustomHeld, and only when HDAdditionalCameraData
        /// is present. If the camera already used custom rendering, nothing is saved or changed.
        /// Otherwise its custom settings and override mask are saved, the mask is cleared so only
        /// fields written here are overridden, and custom rendering is turned on.
        /// </summary>
        private static void EnsureCustomRendering(CameraState state)
        {
            HDAdditionalCameraData data = state.Data;
            if (state.CustomHeld || data == null)
            {
                return;
            }
            state.CustomHeld = true;
            state.OriginalCustomRendering = data.customRenderingSettings;
            if (state.OriginalCustomRendering)
            {
                return;
            }
            state.SavedSettings = data.renderingPathCustomFrameSettings;
            state.SavedMask = data.renderingPathCustomFrameSettingsOverrideMask;
            data.renderingPathCustomFrameSettingsOverrideMask = default;
            data.customRenderingSettings = true;
        }

        /// <summary>
        /// Undoes EnsureCustomRendering once nothing needs it: no role and no field still held by
        /// a profile or a lease. The camera's own frame settings, mask and custom flag come back.
        /// </summary>
        private static void RelaxCustomRendering(CameraState state)
        {
            if (!state.CustomHeld || state.Role != CameraRenderRole.None || state.Fields.Count > 0)
            {
                return;
            }
            state.CustomHeld = false;
            HDAdditionalCameraData data = state.Data;
            // A camera that had custom rendering on beforehand was never changed, so nothing is
            // put back.
            if (state.OriginalCustomRendering || data == null)
            {
                return;
            }
            data.renderingPathCustomFrameSettings = state.SavedSettings;
            data.renderingPathCustomFrameSettingsOverrideMask = state.SavedMask;
            data.customRenderingSettings = false;
        }

        /// <summary>
        /// Creates the record if needed and stamps it with the current epoch, marking it as part of
        /// the profile now being applied.
        /// </summary>
        private static void SetProfileField(
            CameraState state,
            FrameSettingsField field,
            bool enabled)
        {
            FieldState slot = FindField(state, field) ?? AddField(state, field);
            slot.HasProfile = true;
            slot.ProfileEnabled = enabled;
            slot.ProfileEpoch = state.ProfileEpoch;
            Write(state, slot);
        }

        private static void EndProfile(CameraState state)
        {
            // Backwards, because Write removes records that no longer have a lease or profile.
            for (int index = state.Fields.Count - 1; index >= 0; index--)
            {
                FieldState field = state.Fields[index];
                if (field.HasProfile && field.ProfileEpoch != state.ProfileEpoch)
                {
                    field.HasProfile = false;
                    Write(state, field);
                }
            }
        }

        /// <summary>
        /// Marks and removes the lease. For a frame-setting lease it also lowers its field's count
        /// and rewrites the field. Custom rendering and then the state itself are released if
        /// nothing else holds them. Overlay leases only affect the Leases list.
        /// </summary>
        private static void EndLease(
            CameraState state,
            CameraRenderLease lease,
            bool revoked)
        {
            lease.MarkEnded(revoked);
            state.Leases.Remove(lease);
            if (!lease.IsOverlay)
            {
                FieldState field = FindField(state, lease.Field);
                if (field != null && field.LeaseCount > 0)
                {
                    field.LeaseCount--;
                    Write(state, field);
                }
            }
            RelaxCustomRendering(state);
            RemoveIfIdle(state);
        }

        /// <summary>
        /// Any role, field record, lease or suppressed name keeps the state. The owner component
        /// stays on the camera with State cleared, and Resolve reuses it on the next call.
        /// </summary>
        private static void RemoveIfIdle(CameraState state)
        {
            if (state.Role != CameraRenderRole.None
                || state.Fields.Count > 0
                || state.Leases.Count > 0
                || state.SuppressedOverlays.Count > 0)
            {
                return;
            }
            CameraState current;
            if (States.TryGetValue(state.Camera, out current)
                && ReferenceEquals(current, state))
            {
                States.Remove(state.Camera);
            }
            if (state.Owner != null && ReferenceEquals(state.Owner.State, state))
            {
                state.Owner.State = null;
            }
        }

        private static FieldState FindField(CameraState state, FrameSettingsField field)
        {
            for (int index = 0; index < state.Fields.Count; index++)
            {
                if (state.Fields[index].Field == field)
                {
                    return state.Fields[index];
                }
            }
            return null;
        }

        /// <summary>
        /// Captures the camera's value and override bit at first touch, which Write later restores.
        /// Both are read from the component as it stands, after EnsureCustomRendering has already
        /// run.
        /// </summary>
        private static FieldState AddField(CameraState state, FrameSettingsField field)
        {
            HDAdditionalCameraData data = state.Data;
            FieldState slot = new FieldState
            {
                Field = field,
                OriginalEnabled = data != null && data.renderingPathCustomFrameSettings.IsEnabled(field),
                OriginalOverridden = data != null
                    && data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field]
            };
            state.Fields.Add(slot);
            return slot;
        }

        /// <summary>
        /// Picks the value to apply: any live lease wins, then the profile. Otherwise the originals
        /// are restored and the record is removed from Fields, which is why callers walking Fields
        /// go backwards. Example: SSR with the profile off and no lease gives enabled false and
        /// overridden true; once the profile goes, SSR gets back its original value and override
        /// bit.
        /// </summary>
        private static void Write(CameraState state, FieldState field)
        {
            bool enabled;
            bool overridden;
            if (field.LeaseCount > 0)
            {
                enabled = field.LeaseEnabled;
                overridden = true;
            }
            else if (field.HasProfile)
            {
                enabled = field.ProfileEnabled;
                overridden = true;
            }
            else
            {
                enabled = field.OriginalEnabled;
                overridden = field.OriginalOverridden;
                state.Fields.Remove(field);
            }
            HDAdditionalCameraData data = state.Data;
            // Without the component the record is still updated or removed, but nothing reaches
            // the camera.
            if (data == null)
            {
                return;
            }
            data.renderingPathCustomFrameSettings.SetEnabled(field.Field, enabled);
            data.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)field.Field] = overridden;
        }
    }

    /// <summary>
    /// Component that ties a state's lifetime to the camera's GameObject: OnDestroy hands it to
    /// Forget, which does nothing when State is null because no state is attached.
    /// </summary>
    [DisallowMultipleComponent]
    internal sealed class CameraRenderProfileOwner : MonoBehaviour
    {
        internal CameraRenderProfile.CameraState State;

        private void OnDestroy()
        {
            CameraRenderProfile.Forget(this);
        }
    }
}
