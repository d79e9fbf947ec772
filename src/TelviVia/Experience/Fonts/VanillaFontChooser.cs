/*
 * Picks which already-loaded font asset the HUD's texts should use, working only from plain value
 * descriptions of each candidate. The caller builds one VanillaFontCandidate per loaded asset and
 * calls ChooseHud3270Sdf, then swaps only on an index of zero or more. The out reason explains the
 * result either way. Selection filters on name, render mode and atlas, then ranks the survivors
 * with Outranks.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.Fonts;

/// <summary>
/// A font asset already loaded in the process: what it says about itself, independent of the manager,
/// Unity, and any particular asset class so the selection can be driven from host tests.
/// </summary>
internal readonly struct VanillaFontCandidate
{
	public VanillaFontCandidate( string name, string familyName, string renderMode,
		bool hasAtlas, bool coversProbe, bool isDynamic )
	{
		Name = name;
		FamilyName = familyName;
		RenderMode = renderMode;
		HasAtlas = hasAtlas;
		CoversProbe = coversProbe;
		IsDynamic = isDynamic;
	}

	/// <summary>The asset's own name.</summary>
	public string Name { get; }

	/// <summary>The asset's family name, when its source face lists one.</summary>
	public string FamilyName { get; }

	/// <summary>The distance-field render mode, by name, so this file needs no reference to the TMP atlas-type enum.</summary>
	public string RenderMode { get; }

	/// <summary>Whether the asset carries a glyph atlas at all. A distance-field asset without one cannot draw.</summary>
	public bool HasAtlas { get; }

	/// <summary>Whether the asset covers every probe character.</summary>
	public bool CoversProbe { get; }

	/// <summary>Whether the asset can still add glyphs at run time.</summary>
	public bool IsDynamic { get; }
}

// Pure half of the HUD font swap: given the candidates loaded right now, name the distance-field 3270
// asset the HUD's own texts should carry. No pick means no swap.
internal static class VanillaFontChooser
{
	/// <summary>The HUD's own character repertoire, which candidates are checked against.</summary>
	internal const string HudProbe = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789 ·$/%+-:()";

	// A fixed list of distance-field mode names; a name not in it is not distance-field.
	private static readonly string[] DistanceFieldModes =
		new[] { "SDF", "SDF8", "SDF16", "SDF32", "SDFAA", "SDFAA_HINTED" };

	/// <summary>
	/// A case-insensitive exact match against the list; null or empty is never distance-field. For
	/// example, "sdfaa" matches, while "SDF64" does not because it is not in the list.
	/// </summary>
	internal static bool IsDistanceField( string renderMode )
	{
		if( string.IsNullOrEmpty( renderMode ) )
			return false;
		for( int i = 0; i < DistanceFieldModes.Length; i++ )
		{
			if( string.Equals( renderMode, DistanceFieldModes[i], StringComparison.OrdinalIgnoreCase ) )
				return true;
		}
		return false;
	}

	// A match on either the asset's name or its family name.
	internal static bool Is3270Family( string name, string familyName )
	{
		return Contains3270( name ) || Contains3270( familyName );
	}

	private static bool Contains3270( string value )
	{
		// A case-insensitive substring test, so "Font3270" and "font3270-bold" both match.
		return !string.IsNullOrEmpty( value ) && value.IndexOf( "3270", StringComparison.OrdinalIgnoreCase ) >= 0;
	}

	/// <summary>
	/// Pick the index of the distance-field 3270 asset with an atlas whose glyphs the HUD's texts should
	/// render against, or -1 when there is none - in which case the caller must not swap at all.
	///
	/// Among assets that qualify, preference goes to one that covers the probe and then to one that is
	/// still dynamic; otherwise the earlier asset keeps its place. <paramref name="why"/> says what
	/// decided the outcome.
	/// </summary>
	internal static int ChooseHud3270Sdf( IReadOnlyList<VanillaFontCandidate> candidates, out string why )
	{
		if( candidates == null || candidates.Count == 0 )
		{
			why = "no font assets loaded";
			return -1;
		}

		// The counters only feed the reason text; each counts the candidates that passed the
		// filters up to that point.
		int best = -1;
		int named3270 = 0;
		int named3270DistanceField = 0;
		for( int i = 0; i < candidates.Count; i++ )
		{
			var candidate = candidates[i];

			// Only a 3270 asset that is distance-field and has an atlas can draw the HUD.
			if( !Is3270Family( candidate.Name, candidate.FamilyName ) )
				continue;
			named3270++;

			if( !IsDistanceField( candidate.RenderMode ) )
				continue;
			named3270DistanceField++;

			if( !candidate.HasAtlas )
				continue;

			// Outranks must be strictly better to replace best, so among equals the earliest index
			// wins. Example: A is 3270, distance-field, with an atlas, dynamic, and not covering
			// the probe; B is the same but covering and static. B wins on coverage. If both
			// covered the probe, A would keep its place as the dynamic one.
			if( best < 0 || Outranks( in candidate, candidates[best] ) )
				best = i;
		}

		// Nothing to swap unless there is a distance-field 3270 asset with an atlas; say why not.
		if( best < 0 )
		{
			// Example: two 3270 assets that are both distance-field and both lack an atlas give
			// "no 3270 asset with a distance-field atlas (2 of 2 3270 assets are distance-field,
			// none has an atlas)".
			why = named3270 == 0
				? "no 3270 font asset loaded"
				: named3270DistanceField == 0
					? "no 3270 asset with a distance-field atlas (" + named3270.ToString() + " 3270 assets, all bitmap)"
					: "no 3270 asset with a distance-field atlas (" + named3270DistanceField.ToString() +
						" of " + named3270.ToString() + " 3270 assets are distance-field, none has an atlas)";
			return -1;
		}

		// A pick that lacks probe glyphs is still returned; the reason only records the gap.
		why = candidates[best].CoversProbe ? "covers probe" : "SDF but missing probe glyphs";
		return best;
	}
	static bool Outranks( in VanillaFontCandidate challenger, in VanillaFontCandidate holder )
	{
		// Coverage decides first. Being dynamic breaks the tie only when the challenger is dynamic
		// and the holder is not; every other case keeps the holder.
		if( challenger.CoversProbe != holder.CoversProbe )
			return challenger.CoversProbe;
		return challenger.IsDynamic && !holder.IsDynamic;
	}
}
