/*
 * Describes one monitor screen surface as an immutable record. It holds an id passed through
 * MonitorSurfaces.Normalize, the backing kind, whether its renderers can be swapped at runtime,
 * and an optional trimmed detail. ToString joins these for logs.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace TelleTec.Modules.Monitor
{
    /// <summary>
    /// Consumer-visible provenance for a monitor screen surface.
    ///
    /// <para>A terminal monitor is not a material owned by this module. It is a
    /// renderer slot in a renderer; the material assigned to that slot may belong
    /// to another owner. Consumers must treat this contract as the only description
    /// of ownership.</para>
    /// </summary>
    public readonly struct MonitorSurfaceInfo
    {
        /// <summary>
        /// Both backing fields stay null in a default-constructed struct, which skips the
        /// constructor, so the properties below map that null to an empty string.
        /// </summary>
        private readonly string _surfaceId;
        private readonly string _detail;

        /// <summary>Runtime- or authored-renderer slot identity.</summary>
        public readonly MonitorSurfaceBacking Backing;

        /// <summary>Renderer tree containing the surface can be replaced at runtime.</summary>
        public readonly bool RenderersAreVolatile;

        /// <summary>Normalized public monitor surface id.</summary>
        public string SurfaceId
        {
            get { return _surfaceId ?? string.Empty; }
        }

        /// <summary>Descriptive source without transferring material ownership.</summary>
        public string Detail
        {
            get { return _detail ?? string.Empty; }
        }

        /// <summary>Construct an immutable monitor provenance record.</summary>
        public MonitorSurfaceInfo(
            string surfaceId, MonitorSurfaceBacking backing, bool renderersAreVolatile = false, string detail = null
        )
        {
            _surfaceId = MonitorSurfaces.Normalize(surfaceId);
            Backing = backing;
            // A GeneralImprovements backing is always marked volatile, whatever the caller passed,
            // so a false here holds only for other backings.
            RenderersAreVolatile = renderersAreVolatile || backing == MonitorSurfaceBacking.GeneralImprovements;
            // Null or whitespace-only detail becomes empty, and ToString tests exactly that to
            // choose its shorter format.
            _detail = string.IsNullOrWhiteSpace(detail) ? string.Empty : detail.Trim();
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // With volatile renderers and detail "x" the output reads "<id> [<backing>, volatile]
            // x". Without detail, the trailing space and detail are dropped.
            if (Detail.Length > 0)
            {
                return string.Format(
                    "{0} [{1}{2}] {3}", SurfaceId, Backing,
                    RenderersAreVolatile ? ", volatile" : string.Empty, Detail
                );
            }

            return string.Format(
                "{0} [{1}{2}]", SurfaceId, Backing,
                RenderersAreVolatile ? ", volatile" : string.Empty
            );
        }
    }
}
