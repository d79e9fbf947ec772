/*
 * Builds contract-card attachments, each given the same list of stock visual paths.
 */
using System;
using System.Collections.Generic;

namespace TelviVia.Experience.UITheme;

public sealed class HudContractCardPrefabRenderer : HudPrefabRenderer
{
    private readonly string[] _stockVisualPaths;

    public HudContractCardPrefabRenderer(
        IHudPrefabSource source,
        IReadOnlyList<string> stockVisualPaths)
        : base("ContractCard", source)
    {
        // A null list throws. Otherwise the list is copied into a private array, so later changes
        // to the caller's list do not reach the attachments.
        if (stockVisualPaths == null) throw new ArgumentNullException(nameof(stockVisualPaths));
        _stockVisualPaths = new string[stockVisualPaths.Count];
        for (var i = 0; i < _stockVisualPaths.Length; i++) _stockVisualPaths[i] = stockVisualPaths[i];
    }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
    {
        return new HudContractCardPrefabAttachment(binding, _stockVisualPaths);
    }
}
