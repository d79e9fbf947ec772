/*
 * Maps loosely written object-kind strings onto canonical hyphenated constants and builds kind
 * predicates and display labels on that mapping. Every predicate and label goes through Normalize
 * first, so aliases, letter case, underscores and spaces all resolve to the same kind. Also
 * defines per-kind metadata classes and helpers that write them to JSON with JsonUtility and read
 * them back. The read helpers fall back to default values on blank or unparsable input instead of
 * throwing.
 */
using System;
using UnityEngine;

namespace TelviVia.Facility.Interior.Placement.Authored;

public static class AuthoredInteriorPlacementKinds
{
    public const string Mainframe = "mainframe";
    public const string CctvCamera = "cctv-camera";
    public const string CameraDeleted = "camera-deleted";
    public const string CameraDisabled = "camera-disabled";
    public const string BlacksiteContainer = "blacksite-container";
    public const string DeadDropBomb = "dead-drop-bomb";
    public const string Vault = "vault";
    public const string PestTrap = "pest-trap";
    public const string WasteIncinerator = "waste-incinerator";
    public const string CctvNote = "cctv-note";

    /// <summary>
    /// Null or whitespace input becomes "unknown". Unmatched input comes back in its cleaned form
    /// rather than as "unknown", e.g. "Foo Bar" returns "foo-bar".
    /// </summary>
    public static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "unknown";
        }

        // Lowercases and swaps underscores and spaces for hyphens before matching, so "
        // Shipping_Container " becomes "shipping-container" and then maps to BlacksiteContainer,
        // and "Dead Drop" becomes "dead-drop" and maps to DeadDropBomb.
        string normalized = value.Trim().ToLowerInvariant().Replace("_", "-").Replace(" ", "-");
        return normalized switch
        {
            "camera" or "cctv" or "cctvcamera" or CctvCamera => CctvCamera,
            CameraDeleted => CameraDeleted,
            CameraDisabled => CameraDisabled,
            "container" or "blacksite" or "blacksitecontainer" or "shipping-container" or BlacksiteContainer => BlacksiteContainer,
            "defuse" or "bomb" or DeadDropBomb or "dead-drop" or "deaddrop" or "dead-dropbomb" or "deaddrop-bomb" or "deaddropbomb" or "defusal" => DeadDropBomb,
            Mainframe => Mainframe,
            "mini-vault" or "minivault" or Vault => Vault,
            "pest" or "pestcontrol" or "pestcontroltrap" or "pest-control" => PestTrap,
            "incinerator" or "waste-disposal" or "wastedisposal" or "wasteincinerator" or WasteIncinerator => WasteIncinerator,
            "note" or "stickynote" or "sticky-note" or CctvNote or "cctvnote" or "cctv-sticky-note" => CctvNote,
            _ => normalized
        };
    }

    /// <summary>
    /// Returns true only for the blacksite container and dead-drop bomb kinds, including any of
    /// their aliases.
    /// </summary>
    public static bool CanForceTile(string objectKind)
    {
        string normalized = Normalize(objectKind);
        return string.Equals(normalized, BlacksiteContainer, StringComparison.OrdinalIgnoreCase) ||
               string.Equals(normalized, DeadDropBomb, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True only for CCTV sticky note kinds, e.g. "Sticky Note" normalizes to "sticky-note" and
    /// matches.
    /// </summary>
    public static bool IsShipScoped(string objectKind)
    {
        return string.Equals(Normalize(objectKind), CctvNote, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsCctvCamera(string objectKind)
    {
        return string.Equals(Normalize(objectKind), CctvCamera, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kinds without a label here, including camera-deleted and camera-disabled, show the caller's
    /// trimmed original text rather than the normalized form. Blank input shows "Unknown".
    /// </summary>
    public static string DisplayLabel(string objectKind)
    {
        return Normalize(objectKind) switch
        {
            Mainframe => "Mainframe",
            CctvCamera => "CCTV Camera",
            BlacksiteContainer => "Blacksite Container",
            DeadDropBomb => "Dead Drop Bomb",
            Vault => "Company Stash",
            PestTrap => "Pest Control Trap",
            WasteIncinerator => "Waste Incinerator",
            CctvNote => "CCTV Sticky Note",
            _ => string.IsNullOrWhiteSpace(objectKind) ? "Unknown" : objectKind.Trim()
        };
    }
}

[Serializable]
public sealed class BlacksiteContainerPlacementMetadata
{
    /// <summary>
    /// A metadata object created without any JSON reports a medium container.
    /// </summary>
    public string containerSize = "medium";
}

[Serializable]
public sealed class CctvCameraPlacementMetadata
{
    public string cameraLabel = "";
    public string source = "";
}

[Serializable]
public sealed class VaultPlacementMetadata
{
    public string assetName = "";
    public string displayName = "";
    /// <summary>
    /// Starts at -1 so an unset index differs from index 0.
    /// </summary>
    public int displayIndex = -1;
}

public static class AuthoredInteriorPlacementMetadata
{
    /// <summary>
    /// Normalizes the size before writing, so stored JSON only ever holds small, medium or large.
    /// </summary>
    public static string Container(string containerSize)
    {
        return JsonUtility.ToJson(new BlacksiteContainerPlacementMetadata
        {
            containerSize = NormalizeContainerSize(containerSize)
        });
    }

    public static string CctvCamera(string cameraLabel, string source)
    {
        return JsonUtility.ToJson(new CctvCameraPlacementMetadata
        {
            cameraLabel = cameraLabel ?? string.Empty,
            source = source ?? string.Empty
        });
    }

    public static string Vault(string assetName, string displayName, int displayIndex)
    {
        return JsonUtility.ToJson(new VaultPlacementMetadata
        {
            assetName = assetName ?? string.Empty,
            displayName = displayName ?? string.Empty,
            displayIndex = displayIndex
        });
    }

    /// <summary>
    /// Normalizes again after reading, because stored JSON may hold any string. A missing or
    /// unparsable value ends up as "medium".
    /// </summary>
    public static BlacksiteContainerPlacementMetadata ReadContainer(string json)
    {
        BlacksiteContainerPlacementMetadata metadata = Read(json, new BlacksiteContainerPlacementMetadata());
        metadata.containerSize = NormalizeContainerSize(metadata.containerSize);
        return metadata;
    }

    public static CctvCameraPlacementMetadata ReadCctvCamera(string json)
    {
        CctvCameraPlacementMetadata metadata = Read(json, new CctvCameraPlacementMetadata());
        // Turns any null strings into empty ones, so callers can use the fields without null
        // checks.
        metadata.cameraLabel ??= string.Empty;
        metadata.source ??= string.Empty;
        return metadata;
    }

    public static VaultPlacementMetadata ReadVault(string json)
    {
        VaultPlacementMetadata metadata = Read(json, new VaultPlacementMetadata());
        metadata.assetName ??= string.Empty;
        metadata.displayName ??= string.Empty;
        return metadata;
    }

    /// <summary>
    /// Case-insensitive aliases: "40FT" or "L" give "large", "10" or "s" give "small". Anything
    /// else, including "xl", gives "medium".
    /// </summary>
    public static string NormalizeContainerSize(string size)
    {
        if (string.IsNullOrWhiteSpace(size))
        {
            return "medium";
        }

        return size.Trim().ToLowerInvariant() switch
        {
            "small" or "10" or "10ft" or "s" => "small",
            "large" or "40" or "40ft" or "l" => "large",
            _ => "medium"
        };
    }

    /// <summary>
    /// Returns the supplied fallback when the input is blank, when parsing throws, or when parsing
    /// yields null. Each caller passes a fresh default instance, so a failure yields the class's
    /// field defaults.
    /// </summary>
    private static T Read<T>(string json, T fallback) where T : class
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return fallback;
        }

        try
        {
            return JsonUtility.FromJson<T>(json) ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }
}
