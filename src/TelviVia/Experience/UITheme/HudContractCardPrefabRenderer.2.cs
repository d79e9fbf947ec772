/*
 * Renderer for the "ContractCard" prefab. It copies the stock visual paths once in the
 * constructor, so later changes to the caller's list never reach the attachments, and it hands
 * that copy to every HudContractCardPrefabAttachment it creates.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelviVia.Experience.UITheme;

public sealed class HudContractCardPrefabRenderer : HudPrefabRenderer
{
    private readonly string[] _stockVisualPaths;

    public HudContractCardPrefabRenderer(IHudPrefabSource source, IReadOnlyList<string> stockVisualPaths) : base("ContractCard", source)
    {
        if (stockVisualPaths is null) throw new ArgumentNullException(nameof(stockVisualPaths));
        _stockVisualPaths = new string[stockVisualPaths.Count];
        for (int i = 0; i < _stockVisualPaths.Length; i++)
        {
            _stockVisualPaths[i] = stockVisualPaths[i];
        }
    }

    internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
    {
        return new HudContractCardPrefabAttachment(binding, _stockVisualPaths);
    }
}
