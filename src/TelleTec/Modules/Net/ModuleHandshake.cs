/*
 * Compares two module manifests and grades each module id as missing on one side or on a different
 * protocol revision. It turns those grades into user-facing sentences and a pipe-separated wire
 * string. Evaluate produces the sorted findings, and TryGetFatal reads only the first entry, so it
 * depends on Evaluate's ordering. Describe words one finding for either end using labels the
 * caller chooses. The envelope type packs a code, module id, text and encoded manifest, and
 * unpacks them with defaults for any missing fields.
 */
using System;
using System.Collections.Generic;

namespace TelleTec.Modules.Net;

/// One outcome of comparing the two sides' manifests.
public readonly struct ModuleHandshakeFinding
{
    /// <summary>
    /// The properties coalesce these because a default finding, such as TryGetFatal returns when
    /// nothing is fatal, has null fields.
    /// </summary>
    private readonly string _moduleId;
    private readonly string _localVersion;
    private readonly string _remoteVersion;

    /// What is wrong, and which side the fault is on.
    public readonly ModuleHandshakeVerdict Verdict;

    /// The local side's revision, or <see cref="ModuleHandshake.NoRevision"/> when it has none.
    public readonly int LocalRevision;

    /// The remote side's revision, or <see cref="ModuleHandshake.NoRevision"/> when it has none.
    public readonly int RemoteRevision;

    public string ModuleId => _moduleId ?? string.Empty;
    public string LocalVersion => _localVersion ?? string.Empty;
    public string RemoteVersion => _remoteVersion ?? string.Empty;

    /// True for the verdicts that should hard-reject. See <see cref="ModuleHandshakeVerdict.ProtocolMismatch"/>.
    public bool IsFatal => Verdict == ModuleHandshakeVerdict.ProtocolMismatch;

    public ModuleHandshakeFinding(
        string moduleId,
        ModuleHandshakeVerdict verdict,
        int localRevision,
        int remoteRevision,
        string localVersion,
        string remoteVersion)
    {
        // The id goes through ModuleManifest.NormalizeId, and the versions through the same
        // SanitizeField the envelope applies to its text fields.
        _moduleId = ModuleManifest.NormalizeId(moduleId);
        Verdict = verdict;
        LocalRevision = localRevision;
        RemoteRevision = remoteRevision;
        _localVersion = ModuleManifest.SanitizeField(localVersion);
        _remoteVersion = ModuleManifest.SanitizeField(remoteVersion);
    }
}

/// Pure comparison between two manifests. No networking, no Unity.
public static class ModuleHandshake
{
    /// A side with no revision.
    public const int NoRevision = -1;

    /// Pairs the two manifests by id and grades every pairing. Returned fatal-first then
    /// by id.
    public static IReadOnlyList<ModuleHandshakeFinding> Evaluate(ModuleManifest local, ModuleManifest remote)
    {
        // Null manifests are treated as empty, so a null remote against a local manifest with two
        // modules yields two RemoteMissingModule findings.
        local ??= ModuleManifest.Empty;
        remote ??= ModuleManifest.Empty;
        var findings = new List<ModuleHandshakeFinding>();

        // The first pass walks local entries. A module absent remotely gives RemoteMissingModule,
        // and one present with a different protocol revision gives ProtocolMismatch. Equal
        // revisions add nothing, so matching modules never appear in the result. Version strings
        // are not compared.
        for (var i = 0; i < local.Entries.Count; i++)
        {
            var localEntry = local.Entries[i];
            if (!remote.TryGet(localEntry.ModuleId, out var remoteEntry))
            {
                findings.Add(new ModuleHandshakeFinding(
                    localEntry.ModuleId,
                    ModuleHandshakeVerdict.RemoteMissingModule,
                    localEntry.ProtocolRevision,
                    NoRevision,
                    localEntry.Version,
                    remoteVersion: string.Empty));
                continue;
            }

            if (remoteEntry.ProtocolRevision != localEntry.ProtocolRevision)
            {
                findings.Add(new ModuleHandshakeFinding(
                    localEntry.ModuleId,
                    ModuleHandshakeVerdict.ProtocolMismatch,
                    localEntry.ProtocolRevision,
                    remoteEntry.ProtocolRevision,
                    localEntry.Version,
                    remoteEntry.Version));
            }
        }

        // The second pass only adds modules the local side lacks, because modules present on both
        // sides were already graded above.
        for (var i = 0; i < remote.Entries.Count; i++)
        {
            var remoteEntry = remote.Entries[i];
            if (!local.TryGet(remoteEntry.ModuleId, out _))
            {
                findings.Add(new ModuleHandshakeFinding(
                    remoteEntry.ModuleId,
                    ModuleHandshakeVerdict.LocalMissingModule,
                    NoRevision,
                    remoteEntry.ProtocolRevision,
                    localVersion: string.Empty,
                    remoteEntry.Version));
            }
        }

        // Highest verdict first, then by id, ordinally, so the same pair of mod sets always
        // reads the same way.
        findings.Sort((a, b) =>
        {
            // Comparing b to a sorts in descending order of the verdict's numeric value. Ties go
            // by id: two RemoteMissingModule findings for "b.mod" and "a.mod" come out as "a.mod",
            // "b.mod".
            var byVerdict = ((int)b.Verdict).CompareTo((int)a.Verdict);
            return byVerdict != 0 ? byVerdict : string.CompareOrdinal(a.ModuleId, b.ModuleId);
        });

        return findings;
    }

