/*
 * Builds a static SDF TextMeshPro font asset from two embedded resources: a TTF face and a
 * tab-separated table mapping characters to glyph indexes. Get loads the face into FontEngine,
 * sets asset properties through reflection, and renders the listed glyphs into one Alpha8 atlas
 * with FontEngine's non-public packer. It then links each character to its rendered glyph. The
 * build runs at most once, and any failure destroys the partial asset, leaving Get returning null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace ZendeRen;

// Builds a TextMeshPro (SDF) asset from the bundled Tsap-Tsarap.ttf plus its
// embedded character-to-glyph table.
internal static class BundledBloodFont
{
    public const string Family = "Tsap-Tsarap";
    private const int AtlasSize = 2048;
    private const int PointSize = 72;
    private const int Padding = 9;
    private const string ManifestPrefix = "ZendeRen.";
    private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    private static TMP_FontAsset font;
    /// <summary>
    /// Set before the build starts, so a failed build is never retried.
    /// </summary>
    private static bool attempted;

    public static TMP_FontAsset Get()
    {
        // After the first call, this returns the stored result, which is null if that build
        // failed.
        if (font || attempted) return font;
        attempted = true;
        TMP_FontAsset asset = null;
        try
        {
            FontEngine.InitializeFontEngine();
            // GetFaceInfo below reads the face loaded here, so it must come after this call.
            FontEngineError loaded = FontEngine.LoadFontFace(ReadResource("Tsap-Tsarap.ttf"), PointSize);
            if (loaded != FontEngineError.Success)
                throw new InvalidOperationException("Cannot load the embedded font face: " + loaded);
            asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            // Setters are invoked by reflection, public or not; a missing property throws, and the
            // build falls back.
            Set(asset, "version", "1.1.0");
            Set(asset, "atlasWidth", AtlasSize);
            Set(asset, "atlasHeight", AtlasSize);
            Set(asset, "atlasPadding", Padding);
            Set(asset, "atlasRenderMode", GlyphRenderMode.SDFAA);
            Set(asset, "glyphTable", new List<Glyph>());
            Set(asset, "characterTable", new List<TMP_Character>());
            // Static population keeps TMP from adding glyphs at run time, so only characters in
            // the table render.
            asset.atlasPopulationMode = AtlasPopulationMode.Static;
            asset.faceInfo = FontEngine.GetFaceInfo();
            asset.name = "Tsap-Tsarap SDF";

            // The final argument makes the atlas linear; it holds one byte per texel and has no
            // mipmaps.
            var atlas = new Texture2D(AtlasSize, AtlasSize, TextureFormat.Alpha8, false, true);
            asset.atlasTextures = new[] { atlas };
            // Tries two TMP distance field shaders, then the default font asset's shader; if none
            // is found, the build stops.
            Shader shader = Shader.Find("TextMeshPro/Distance Field")
                ?? Shader.Find("TextMeshPro/Mobile/Distance Field");
            if (!shader && TMP_Settings.defaultFontAsset)
                shader = TMP_Settings.defaultFontAsset.material.shader;
            if (!shader) throw new InvalidOperationException("The TMP distance field shader is unavailable.");
            asset.material = new Material(shader);
            asset.material.mainTexture = atlas;
            asset.material.SetFloat("_TextureWidth", AtlasSize);
            asset.material.SetFloat("_TextureHeight", AtlasSize);
            asset.material.SetFloat("_GradientScale", 10);
            asset.material.SetFloat("_WeightNormal", asset.normalStyle);
            asset.material.SetFloat("_WeightBold", asset.boldStyle);

            var characters = new List<KeyValuePair<uint, uint>>();
            var glyphIndexes = new List<uint>();
            var usedGlyphs = new HashSet<uint>();
            using (var reader = new StringReader(Encoding.UTF8.GetString(ReadResource("Tsap-Tsarap.glyphs.tsv"))))
            {
                // Each non-empty line holds two unsigned integers, the character code and then the
                // glyph index. A malformed line throws and aborts the build.
                for (string line; (line = reader.ReadLine()) != null;)
                {
                    if (line.Length == 0) continue;
                    string[] columns = line.Split('\t');
                    uint cluster = uint.Parse(columns[0], CultureInfo.InvariantCulture);
                    uint glyph = uint.Parse(columns[1], CultureInfo.InvariantCulture);
                    characters.Add(new KeyValuePair<uint, uint>(cluster, glyph));
                    // Each glyph index is packed once, in the order first seen, even when several
                    // characters share a glyph.
                    if (usedGlyphs.Add(glyph)) glyphIndexes.Add(glyph);
                }
            }

            // TMP's own atlas generator is not reachable from a mod, so this
            // calls the engine's internal packer to render the glyphs into
            // the atlas.
            atlas.name = "Tsap-Tsarap Atlas";
            // 2048 × 2048 zero bytes, 4,194,304 in all, clear the whole atlas before packing.
            atlas.LoadRawTextureData(new byte[AtlasSize * AtlasSize]);
            atlas.Apply(false);
            atlas.filterMode = FilterMode.Bilinear;
            atlas.wrapMode = TextureWrapMode.Clamp;
            // The free list starts as one rectangle covering the atlas, and the used list starts
            // empty.
            var freeRectangles = new List<GlyphRect> { new GlyphRect(0, 0, AtlasSize - 1, AtlasSize - 1) };
            var usedRectangles = new List<GlyphRect>();
            MethodInfo pack = typeof(FontEngine).GetMethod("TryAddGlyphsToTexture",
                BindingFlags.NonPublic | BindingFlags.Static, null,
                new[] { typeof(List<uint>), typeof(int), typeof(GlyphPackingMode), typeof(List<GlyphRect>),
                    typeof(List<GlyphRect>), typeof(GlyphRenderMode), typeof(Texture2D), typeof(Glyph[]).MakeByRefType() }, null);
            if (pack == null) throw new MissingMethodException("Unity FontEngine atlas packer is unavailable.");
            // The last slot receives the packer's out Glyph array.
            object[] arguments = { glyphIndexes, Padding, GlyphPackingMode.BestShortSideFit,
                freeRectangles, usedRectangles, GlyphRenderMode.SDFAA, atlas, null };
            if (!(bool)pack.Invoke(null, arguments))
                throw new InvalidOperationException("The embedded font does not fit its atlas.");

            var renderedGlyphs = new Dictionary<uint, Glyph>();
            asset.glyphTable.Clear();
            asset.characterTable.Clear();
            foreach (Glyph glyph in (Glyph[])arguments[7])
            {
                // Reading stops at the first null slot in the returned array.
                if (glyph == null) break;
                renderedGlyphs[glyph.index] = glyph;
                asset.glyphTable.Add(glyph);
            }
            foreach (KeyValuePair<uint, uint> character in characters)
                asset.characterTable.Add(new TMP_Character(character.Key, asset, renderedGlyphs[character.Value]));
            // Rebuilds TMP's lookup tables from the filled glyph and character tables.
            asset.ReadFontAssetDefinition();
            asset.material.name = "Tsap-Tsarap Material";
            // These flags stop the asset, atlas and material from being unloaded as unused assets.
            asset.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            atlas.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            asset.material.hideFlags |= HideFlags.DontUnloadUnusedAsset;
            font = asset;
            Debug.Log("DeadButEmployed: loaded embedded Tsap-Tsarap (" + characters.Count + " characters).");
        }
        catch (Exception error)
        {
            // Destroys the partial atlas, material and asset; font is still null at this point.
            if (asset)
            {
                foreach (Texture2D texture in asset.atlasTextures ?? Array.Empty<Texture2D>())
                    if (texture) UnityEngine.Object.Destroy(texture);
                if (asset.material) UnityEngine.Object.Destroy(asset.material);
                UnityEngine.Object.Destroy(asset);
            }
            Debug.LogWarning("DeadButEmployed: cannot load embedded Tsap-Tsarap; using the fallback font. " + error);
        }
        return font;
    }

    /// <summary>
    /// Finds the property among public and non-public instance members and calls its setter, even a
    /// private one. A missing property or setter throws MissingMemberException.
    /// </summary>
    private static void Set(TMP_FontAsset asset, string property, object value)
    {
        MethodInfo setter = typeof(TMP_FontAsset).GetProperty(property, Instance)?.GetSetMethod(true);
        if (setter == null) throw new MissingMemberException("TMP_FontAsset." + property);
        setter.Invoke(asset, new[] { value });
    }

    /// <summary>
    /// Prefixes the name with the assembly's manifest prefix; a missing resource throws
    /// FileNotFoundException, which Get catches.
    /// </summary>
    private static byte[] ReadResource(string name)
    {
        using (Stream stream = typeof(BundledBloodFont).Assembly.GetManifestResourceStream(ManifestPrefix + name))
        {
            if (stream == null) throw new FileNotFoundException("Missing embedded font resource: " + name);
            using (var bytes = new MemoryStream())
            {
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}
