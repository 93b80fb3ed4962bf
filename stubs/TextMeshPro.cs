// Stand-in for TextMeshPro and Unity's TextCore (not the real ones): just enough for the plug-in to build and run outside the game.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine.TextCore
{
    public struct FaceInfo { public int pointSize; }
    public struct GlyphRect
    {
        public int x, y, width, height;
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }
    public class Glyph
    {
        public uint index;
        public GlyphRect glyphRect;
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum FontEngineError { Success = 0, Invalid_File = 2 }
    public enum GlyphRenderMode { SDFAA = 4169 }
    public enum GlyphPackingMode { BestShortSideFit = 0 }
    public static class FontEngine
    {
        static int pointSize;
        /// <summary>
        /// Always reports success without starting any font library, unlike Unity, which
        /// initializes its native font engine.
        /// </summary>
        public static FontEngineError InitializeFontEngine() => FontEngineError.Success;
        // A face is accepted when it starts with a TrueType or OpenType tag.
        public static FontEngineError LoadFontFace(byte[] sourceFontFile, int pointSize)
        {
            if (sourceFontFile == null || sourceFontFile.Length < 4) return FontEngineError.Invalid_File;
            uint tag = (uint)(sourceFontFile[0] << 24 | sourceFontFile[1] << 16 | sourceFontFile[2] << 8 | sourceFontFile[3]);
            if (tag != 0x00010000 && tag != 0x4F54544F) return FontEngineError.Invalid_File;
            FontEngine.pointSize = pointSize;
            return FontEngineError.Success;
        }
        public static FaceInfo GetFaceInfo() => new FaceInfo { pointSize = pointSize };
        // Places each glyph in a square cell of the atlas, left to right and top to bottom, taking cells from the free list.
        internal static bool TryAddGlyphsToTexture(List<uint> glyphIndexes, int padding, GlyphPackingMode packingMode, List<GlyphRect> freeGlyphRects,
            List<GlyphRect> usedGlyphRects, GlyphRenderMode renderMode, Texture2D texture, out Glyph[] glyphs)
        {
            glyphs = new Glyph[glyphIndexes.Count];
            // Only the positions are computed. freeGlyphRects, the packing mode and the render
            // mode are ignored, and no pixels are written to the texture, whereas Unity renders
            // each glyph into the atlas. For example, a pointSize of 90 with a padding of 5 gives
            // a cell of 100, so a 1024-wide texture fits 10 glyphs per row, and 25 glyphs need a
            // height of 300.
            int cell = pointSize + padding * 2, perRow = Math.Max(1, texture.width / cell);
            if ((glyphIndexes.Count + perRow - 1) / perRow * cell > texture.height) return false;
            for (int i = 0; i < glyphIndexes.Count; i++)
            {
                var rect = new GlyphRect(i % perRow * cell, i / perRow * cell, cell, cell);
                usedGlyphRects.Add(rect);
                glyphs[i] = new Glyph { index = glyphIndexes[i], glyphRect = rect };
            }
            return true;
        }
    }
}

namespace TMPro
{
    public enum AtlasPopulationMode { Static = 0, Dynamic = 1 }
    public enum TextAlignmentOptions { Center = 514 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }
    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        { this.topLeft = topLeft; this.topRight = topRight; this.bottomLeft = bottomLeft; this.bottomRight = bottomRight; }
    }
    public class TMP_FontAsset : ScriptableObject
    {
        public string version { get; private set; }
        public int atlasWidth { get; private set; }
        public int atlasHeight { get; private set; }
        public int atlasPadding { get; private set; }
        public GlyphRenderMode atlasRenderMode { get; private set; }
        public List<Glyph> glyphTable { get; private set; } = new List<Glyph>();
        public List<TMP_Character> characterTable { get; private set; } = new List<TMP_Character>();
        public AtlasPopulationMode atlasPopulationMode = AtlasPopulationMode.Dynamic;
        public FaceInfo faceInfo;
        public Texture2D[] atlasTextures;
        public Material material;
        public float normalStyle, boldStyle = 0.75f;
        public List<TMP_FontAsset> fallbackFontAssetTable;
        // Nothing in the stand-in looks characters up, so there are no lookup tables to rebuild.
        public void ReadFontAssetDefinition() { }
        public static TMP_FontAsset CreateFontAsset(Font font)
        {
            // Only a name and a material are set here, so atlasTextures stays null and faceInfo
            // and both tables stay empty. TextMeshPro instead also creates the atlas texture and
            // reads the face from the font.
            TMP_FontAsset asset = ScriptableObject.CreateInstance<TMP_FontAsset>();
            asset.name = font.name + " SDF";
            asset.material = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = font.name + " Material" };
            return asset;
        }
    }
    public class TMP_Character
    {
        public uint unicode;
        public TMP_FontAsset fontAsset;
        public Glyph glyph;
        public TMP_Character(uint unicode, TMP_FontAsset fontAsset, Glyph glyph) { this.unicode = unicode; this.fontAsset = fontAsset; this.glyph = glyph; }
    }
    public static class TMP_Settings
    {
        static TMP_FontAsset defaultFont;
        public static TMP_FontAsset defaultFontAsset => defaultFont ? defaultFont : defaultFont = TMP_FontAsset.CreateFontAsset(new Font { name = "LiberationSans" });
    }
    public struct TMP_CharacterInfo
    {
        public bool isVisible;
        public int materialReferenceIndex, vertexIndex;
        public Vector3 bottomLeft, bottomRight;
    }
    public struct TMP_MeshInfo { public Vector3[] vertices; }
    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = Array.Empty<TMP_CharacterInfo>();
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = Array.Empty<Vector3>() } };
    }
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text;
        public TMP_FontAsset font;
        public float fontSize = 36f, characterSpacing, outlineWidth;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment;
        public bool enableVertexGradient;
        public VertexGradient colorGradient;
        public Color32 outlineColor;
        public TMP_TextInfo textInfo { get; } = new TMP_TextInfo();
        public event Action<TMP_TextInfo> OnPreRenderText;
        // Lays the text out on one line, one quad per character, half the font size wide; spaces are not visible.
        public void ForceMeshUpdate()
        {
            string laid = text ?? "";
            float advance = fontSize * .5f;
            textInfo.characterCount = laid.Length;
            textInfo.characterInfo = new TMP_CharacterInfo[laid.Length];
            Vector3[] vertices = new Vector3[laid.Length * 4];
            for (int i = 0; i < laid.Length; i++)
            {
                float left = (i - laid.Length * .5f) * advance;
                vertices[i * 4] = new Vector3(left, 0f, 0f);
                vertices[i * 4 + 1] = new Vector3(left, fontSize, 0f);
                vertices[i * 4 + 2] = new Vector3(left + advance, fontSize, 0f);
                vertices[i * 4 + 3] = new Vector3(left + advance, 0f, 0f);
                textInfo.characterInfo[i] = new TMP_CharacterInfo
                {
                    isVisible = !char.IsWhiteSpace(laid[i]), vertexIndex = i * 4,
                    bottomLeft = vertices[i * 4], bottomRight = vertices[i * 4 + 3],
                };
            }
            textInfo.meshInfo[0].vertices = vertices;
            OnPreRenderText?.Invoke(textInfo);
        }
    }
    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : MonoBehaviour { public bool isFocused; }
}
