/*
 * Wall messages: a ghost types a short text (WallWriting), the host cleans it (WallText) and
 * broadcasts it as a WorldEffect packet at the aimed wall point (WallMessages.Write), and every
 * peer draws it there as blood lettering in the configured font (WallMessages.Show). Messages stay
 * until the round is cleared, so a joining peer is sent all of them.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;

namespace ZendeRen
{
    internal static class WallText
    {
        private static TMP_FontAsset cyrillic;
        private static bool attempted;

        /// <summary>
        /// Russian text gets a face made once from an OS serif font that holds Cyrillic; English
        /// text, or a missing OS font, gets TMP's default font.
        /// </summary>
        public static TMP_FontAsset FontFor(bool localized)
        {
            if (localized && !attempted)
            {
                attempted = true;
                Font os = Font.CreateDynamicFontFromOSFont("Times New Roman", 64);
                cyrillic = os ? TMP_FontAsset.CreateFontAsset(os) : null;
            }
            return localized && cyrillic ? cyrillic : TMP_Settings.defaultFontAsset;
        }

        /// <summary>
        /// Drops control characters, folds each run of white space into one space and trims. Text
        /// that ends up empty or longer than Wire.TextLength is refused.
        /// </summary>
        public static bool TryNormalize(string text, out string normalized)
        {
            StringBuilder clean = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if (char.IsWhiteSpace(c))
                {
                    if (clean.Length > 0 && clean[clean.Length - 1] != ' ') clean.Append(' ');
                }
                else if (!char.IsControl(c))
                    clean.Append(c);
            }
            normalized = clean.ToString().Trim();
            return normalized.Length > 0 && normalized.Length <= Wire.TextLength;
        }
    }

    internal sealed class WallMessages(ModConfig config)
    {
        private readonly Dictionary<uint, KeyValuePair<Packet, TextMeshPro>> shown = new();
        private uint next;

        /// <summary>
        /// Host: the effect for a message written by sender on the hit surface, facing out of it.
        /// </summary>
        public Packet Write(ulong sender, uint round, RaycastHit hit, string text)
        {
            return new Packet { Type = Message.WorldEffect, Ability = Ability.Wall, Round = round, Number = ++next, Target = sender,
                Position = GhostWorld.PointOf(hit.point), Direction = GhostWorld.PointOf(hit.normal), Text = text };
        }

        /// <summary>
        /// Draws the message a hair off the wall; a repeated Number replaces the earlier one.
        /// </summary>
        public void Show(Packet effect)
        {
            Remove(effect.Number);
            Vector3 normal = GhostWorld.VectorOf(effect.Direction).normalized;
            GameObject wall = new GameObject("DeadButEmployed wall message");
            wall.transform.position = GhostWorld.VectorOf(effect.Position) + normal * 0.02f;
            wall.transform.rotation = Quaternion.LookRotation(-normal);
            TextMeshPro lettering = wall.AddComponent<TextMeshPro>();
            lettering.font = BloodFont.For(config.WallFont.Value);
            lettering.text = effect.Text;
            lettering.fontSize = 2f;
            lettering.alignment = TextAlignmentOptions.Center;
            BloodLettering.Apply(lettering, effect.Number);
            shown[effect.Number] = new KeyValuePair<Packet, TextMeshPro>(effect, lettering);
        }

        public IEnumerable<Packet> ActiveEffects()
        {
            foreach (KeyValuePair<Packet, TextMeshPro> message in shown.Values)
                yield return message.Key;
        }

        public void Clear()
        {
            foreach (uint number in new List<uint>(shown.Keys))
                Remove(number);
            next = 0u;
        }

        private void Remove(uint number)
        {
            if (!shown.TryGetValue(number, out KeyValuePair<Packet, TextMeshPro> message))
                return;
            if (message.Value)
                Object.Destroy(message.Value.gameObject);
            shown.Remove(number);
        }
    }

    /// <summary>
    /// The wall message editor: an on-screen line that collects typed characters. Enter submits,
    /// Escape cancels, Backspace deletes; at most Wire.TextLength characters are kept.
    /// </summary>
    internal sealed class WallWriting
    {
        private readonly StringBuilder typed = new StringBuilder();
        private GameObject panel;
        private TextMeshProUGUI line;
        private string prompt;

        public bool Opened => panel;

        public bool Open(bool ru)
        {
            Keyboard keyboard = Keyboard.current;
            if (Opened || keyboard == null)
                return false;
            typed.Clear();
            prompt = ru ? "Надпись на стене: " : "Wall message: ";
            panel = new GameObject("DeadButEmployed wall editor", typeof(RectTransform), typeof(Canvas));
            panel.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            GameObject text = new GameObject("Line", typeof(RectTransform));
            text.transform.SetParent(panel.transform, false);
            line = text.AddComponent<TextMeshProUGUI>();
            line.font = WallText.FontFor(ru);
            line.alignment = TextAlignmentOptions.Center;
            keyboard.onTextInput += Type;
            Show();
            return true;
        }

        public void Close()
        {
            if (Keyboard.current != null)
                Keyboard.current.onTextInput -= Type;
            if (panel)
                Object.Destroy(panel);
            panel = null;
            typed.Clear();
        }

        /// <summary>
        /// True with the typed text when Enter is pressed on a non-empty line; the editor closes
        /// on Enter and on Escape.
        /// </summary>
        public bool Tick(out string text)
        {
            text = null;
            Keyboard keyboard = Keyboard.current;
            if (!Opened || keyboard == null)
                return false;
            if (keyboard.escapeKey.wasPressedThisFrame)
            {
                Close();
                return false;
            }
            if (keyboard.enterKey.wasPressedThisFrame)
            {
                text = typed.ToString();
                Close();
                return text.Trim().Length > 0;
            }
            if (keyboard.backspaceKey.wasPressedThisFrame && typed.Length > 0)
                typed.Length--;
            Show();
            return false;
        }

        private void Type(char c)
        {
            if (!char.IsControl(c) && typed.Length < Wire.TextLength)
                typed.Append(c);
        }

        private void Show()
        {
            if (line)
                line.text = prompt + typed + "_";
        }
    }
}
