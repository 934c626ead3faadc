/*
 * Keeps every text field under a canvas named "cafe sign" showing the words the restaurant gives
 * for this object's network view. Start reshapes each such field once and collects it. Update then
 * compares the current words with the ones last drawn, and refits all collected boards only when
 * they differ.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Belvodex
{
    /// <summary>Shows the restaurant's words on the boards of a cafe sign, fitted to their fields.</summary>
    public class CafeSign : MonoBehaviour
    {
        private ZNetView m_nview;
        private string m_shown;
        private readonly List<TextMeshProUGUI> m_boards = new List<TextMeshProUGUI>();

        private void Update()
        {
            // This runs each frame, and the string compare keeps Pieces.Fit from running again
            // while the words stay the same.
            string words = RailRestaurant.Words(m_nview);
            if (words == m_shown)
                return;
            m_shown = words;
            foreach (TextMeshProUGUI board in m_boards)
                Pieces.Fit(board, words);
        }

        private void Start()
        {
            m_nview = GetComponent<ZNetView>();
            foreach (TextMeshProUGUI board in GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                if (board.GetComponentInParent<Canvas>(true)?.name != "cafe sign")
                    continue;

                RectTransform field = board.rectTransform;
                // The centre is taken in world space before the resize, and the field is shifted
                // back by the difference, so it stays centred where it was whatever its pivot.
                Vector3 centre = field.TransformPoint(field.rect.center);
                field.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, field.rect.height * Pieces.CafeShape);
                field.position += centre - field.TransformPoint(field.rect.center);
                board.alignment = TextAlignmentOptions.Center;
                board.textWrappingMode = TextWrappingModes.NoWrap;
                // This is captured before the margins and overflow change, so the log shows the
                // old settings next to the new size.
                string before = string.Format("{0} margins {1} field {2}", board.overflowMode, board.margin, field.rect.size);
                board.margin = Vector4.zero;
                board.overflowMode = TextOverflowModes.Overflow;
                m_boards.Add(board);
                RailPlugin.Log.LogInfo(string.Format("cafe sign: a field of {0}, it was {1}", field.rect.size, before));
            }
        }
    }
}
