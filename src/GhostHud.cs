/*
 * Shows one centred text prompt with a translucent backdrop for ghost mode and turns input
 * bindings into short labels. Show builds the overlay on first use or when the localized flag
 * changes, since the font depends on it, and otherwise only updates text, size and colours; empty
 * text hides it. Hide only deactivates the overlay, while Dispose destroys it and clears the
 * references so the next Show rebuilds.
 */
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ZendeRen;

internal sealed class GhostHud : System.IDisposable
{
    private GameObject overlay;
    private TextMeshProUGUI label;
    private Image backdrop;
    private bool russian;

    public void Show(string text, float scale, float opacity, bool localized)
    {
        if (string.IsNullOrEmpty(text))
        {
            Hide();
            return;
        }
        // Rebuilds when missing or when the language changed; if no font is available it returns
        // with nothing shown.
        if (!overlay || russian != localized)
        {
            Dispose();
            TMP_FontAsset font = WallText.FontFor(localized);
            if (!font) return;
            russian = localized;
            overlay = WallOverlay.Create("ZendeRen Ghost HUD");
            overlay.GetComponent<Canvas>().sortingOrder = 120;
            label = WallOverlay.AddLabel(overlay, font, "", new Vector2(.5f, .5f), new Vector2(0f, -64f),
                new Vector2(360f, 42f));
            backdrop = label.transform.parent.GetComponent<Image>();
        }
        overlay.SetActive(true);
        label.text = text;
        label.fontSize = 21f * scale;
        label.enableWordWrapping = false;
        Color32 color = WallOverlay.Selected;
        // Opacity scales alpha, e.g. 0.5 gives 127.
        color.a = (byte)(255f * opacity);
        label.color = color;
        backdrop.color = new Color(.025f, .045f, .038f, .78f * opacity);
        ((RectTransform)label.transform.parent).sizeDelta =
            label.GetPreferredValues(text) + new Vector2(38f, 15f);
    }

    public static string InteractLabel(PlayerControllerB player)
    {
        // Takes the first keyboard or mouse binding with a readable name; with no actions or no
        // such binding it returns "E".
        if (player.playerActions != null)
        {
            PlayerActions.MovementActions actions = player.playerActions.Movement;
            foreach (InputBinding binding in actions.Interact.bindings)
            {
                string path = binding.effectivePath;
                if (string.IsNullOrEmpty(path) || (!path.StartsWith("<Keyboard>/", System.StringComparison.Ordinal) &&
                    !path.StartsWith("<Mouse>/", System.StringComparison.Ordinal))) continue;
                string readable = InputControlPath.ToHumanReadableString(path);
                if (!string.IsNullOrWhiteSpace(readable)) return readable;
            }
        }
        return "E";
    }

    /// <summary>
    /// Case-insensitive: MouseLeft becomes LMB, MouseRight becomes RMB, anything else is returned
    /// unchanged.
    /// </summary>
    public static string BindingLabel(string key) =>
        string.Equals(key, "MouseLeft", System.StringComparison.OrdinalIgnoreCase) ? "LMB" :
        string.Equals(key, "MouseRight", System.StringComparison.OrdinalIgnoreCase) ? "RMB" : key;

    public void Hide() { if (overlay) overlay.SetActive(false); }

    public void Dispose()
    {
        if (overlay) Object.Destroy(overlay);
        // References are cleared so Show rebuilds next time and a second Dispose does nothing.
        overlay = null;
        label = null;
        backdrop = null;
    }
}
