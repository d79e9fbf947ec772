/*
 * Turns handshake findings into one-sentence player messages and packs handshake results into a
 * single delimited string for sending. Describe chooses a sentence per verdict and fills it from
 * the finding's revisions and versions, through small formatters with fallbacks for blank names
 * and absent values. The envelope encoder writes code, module id, text and manifest separated by
 * '|'. The decoder splits into at most four fields, so the trailing manifest text stays whole for
 * ModuleManifest.Decode.
 */
using System;
using System.Globalization;

namespace TelleTec.Modules.Net;

/// <summary>
/// Player-facing wording for a <see cref="ModuleHandshakeFinding"/> (MODULE-API.md §10.4.4).
/// </summary>
public static class ModuleHandshakeMessages
{
    public const string AnnounceMessage = "ZENRIRIX.ModuleHandshake.Announce.v1";
    public const string VerdictMessage = "ZENRIRIX.ModuleHandshake.Verdict.v1";
    public const string LogPrefix = "[ZENRIRIX.Handshake]";

    /// <summary>
    /// One readable sentence for <paramref name="finding"/>. Without a
    /// <paramref name="moduleDisplayName"/> the module id is used; <paramref name="localLabel"/> /
    /// <paramref name="remoteLabel"/> name the two sides however the caller wants.
    /// </summary>
    public static string Describe(ModuleHandshakeFinding finding, string moduleDisplayName,
        string localLabel, string remoteLabel)
    {
        localLabel = string.IsNullOrWhiteSpace(localLabel) ? "this side" : localLabel.Trim();
        remoteLabel = string.IsNullOrWhiteSpace(remoteLabel) ? "the other side" : remoteLabel.Trim();
        string name = ModuleDisplay(finding, moduleDisplayName);

        switch (finding.Verdict)
        {
            case ModuleHandshakeVerdict.ProtocolMismatch:
                // Example: local r2 with build 1.4 against remote r3 with no build reads "X
                // version mismatch: this side protocol r2 (v1.4), the other side protocol r3
                // (unknown build). Install the same version on both machines."
                return name + " version mismatch: " + localLabel + " " + Revision(finding.LocalRevision)
                    + " (" + Build(finding.LocalVersion) + "), " + remoteLabel + " "
                    + Revision(finding.RemoteRevision) + " (" + Build(finding.RemoteVersion)
                    + "). Install the same version on both machines.";

            case ModuleHandshakeVerdict.RemoteMissingModule:
                return name + " is installed for " + localLabel + " but not for " + remoteLabel
                    + ". " + remoteLabel + " will not see anything that system does.";

            case ModuleHandshakeVerdict.LocalMissingModule:
                return name + " is installed for " + remoteLabel + " but not for " + localLabel
                    + ". " + localLabel + " will not see anything that system does.";

            // Any verdict not listed above reads as a match.
            default:
                return name + " matches.";
        }
    }

    private static string ModuleDisplay(ModuleHandshakeFinding finding, string moduleDisplayName)
    {
        if (!string.IsNullOrWhiteSpace(moduleDisplayName))
        {
            return moduleDisplayName.Trim();
        }

        // A finding with no module id still gets a readable subject.
        return string.IsNullOrEmpty(finding.ModuleId) ? "A ZENRIRIX module" : finding.ModuleId;
    }

    private static string Revision(int revision)
    {
        // NoRevision marks a side that lacks the module, so it prints as "not installed" instead
        // of r-1.
        return revision == ModuleHandshake.NoRevision
            ? "not installed"
            : "protocol r" + revision.ToString(CultureInfo.InvariantCulture);
    }

    private static string Build(string version)
    {
        return string.IsNullOrWhiteSpace(version) ? "unknown build" : "v" + version;
    }
}

/// <summary>
/// The handshake envelope's wire format (MODULE-API.md §10.4.2): four <b>'|'</b>-separated
/// fields — status code, a module id, a text field, and an embedded
/// <see cref="ModuleManifest.Encode">manifest encoding</see> — decoded with a split limited to
/// four fields so the manifest's own characters pass through untouched.
/// </summary>
public static class ModuleHandshakeEnvelope
{
    /// <summary>Field count every envelope built here has: code | module id | text | manifest.</summary>
    public const int FieldCount = 4;

    /// <summary>Code meaning the match is accepted.</summary>
    public const int CodeOk = 0;

    /// <summary>Code meaning the verdict is fatal.</summary>
    public const int CodeReject = 1;

    /// <summary>
    /// Encodes an outgoing handshake envelope (MODULE-API.md §10.4.2). The module id and text are
    /// sanitized through <see cref="ModuleManifest.SanitizeField"/>; <paramref name="manifestEncoded"/>
    /// is appended as given (empty when null).
    /// </summary>
    public static string Encode(int code, string moduleId, string text, string manifestEncoded)
    {
        var builder = new System.Text.StringBuilder();
        // Invariant culture keeps the code parseable by TryDecode's invariant parse on any machine
        // locale.
        builder.Append(code.ToString(CultureInfo.InvariantCulture));
        builder.Append('|');
        builder.Append(ModuleManifest.SanitizeField(moduleId));
        builder.Append('|');
        builder.Append(ModuleManifest.SanitizeField(text));
        builder.Append('|');
        // The manifest goes last and unsanitized; because the decoder stops splitting after four
        // fields, any '|' inside it stays in the manifest.
        builder.Append(manifestEncoded ?? string.Empty);
        return builder.ToString();
    }

    /// <summary>
    /// Decodes an envelope (§10.4.3). False for an empty payload or a code that is not an integer.
    /// The module id and text are returned raw, so the caller must sanitize them before any log
    /// or chat; the manifest is not length-bounded here, so the caller applies its own budget.
    /// Missing trailing fields stay empty.
    /// </summary>
    public static bool TryDecode(string payload, out int code, out string moduleId, out string text,
        out ModuleManifest manifest)
    {
        // Every out value is set first, so a false return still leaves code at CodeOk and the rest
        // empty.
        code = CodeOk;
        moduleId = string.Empty;
        text = string.Empty;
        manifest = ModuleManifest.Empty;
        if (string.IsNullOrEmpty(payload))
        {
            return false;
        }

        // Example: 1|mod.a|Mismatch|x|y splits into 1, mod.a, Mismatch and x|y; a non-empty
        // payload always yields at least the first field.
        string[] fields = payload.Split('|', FieldCount, StringSplitOptions.None);
        if (!int.TryParse(fields[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out code))
        {
            // Restored so that both false returns leave code at CodeOk.
            code = CodeOk;
            return false;
        }

        // A payload of just 0 decodes as true, with an empty module id and text and
        // ModuleManifest.Empty.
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
