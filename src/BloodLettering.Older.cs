/*
 * Styles a TextMeshPro label as bold blood-red lettering with a top-to-bottom red gradient, a
 * small per-letter tilt and vertical offset applied before each render, and "|" drip children hung
 * under chosen letters. The seed makes the tilt, the offset, which letters drip and how long each
 * drip is come out the same for the same text. Drips are placed from the character layout at the
 * time Apply runs.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ZendeRen;

internal static class BloodLettering
{
    private static readonly Color32 FreshBlood = new(174, 25, 35, 255);
    private static readonly Color32 DarkBlood = new(92, 7, 14, 255);

    public static void Apply(TextMeshPro text, uint seed)
    {
        text.fontStyle = FontStyles.Bold;
        // A white base color keeps the gradient colors as given, since TextMeshPro multiplies them
        // by this color.
        text.color = Color.white;
        text.enableVertexGradient = true;
        text.colorGradient = new VertexGradient(FreshBlood, new Color32(135, 14, 25, 255), DarkBlood, new Color32(113, 9, 20, 255));
        // The handler runs on every mesh rebuild, so the tilt is reapplied whenever the text
        // regenerates.
        text.OnPreRenderText += info => TiltLetters(info, seed);
        text.ForceMeshUpdate();

        bool hadDrip = false;
        for (int index = 0; index < text.textInfo.characterCount; index++)
        {
            TMP_CharacterInfo letter = text.textInfo.characterInfo[index];
            if (!letter.isVisible)
                continue;

            // The first visible letter always drips; later letters drip only when (index + seed) %
            // 3 == 0, e.g. seed 1 gives indices 2, 5, 8.
            bool chosen = !hadDrip || (index + seed) % 3 == 0;
            if (!chosen)
                continue;

            AddDrip(text, letter, index, seed);
            hadDrip = true;
        }
    }

    private static void TiltLetters(TMP_TextInfo info, uint seed)
    {
        for (int index = 0; index < info.characterCount; index++)
        {
            TMP_CharacterInfo letter = info.characterInfo[index];
            if (!letter.isVisible)
                continue;

            Vector3[] vertices = info.meshInfo[letter.materialReferenceIndex].vertices;
            int first = letter.vertexIndex;
            // Vertices 0 and 2 are opposite corners of the quad, so their midpoint is the letter's
            // center.
            Vector3 pivot = (vertices[first] + vertices[first + 2]) * 0.5f;
            // Range −3.6° to 3.6°; index 0 with seed 0 gives (0 − 3) × 1.2 = −3.6°.
            float rotation = ((index + seed) % 7 - 3) * 1.2f;
            Quaternion tilt = Quaternion.Euler(0f, 0f, rotation);
            // Gives an offset between −0.006 and 0.006.
            float rise = ((index * 3 + seed) % 5 - 2) * 0.003f;
            for (int vertex = 0; vertex < 4; vertex++)
                vertices[first + vertex] = pivot + tilt * (vertices[first + vertex] - pivot) + Vector3.up * rise;
        }
    }

    private static void AddDrip(TextMeshPro lettering, TMP_CharacterInfo letter, int index, uint seed)
    {
        GameObject drip = new("Blood drip");
        drip.transform.SetParent(lettering.transform, false);
        // Range 0.35 to 0.90; index 1 with seed 0 gives 0.35 + 1 × 0.11 = 0.46.
        float length = 0.35f + ((index * 7 + seed) % 6) * 0.11f;
        Vector3 stemTop = Vector3.Lerp(letter.bottomLeft, letter.bottomRight, 0.42f);
        drip.transform.localPosition = stemTop + new Vector3(0f, -0.04f * length, -0.001f);
        drip.transform.localScale = new Vector3(0.23f, length, 1f);

        TextMeshPro stem = drip.AddComponent<TextMeshPro>();
        stem.font = lettering.font;
        stem.text = "|";
        stem.fontStyle = FontStyles.Bold;
        stem.alignment = TextAlignmentOptions.Center;
        stem.fontSize = 0.95f;
        stem.rectTransform.sizeDelta = new Vector2(0.2f, 0.16f);
        stem.color = Color.white;
        stem.enableVertexGradient = true;
        stem.colorGradient = new VertexGradient(FreshBlood, FreshBlood, DarkBlood, DarkBlood);
    }
}
