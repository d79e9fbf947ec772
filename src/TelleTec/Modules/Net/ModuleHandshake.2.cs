/*
 * Compares the modules one machine has installed against the list another machine reports,
 * producing per-module findings a join can act on. Evaluate walks the local manifest for modules
 * missing remotely or at a different protocol revision. It then walks the remote manifest for
 * modules missing locally and sorts the findings. TryGetFatal reads only the head of that sorted
 * list. Each finding stores normalized, sanitized strings and uses NoRevision for a side that
 * lacks the module.
 */
using System;
using System.Collections.Generic;

namespace TelleTec.Modules.Net;

/// <summary>
/// One per-module outcome of comparing two <see cref="ModuleManifest">manifests</see>. Carries
/// display-ready strings so a UI or log never re-reads the manifests.
/// </summary>
public readonly struct ModuleHandshakeFinding
{
    private readonly string _moduleId;
    private readonly string _localVersion;
    private readonly string _remoteVersion;

    public ModuleHandshakeFinding(string moduleId, ModuleHandshakeVerdict verdict,
        int localRevision, int remoteRevision, string localVersion, string remoteVersion)
    {
        // The id and versions are cleaned once here, so every consumer of the finding sees the
        // same strings.
        _moduleId = ModuleManifest.NormalizeId(moduleId);
        Verdict = verdict;
        LocalRevision = localRevision;
        RemoteRevision = remoteRevision;
        _localVersion = ModuleManifest.SanitizeField(localVersion);
        _remoteVersion = ModuleManifest.SanitizeField(remoteVersion);
    }

    /// <summary>The module these two sides disagree about, normalized.</summary>
    public string ModuleId => _moduleId ?? string.Empty;

    /// <summary>How the module differs between the two manifests.</summary>
    public readonly ModuleHandshakeVerdict Verdict;

    /// <summary>This side's revision, or <see cref="ModuleHandshake.NoRevision"/> when absent.</summary>
    public readonly int LocalRevision;

    /// <summary>The other side's revision, or <see cref="ModuleHandshake.NoRevision"/> when absent.</summary>
    public readonly int RemoteRevision;

    /// <summary>This side's build version; empty when absent.</summary>
    public string LocalVersion => _localVersion ?? string.Empty;

    /// <summary>The other side's build version; empty when absent.</summary>
    public string RemoteVersion => _remoteVersion ?? string.Empty;

    /// <summary>True for the one verdict that must refuse the join (§10.3.6).</summary>
    public bool IsFatal => Verdict == ModuleHandshakeVerdict.ProtocolMismatch;
}

/// <summary>
/// The pure comparison behind the cross-machine module handshake (MODULE-API.md §10.3–10.4):
/// two machines must agree on which ZENRIRIX modules are installed, at which protocol, before a
/// join proceeds. Everything here is deterministic data over externally-supplied
/// manifests — no file IO, no networking, no Unity access, no host state.
/// </summary>
public static class ModuleHandshake
{
    /// <summary>
    /// Sentinel <see cref="ModuleHandshakeFinding.LocalRevision"/> /
    /// <see cref="ModuleHandshakeFinding.RemoteRevision"/> value: this side does not install
    /// the module at all.
    /// </summary>
    public const int NoRevision = -1;

    /// <summary>
    /// Compares <paramref name="local"/> against <paramref name="remote"/> module by module.
    /// One finding per module that needs attention, sorted most-severe first (ties by module id, so
    /// the order is stable). Identical manifests yield an empty list.
    ///
    /// A module installed only on one side surfaces as a finding too: a second pass finds the
    /// remote entries the local manifest lacks.
    /// </summary>
    public static IReadOnlyList<ModuleHandshakeFinding> Evaluate(ModuleManifest local, ModuleManifest remote)
    {
        // A null manifest is treated as empty, so a side with nothing installed yields only
        // missing-module findings.
        local = local ?? ModuleManifest.Empty;
        remote = remote ?? ModuleManifest.Empty;

        var findings = new List<ModuleHandshakeFinding>();

        for (int i = 0; i < local.Entries.Count; i++)
        {
            // Here theirs is the local entry and yours is the matching remote entry.
            ModuleManifestEntry theirs = local.Entries[i];
            if (!remote.TryGet(theirs.ModuleId, out ModuleManifestEntry yours))
            {
                findings.Add(new ModuleHandshakeFinding(theirs.ModuleId, ModuleHandshakeVerdict.RemoteMissingModule,
                    theirs.ProtocolRevision, NoRevision, theirs.Version, string.Empty));
                continue;
            }

            // Only the protocol revision decides a mismatch; two sides at the same revision with
            // different build versions produce no finding.
            if (yours.ProtocolRevision != theirs.ProtocolRevision)
            {
                findings.Add(new ModuleHandshakeFinding(theirs.ModuleId, ModuleHandshakeVerdict.ProtocolMismatch,
                    theirs.ProtocolRevision, yours.ProtocolRevision, theirs.Version, yours.Version));
            }
        }

        for (int i = 0; i < remote.Entries.Count; i++)
        {
            ModuleManifestEntry theirs = remote.Entries[i];
            // Modules present on both sides were handled in the first pass, so this pass adds only
            // remote-only modules.
            if (!local.TryGet(theirs.ModuleId, out _))
            {
                findings.Add(new ModuleHandshakeFinding(theirs.ModuleId, ModuleHandshakeVerdict.LocalMissingModule,
                    NoRevision, theirs.ProtocolRevision, string.Empty, theirs.Version));
            }
        }

        findings.Sort((a, b) =>
        {
            // Higher verdict values come first, then ordinal module id. Example: local a at r2
            // against remote a at r3 plus b at r1 gives a ProtocolMismatch for a and a
            // LocalMissingModule for b, ordered by their verdict values.
            int bySeverity = ((int)b.Verdict).CompareTo((int)a.Verdict);
            return bySeverity != 0 ? bySeverity : string.CompareOrdinal(a.ModuleId, b.ModuleId);
        });

        return findings;
    }

    /// <summary>
    /// The single fatal finding, if the handshake must hard-reject (§10.3.6): because the list is
    /// severity-sorted, <b>the first finding carries the highest verdict</b> — so fatality is the
    /// first finding alone, never a scan for "any".
    /// </summary>
    public static bool TryGetFatal(IReadOnlyList<ModuleHandshakeFinding> findings, out ModuleHandshakeFinding fatal)
    {
        // Only index 0 is examined, so the answer depends on the list being in Evaluate's order; a
        // null or empty list has no fatal finding.
        if (findings != null && findings.Count > 0 && findings[0].IsFatal)
        {
            fatal = findings[0];
            return true;
        }

        // On false, fatal is a default finding whose ModuleId reads as empty.
        fatal = default;
        return false;
    }
}
