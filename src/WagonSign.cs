/*
 * Lets players write a short text on a wagon and shows it on every board under a canvas named
 * "wagon board" among the sign's siblings. The text lives in the wagon's network object under Key.
 * SetText sends a request, and the writer, the first sign under the same parent, stores the
 * trimmed and shortened text only when it owns the object. Only the writer polls the stored text
 * each frame, and it refits boards whose text differs. The alternate use couples or uncouples the
 * wagon.
 */
using System;
using TMPro;
using UnityEngine;

namespace Belvodex
{
    /// <summary>A sign on a wagon that players write on; the first sign of a wagon keeps its boards up to date.</summary>
    public class WagonSign : MonoBehaviour, Hoverable, Interactable, TextReceiver
    {
        public const string Key = "bf_sign";
        public const int MaxLength = 30;
        private const string Rpc = "bf_sign";

        private ZNetView m_nview;
        private TextMeshProUGUI[] m_boards;
        private bool m_writer;

        private void Start()
        {
            WagonSign[] signs = transform.parent.GetComponentsInChildren<WagonSign>(true);
            m_nview = GetComponentInParent<ZNetView>();
            // Several signs under one parent share one network object, so only the first one
            // registers the handler and updates the boards for all of them.
            m_writer = signs.Length != 0 && signs[0] == this;
            if (m_writer && m_nview != null && m_nview.IsValid())
                m_nview.Register<string>(Rpc, OnSign);
            m_boards = Array.FindAll(transform.parent.GetComponentsInChildren<TextMeshProUGUI>(true),
                t => t.GetComponentInParent<Canvas>(true)?.name == "wagon board");
        }

        private void Update()
        {
            if (!m_writer || m_boards == null)
                return;
            string text = GetText();
            foreach (TextMeshProUGUI board in m_boards)
            {
                if (board.text != text)
                    Pieces.Fit(board, text);
            }
        }

        private void OnSign(long sender, string text)
        {
            // Non-owners ignore the request, so the stored value changes only on the owner.
            if (m_nview.IsOwner())
                m_nview.GetZDO().Set(Key, Clean(text));
        }

        private static string Clean(string text)
        {
            text = (text ?? "").Trim();
            // A 35-character entry, for example, keeps its first 30 characters, and null becomes
            // empty.
            return text.Length <= MaxLength ? text : text.Substring(0, MaxLength);
        }

        public string GetText()
        {
            if (m_nview == null || !m_nview.IsValid())
                return "";
            return m_nview.GetZDO().GetString(Key, "");
        }

        public void SetText(string text)
        {
            if (m_nview != null && m_nview.IsValid())
                m_nview.InvokeRPC(Rpc, new object[] { Clean(text) });
        }

        public string GetHoverText()
        {
            string text = GetText();
            string shown = string.IsNullOrEmpty(text)
                ? Text.Get("hover_sign_empty")
                : Text.Get("hover_sign", ("text", text));
            return shown + "\n" + Text.Get("action_write") + "\n" + Text.Get("action_couple");
        }

        public string GetHoverName() => Text.Get("sign");

        public float GetHoverOffset() => 0f;

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold)
                return false;
            if (alt)
                return Coupling.Toggle(m_nview, user);
            // The input dialog is capped at MaxLength, and SetText cleans whatever comes back
            // again before sending it.
            TextInput.instance.RequestText(this, Text.Get("input_sign"), MaxLength);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
