/*
 * Restyles a TextMeshPro label as blood lettering. It sets a dark outline and a red vertex
 * gradient, tilts, raises and stretches each letter on every pre-render, and adds child drip
 * objects under some letters. All variation comes from the letter index and a caller's seed, so
 * the same text and seed always look the same.
 */
using UnityEngine;
using TMPro;

namespace ZendeRen;

// Rough hand-lettered blood: each letter is tilted and jittered, and short
// drips trail under the stroke.
internal static class BloodLettering
{
    private static readonly Color32 FreshBlood = new(112, 12, 21, 255);
    private static readonly Color32 DarkBlood = new(58, 4, 10, 255);

    public static void Apply(TextMeshPro text, uint seed)
    {
        text.fontStyle = FontStyles.Normal;
        text.color = Color.white;
        text.outlineColor = new Color32(15, 1, 3, 255);
        text.outlineWidth = .12f;
        text.characterSpacing = 2;
        text.enableVertexGradient = true;
        text.colorGradient = new VertexGradient(
            FreshBlood, new Color32(84, 7, 16, 255), DarkBlood, new Color32(43, 2, 7, 255));
        // The tilt hooks OnPreRenderText, so it is reapplied whenever TMP rebuilds the mesh.
        // ForceMeshUpdate then fills textInfo for the drip loop below.
        text.OnPreRenderText += info => TiltLetters(info, seed);
        text.ForceMeshUpdate();

        bool firstDripAdded = false;
        for (int i = 0; i < text.textInfo.characterCount; i++)
        {
            TMP_CharacterInfo letter = text.textInfo.characterInfo[i];
            if (!letter.isVisible) continue;
            // The first visible letter always carries a drip; after it, only
            // the letters picked by the seed do.
            if (firstDripAdded && (i + seed) % 4 != 0) continue;
            AddDrip(text, letter, i, seed);
            firstDripAdded = true;
        }
    }

    // A hand-written stroke leans a few degrees and wobbles with the grip.
    private static void TiltLetters(TMP_TextInfo info, uint seed)
    {
        for (int i = 0; i < info.characterCount; i++)
        {
            TMP_CharacterInfo letter = info.characterInfo[i];
            if (!letter.isVisible) continue;
            Vector3[] vertices = info.meshInfo[letter.materialReferenceIndex].vertices;
            int v = letter.vertexIndex;      // bottom-left, +2 = top-right
            Vector3 centre = (vertices[v] + vertices[v + 2]) * .5f;
            // Lean spans -3 to 3 steps of 1.55 degrees, rise spans ±0.012, and stretch runs from
            // 0.94 to 1.06. For i 0 and seed 5 this gives lean 3.1, rise -0.012 and stretch 1.04.
            float lean = ((i + seed) % 7 - 3) * 1.55f;
            Quaternion turn = Quaternion.Euler(0, 0, lean);
            float rise = ((i * 3 + seed) % 5 - 2) * .006f;
            float stretch = .94f + ((i * 5 + seed) % 7) * .02f;
            for (int corner = 0; corner < 4; corner++)
            {
                // Each corner is stretched horizontally about the letter centre, rotated, then
                // raised, so the whole quad turns about its own centre.
                Vector3 d = vertices[v + corner] - centre;
                d.x *= stretch;
                vertices[v + corner] = centre + turn * d + Vector3.up * rise;
            }
        }
    }

    /// <summary>
    /// Forms the drip from a bold "|" in the lettering's font, parented with its local coordinates
    /// kept. It is squashed to 0.23 wide and stretched to a length of 0.35 to 0.90. It starts 42
    /// percent of the way along the letter's bottom edge and is dropped by 0.04 of its length.
    /// </summary>
    private static void AddDrip(TextMeshPro lettering, TMP_CharacterInfo letter, int index, uint seed)
    {
        var drip = new GameObject("Blood drip");
        drip.transform.SetParent(lettering.transform, false);
        float length = .35f + ((index * 7 + seed) % 6) * .11f;
        Vector3 start = Vector3.Lerp(letter.bottomLeft, letter.bottomRight, .42f);
        drip.transform.localPosition = start
            + new Vector3(0, -.04f * length, -.001f);
        drip.transform.localScale = new Vector3(.23f, length, 1);
        TextMeshPro stroke = drip.AddComponent<TextMeshPro>();
        stroke.font = lettering.font;
        stroke.text = "|";
        stroke.fontStyle = FontStyles.Bold;
        stroke.alignment = TextAlignmentOptions.Center;
        stroke.fontSize = .95f;
        stroke.rectTransform.sizeDelta = new Vector2(.2f, .16f);
        stroke.color = Color.white;
        stroke.enableVertexGradient = true;
        stroke.colorGradient = new VertexGradient(FreshBlood, FreshBlood, DarkBlood, DarkBlood);
    }
}
