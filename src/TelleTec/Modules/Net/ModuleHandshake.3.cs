using System;
using System.Collections.Generic;

namespace TelleTec.Modules.Net;

/// <summary>One module's compatibility verdict against the host.</summary>
public readonly struct ModuleHandshakeFinding
{
    private readonly string _moduleId;
    private readonly string _localVersion;
    private readonly string _remoteVersion;

    public readonly ModuleHandshakeVerdict Verdict;
    public readonly int LocalRevision;
    public readonly int RemoteRevision;

    public string ModuleId => _moduleId ?? string.Empty;
    public string LocalVersion => _localVersion ?? string.Empty;
    public string RemoteVersion => _remoteVersion ?? string.Empty;

    /// <summary>True only for a protocol mismatch. A one-sided module is advisory (see
    /// <see cref="ModuleHandshakeVerdict"/>).</summary>
    public bool IsFatal => Verdict == ModuleHandshakeVerdict.ProtocolMismatch;

    public ModuleHandshakeFinding(
        string moduleId,
        ModuleHandshakeVerdict verdict,
        int localRevision,
        int remoteRevision,
        string localVersion,
        string remoteVersion)
    {
        _moduleId = ModuleManifest.NormalizeId(moduleId);
        Verdict = verdict;
        LocalRevision = localRevision;
        RemoteRevision = remoteRevision;
        _localVersion = ModuleManifest.SanitizeField(localVersion);
        _remoteVersion = ModuleManifest.SanitizeField(remoteVersion);
    }
}

/// <summary>
/// Pure comparison of two <see cref="ModuleManifest"/> documents.
///
/// Policy: a protocol-revision mismatch on a module both sides know is fatal, because frame
/// formats are mutually unintelligible. A module on only one side is advisory and is reported as
/// such. Version strings are informational and never gate the connection.
/// </summary>
public static class ModuleHandshake
{
    /// <summary>Sentinel for "this side did not advertise the module".</summary>
    public const int NoRevision = -1;

    public static IReadOnlyList<ModuleHandshakeFinding> Evaluate(ModuleManifest local, ModuleManifest remote)
    {
        local ??= ModuleManifest.Empty;
        remote ??= ModuleManifest.Empty;

        List<ModuleHandshakeFinding> findings = new();

        for (int i = 0; i < local.Entries.Count; i++)
        {
            ModuleManifestEntry mine = local.Entries[i];
            if (!remote.TryGet(mine.ModuleId, out ModuleManifestEntry theirs))
            {
                findings.Add(new ModuleHandshakeFinding(
                    mine.ModuleId, ModuleHandshakeVerdict.RemoteMissingModule,
                    mine.ProtocolRevision, NoRevision, mine.Version, string.Empty));
                continue;
            }

            if (theirs.ProtocolRevision != mine.ProtocolRevision)
            {
                findings.Add(new ModuleHandshakeFinding(
                    mine.ModuleId, ModuleHandshakeVerdict.ProtocolMismatch,
                    mine.ProtocolRevision, theirs.ProtocolRevision, mine.Version, theirs.Version));
            }
        }

        for (int i = 0; i < remote.Entries.Count; i++)
        {
            ModuleManifestEntry theirs = remote.Entries[i];
            if (!local.TryGet(theirs.ModuleId, out _))
            {
                findings.Add(new ModuleHandshakeFinding(
                    theirs.ModuleId, ModuleHandshakeVerdict.LocalMissingModule,
                    NoRevision, theirs.ProtocolRevision, string.Empty, theirs.Version));
            }
        }

        // Highest verdict first, then a stable order so logging is reproducible.
        findings.Sort(static (a, b) =>
        {
            int bySeverity = ((int)b.Verdict).CompareTo((int)a.Verdict);
            return bySeverity != 0 ? bySeverity : string.CompareOrdinal(a.ModuleId, b.ModuleId);
        });

        return findings;
    }

    /// <summary>First finding if it is fatal. Convenience for the handshake's kick decision.</summary>
    public static bool TryGetFatal(IReadOnlyList<ModuleHandshakeFinding> findings, out ModuleHandshakeFinding fatal)
    {
        if (findings != null && findings.Count > 0 && findings[0].IsFatal)
        {
            fatal = findings[0];
            return true;
        }

        fatal = default;
        return false;
    }
}