    /// True and fills <paramref name="fatal"/> when the comparison demands a hard reject.
    public static bool TryGetFatal(IReadOnlyList<ModuleHandshakeFinding>? findings, out ModuleHandshakeFinding fatal)
    {
        if (findings != null && findings.Count > 0)
        {
            // Only the first finding is checked, so this relies on the list being sorted
            // verdict-first, as Evaluate sorts it.
            var first = findings[0];
            if (first.IsFatal)
            {
                fatal = first;
                return true;
            }
        }

        // A null or empty list, or one whose first entry is not fatal, returns false with a
        // default finding.
        fatal = default;
        return false;
    }
}

/// The user-facing words for a <see cref="ModuleHandshakeFinding"/>.
public static class ModuleHandshakeMessages
{
    /// Message name of the host's announce.
    public const string AnnounceMessage = "ZENRIRIX.ModuleHandshake.Announce.v1";

    /// Message name of the verdict reply.
    public const string VerdictMessage = "ZENRIRIX.ModuleHandshake.Verdict.v1";

    /// Log marker every handshake line carries.
    public const string LogPrefix = "[ZENRIRIX.Handshake]";

    /// A sentence fit for both the in-game chat line and the startup warning.
    /// <paramref name="localLabel"/> and <paramref name="remoteLabel"/> say whose end each
    /// number is on ("This client", "The host"); callers pick them.
    public static string Describe(
        ModuleHandshakeFinding finding,
        string? moduleDisplayName,
        string localLabel,
        string remoteLabel)
    {
        // Blank labels fall back to generic words. A blank display name falls back to the module
        // id, and then to a generic name.
        localLabel = string.IsNullOrWhiteSpace(localLabel) ? "this side" : localLabel.Trim();
        remoteLabel = string.IsNullOrWhiteSpace(remoteLabel) ? "the other side" : remoteLabel.Trim();
        var displayName = string.IsNullOrWhiteSpace(moduleDisplayName)
            ? (finding.ModuleId.Length > 0 ? finding.ModuleId : "A ZENRIRIX module")
            : moduleDisplayName.Trim();

        switch (finding.Verdict)
        {
            // Example: local revision 3 with build "1.2", remote revision 2 with an empty build,
            // and labels "This client" and "The host" give "X version mismatch: This client
            // protocol r3 (v1.2), The host protocol r2 (unknown build). Install the same version
            // on both machines."
            case ModuleHandshakeVerdict.ProtocolMismatch:
                return $"{displayName} version mismatch: "
                    + $"{localLabel} {Revision(finding.LocalRevision)} ({Build(finding.LocalVersion)}), "
                    + $"{remoteLabel} {Revision(finding.RemoteRevision)} ({Build(finding.RemoteVersion)}). "
                    + "Install the same version on both machines.";

            case ModuleHandshakeVerdict.RemoteMissingModule:
                return $"{displayName} is installed for {localLabel} but not for {remoteLabel}. "
                    + $"{remoteLabel} will not see anything that system does.";

            // Mirror of the RemoteMissingModule case with the labels swapped, so the remote side
            // is named as the one that has the module.
            case ModuleHandshakeVerdict.LocalMissingModule:
                return $"{displayName} is installed for {remoteLabel} but not for {localLabel}. "
                    + $"{localLabel} will not see anything that system does.";

            // Any other verdict value is described as a match.
            default:
                return $"{displayName} matches.";
        }
    }

    private static string Revision(int revision)
    {
        // Invariant culture keeps the digits the same on every locale.
        return revision == ModuleHandshake.NoRevision
            ? "not installed"
            : $"protocol r{revision.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    }

    private static string Build(string? version)
    {
        return string.IsNullOrWhiteSpace(version) ? "unknown build" : $"v{version}";
    }
}

/// The wire format of the handshake messages.
public static class ModuleHandshakeEnvelope
{
    /// Fields: code, module id, text, encoded manifest. The manifest is the last field so its
    /// own separators pass through.
    public const int FieldCount = 4;
    /// <summary>
    /// TryDecode accepts any integer code, not only these two.
    /// </summary>
    public const int CodeOk = 0;
    public const int CodeReject = 1;

    public static string Encode(int code, string? moduleId, string? text, string manifestEncoded)
    {
        var builder = new System.Text.StringBuilder();
        // Example: Encode(1, "m", "t", "a|b") gives "1|m|t|a|b". Only the id and text go through
        // SanitizeField; the manifest is appended as is, and null becomes empty.
        builder.Append(code.ToString(System.Globalization.CultureInfo.InvariantCulture));
        builder.Append('|');
        builder.Append(ModuleManifest.SanitizeField(moduleId));
        builder.Append('|');
        builder.Append(ModuleManifest.SanitizeField(text));
        builder.Append('|');
        builder.Append(manifestEncoded ?? string.Empty);
        return builder.ToString();
    }

    public static bool TryDecode(string? payload, out int code, out string moduleId, out string text, out ModuleManifest manifest)
    {
        code = CodeOk;
        moduleId = string.Empty;
        text = string.Empty;
        manifest = ModuleManifest.Empty;
        if (string.IsNullOrEmpty(payload))
        {
            return false;
        }

        // Three splits, not a Split('|', StringSplitOptions.None) over everything: the manifest
        // is the last field and must pass through unsplit, because its own separator is the
        // same character.
        var fields = payload!.Split('|', FieldCount);
        if (!int.TryParse(
                fields[0].Trim(),
                System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture,
                out code))
        {
            // An unparsable code reports failure and resets code, leaving the id, text and
            // manifest at their defaults.
            code = CodeOk;
            return false;
        }

        // Missing trailing fields keep their defaults, so a bare "1" decodes as true with an empty
        // id, empty text and an empty manifest.
        if (fields.Length >= 2)
        {
            moduleId = fields[1];
        }

        if (fields.Length >= 3)
        {
            text = fields[2];
        }

        if (fields.Length >= 4)
        {
            manifest = ModuleManifest.Decode(fields[3]);
        }

        return true;
    }
}
