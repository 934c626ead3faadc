/*
 * Builds a one-off overlay notice with a close button and a button that opens the report page in
 * the browser. Open removes any earlier notice and the station menu, builds the canvas, and stores
 * both buttons in a shared list that Show recolours from the shared selection index. A nested
 * behaviour on the root polls input every frame. Close is the single teardown path. If Vr.Show
 * fails, the notice closes again and its text is sent as a centre message instead.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Belvodex
{
    public static class FeedbackWindow
    {
        public const string ReportPage = "https://rail-feedback.example/feedback/bugs/new/Railroads";
        private static readonly Color Grey = new Color(0.7f, 0.7f, 0.7f);
        private const float Width = 900f;
        private const float Height = 380f;

        private static GameObject root;
        private static Canvas canvas;
        private static readonly Color ButtonColor = new Color(0.30f, 0.22f, 0.14f, 1f);
        private static readonly Color ButtonSelected = new Color(0.62f, 0.42f, 0.20f, 1f);
        private static readonly List<Image> controls = new List<Image>();
        private static int selected;
        /// <summary>
        /// The frame on which Open last ran, or -1 before the first open; on that frame Keys
        /// ignores the A button.
        /// </summary>
        private static int openedAt = -1;

        /// <summary>
        /// True only between Open and Close, because Close sets root to null.
        /// </summary>
        public static bool IsOpen => root != null;

        public static void Open()
        {
            StationMenu.Close();
            // Removes a notice that is already open so two never stack; it does nothing when none
            // is open.
            Close(false);

            root = new GameObject("BelvodexRailFeedbackRetired");
            canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 50;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            root.AddComponent<GraphicRaycaster>();
            // Keys lives on root, so destroying root also stops its input polling.
            root.AddComponent<Keys>();

            var panel = StationMenu.Box(root.transform, "panel", new Vector2(Width, Height), new Color(0.08f, 0.06f, 0.05f, 0.94f));
            StationMenu.Label(panel, Text.Get("feedback_title"), 34f, new Vector2(0f, 145f), new Vector2(860f, 50f), TextAlignmentOptions.Center, new Color(1f, 0.63f, 0.24f));
            StationMenu.Label(panel, Text.Get("feedback_retired"), 24f, new Vector2(0f, 40f), new Vector2(820f, 110f), TextAlignmentOptions.Center, Color.white);
            StationMenu.Label(panel, Text.Get("feedback_retired_kept"), 22f, new Vector2(0f, -45f), new Vector2(820f, 60f), TextAlignmentOptions.Center, Grey);

            var close = StationMenu.Button(panel, Text.Get("feedback_close"), true, delegate { Close(false); });
            close.anchoredPosition = new Vector2(-170f, -145f);
            var site = StationMenu.Button(panel, Text.Get("feedback_open_site"), true, OpenSite);
            site.anchoredPosition = new Vector2(170f, -145f);
            site.sizeDelta = new Vector2(300f, site.sizeDelta.y);

            // Index 0 must be close and index 1 the site button, matching the values Keys assigns
            // to selected.
            controls.Clear();
            controls.Add(close.GetComponent<Image>());
            controls.Add(site.GetComponent<Image>());
            selected = 1;
            openedAt = Time.frameCount;
            StationMenu.FreeCursor();
            Show();
            // With no local player, nothing is shown at all.
            if (!Vr.Show(canvas))
            {
                Close(false);
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, Text.Get("feedback_retired") + "\n" +
                    Text.Get("feedback_retired_kept"), 0, null);
            }
        }

        public static void Close(bool byKey)
        {
            // Returning early makes repeated calls harmless.
            if (root == null) return;
            Vr.Hide(canvas);
            Object.Destroy(root);
            root = null;
            canvas = null;
            controls.Clear();
            // byKey is true only when Escape or a cancel or menu button closed the notice.
            StationMenu.Closed(byKey);
            StationMenu.CaptureCursor();
        }

        private static void OpenSite()
        {
            // Closes before opening the page, so the notice is gone however the site was chosen.
            Close(false);
            RailPlugin.Log.LogInfo("rail feedback: the retired post opens " + ReportPage);
            Application.OpenURL(ReportPage);
        }

        private static void Show()
        {
            // The highlight only appears with a gamepad active. For example, with selected at 0,
            // close gets ButtonSelected and the site button gets ButtonColor; with a mouse, both
            // keep ButtonColor.
            bool gamepad = ZInput.IsGamepadActive();
            for (int i = 0; i < controls.Count; i++)
                controls[i].color = gamepad && i == selected ? ButtonSelected : ButtonColor;
        }

        private class Keys : MonoBehaviour
        {
            private void Update()
            {
                // A missing or dead player closes the notice without counting as a key close.
                if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) { Close(false); return; }
                if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu")) { Close(true); return; }
                // Right or down picks the site button and left or up picks close; in a single
                // frame, right or down wins.
                if (ZInput.GetButtonDown("JoyLStickRight") || ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")) selected = 1;
                else if (ZInput.GetButtonDown("JoyLStickLeft") || ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp")) selected = 0;
                else if (ZInput.GetButtonDown("JoyButtonA") && openedAt != Time.frameCount)
                {
                    // Acts on the current selection, then returns before Show because the notice
                    // is gone.
                    if (selected == 1) OpenSite(); else Close(false);
                    return;
                }
                // Repaints every frame, so switching between gamepad and mouse updates the
                // highlight.
                Show();
            }
        }
    }
}
