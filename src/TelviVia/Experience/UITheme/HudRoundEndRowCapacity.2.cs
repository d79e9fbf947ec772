/*
 * Works out how many crew rows the round report may build. It combines the round-report renderer's
 * own ceiling, the kind of owner holding that surface, and a list of third-party owners that opted
 * in. The result always lies between the four-row default and the fifty-row maximum.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// How many crew rows the round-report renderer can build structure for.
    /// </summary>
    /// <remarks>
    /// The read belongs to the surface: the renderer for <see cref="HudSurface.RoundReport"/>
    /// decides the row ceiling. A third-party owner's claim is honoured only when that owner
    /// declared a capacity through <see cref="DeclareOwner"/>; otherwise the vanilla four-row
    /// window applies.
    /// </remarks>
    public static class HudRoundEndRowCapacity
    {
        /// <summary>Vanilla four-tile anatomy.</summary>
        public const int Default = 4;

        /// <summary>The widest supported round report.</summary>
        public const int Max = 50;

        /// <summary>
        /// Acts as a case-insensitive set kept as a list; entries are only ever added, except that
        /// ResetForTests empties it.
        /// </summary>
        private static readonly List<string> DeclaredOwners = new List<string>(1);

        /// <summary>
        /// Declares that the given owner's round-report renderer builds for the wide report
        /// (<see cref="IHudRoundEndRowCapacity.MaxReportRows"/>). Blank ids are ignored; calling
        /// again is a no-op.
        /// </summary>
        /// <param name="ownerId">The declaring package's owner id.</param>
        public static void DeclareOwner(string ownerId)
        {
            // Blank or whitespace ids never join the list, so IsDeclared can never match them.
            if (string.IsNullOrWhiteSpace(ownerId)) return;

            // Linear duplicate check that ignores case, so "Pack" and "PACK" count as one owner.
            for (int i = 0; i < DeclaredOwners.Count; i++)
                if (string.Equals(DeclaredOwners[i], ownerId, StringComparison.OrdinalIgnoreCase))
                    return;

            DeclaredOwners.Add(ownerId);
        }

        /// <summary>
        /// The active capacity, clamped to <c>[&lt;see cref="Default"/>, <see cref="Max"/>]</c>.
        /// An absent renderer, one that does not implement the interface, an undeclared
        /// third-party owner and any value below <see cref="Default"/> resolve to
        /// <see cref="Default"/>; values above <see cref="Max"/> resolve to <see cref="Max"/>.
        /// </summary>
        public static int Current
        {
            get
            {
                // A renderer that does not implement the capacity interface becomes null here,
                // just like no renderer at all, and so yields Default before ownership is read.
                var renderer = HudThemePackages.RendererFor(HudSurface.RoundReport)
                    as IHudRoundEndRowCapacity;

                if (renderer is null)
                    return Default;

                // The own UI may use its renderer's ceiling; a third-party owner only when it
                // declared itself through DeclareOwner. Any other owner gets the vanilla window.
                HudSurfaceOwner boundaryOwner = HudSurfaceOwnership.OwnerOf(HudSurface.RoundReport);
                if (boundaryOwner.Kind == HudSurfaceOwnerKind.ZenririxUi)
                {
                    // The own renderer's declared ceiling applies.
                }
                else if (boundaryOwner.Kind != HudSurfaceOwnerKind.ThirdParty)
                {
                    return Default;
                }
                else if (!IsDeclared(boundaryOwner.OwnerId))
                    return Default;

                // Clamps the renderer's ceiling: 2 gives 4, 12 stays 12 and 80 gives 50.
                int requested = renderer.MaxReportRows;
                if (requested < Default)
                    return Default;

                return requested > Max ? Max : requested;
            }
        }

        /// <summary>
        /// Clears the declared-owner set between tests. Not part of the public contract.
        /// </summary>
        public static void ResetForTests() => DeclaredOwners.Clear();

        /// <summary>
        /// Uses the same ignore-case comparison as DeclareOwner, so an owner id matches whatever
        /// case it was declared in.
        /// </summary>
        private static bool IsDeclared(string ownerId)
        {
            for (int i = 0; i < DeclaredOwners.Count; i++)
                if (string.Equals(DeclaredOwners[i], ownerId, StringComparison.OrdinalIgnoreCase))
                    return true;

            return false;
        }
    }
}
