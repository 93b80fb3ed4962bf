/*
 * Resolves a requested font family to a TextMeshPro asset and caches the result by name. A blank
 * request or the bundled family name gets the bundled font; any other name gets an installed OS
 * family, with a fixed chain of fallbacks. Each result gets a reading face and
 * WallText.FontFor(true) as glyph fallbacks.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace ZendeRen;

internal static class BloodFont
{
    static readonly Dictionary<string, TMP_FontAsset> fonts =
        new(StringComparer.OrdinalIgnoreCase);
    static HashSet<string> installed;

    // "Tsap-Tsarap" is shipped as an embedded TTF, compiled into TMP's SDF
    // asset format at run time. The family names are kept as fallbacks.
    public static TMP_FontAsset For(string requested)
    {
        requested = string.IsNullOrWhiteSpace(requested) ? BundledBloodFont.Family : requested.Trim();
        // Unity's null check drops cached assets that were destroyed, so a result stored as null
        // is resolved again.
        if (fonts.TryGetValue(requested, out TMP_FontAsset known) && known)
            return known;

        // Installed names are read once and must be set before any Create call, because Create
        // depends on this set.
        installed ??= new HashSet<string>(Font.GetOSInstalledFontNames(), StringComparer.OrdinalIgnoreCase);

        TMP_FontAsset reading = Create("Segoe Print") ?? Create("Comic Sans MS");
        TMP_FontAsset primary = string.Equals(requested, BundledBloodFont.Family, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(requested, "Tsap_tsarap", StringComparison.OrdinalIgnoreCase)
            ? BundledBloodFont.Get() : Create(requested);
        primary ??= BundledBloodFont.Get() ?? Create("Chiller") ?? reading ?? WallText.FontFor(true);
        if (primary && primary != WallText.FontFor(true))
        {
            // A fresh table on each resolution keeps repeated calls from stacking duplicate
            // fallbacks on a shared asset.
            primary.fallbackFontAssetTable = new List<TMP_FontAsset>();
            if (reading && reading != primary) primary.fallbackFontAssetTable.Add(reading);
            TMP_FontAsset serif = WallText.FontFor(true);
            if (serif && serif != primary) primary.fallbackFontAssetTable.Add(serif);
        }
        fonts[requested] = primary;
        return primary;
    }

    /// <summary>
    /// Builds a font only for OS-installed families, at 64 points, and caches it under a "font:"
    /// prefix in the same dictionary.
    /// </summary>
    static TMP_FontAsset Create(string family)
    {
        string key = "font:" + family;
        if (fonts.TryGetValue(key, out TMP_FontAsset known) && known) return known;
        if (!installed.Contains(family)) return null;
        Font os = Font.CreateDynamicFontFromOSFont(family, 64);
        TMP_FontAsset asset = os ? TMP_FontAsset.CreateFontAsset(os) : null;
        if (asset) fonts[key] = asset;
        return asset;
    }
}
