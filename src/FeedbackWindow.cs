/*
 * Builds a small screen-space window telling players that in-game reports are retired, with a
 * close button and a button that opens the report page. Open always starts by closing any earlier
 * copy, then builds everything fresh; Close tears it down and hands cursor and menu state back to
 * StationMenu. A Keys component on the root handles controller and escape input every frame,
 * moving the highlight through the shared selected index and controls list. When Vr.Show refuses
 * the canvas, the same text is shown to the player as a centre message instead.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Belvodex {
    public static class FeedbackWindow {
        public const string ReportPage = "https://mods.example/feedback/bugs/new/Railroads";

        const float Width = 900f;
        const float Height = 380f;

        static readonly Color Grey = new Color(0.7f, 0.7f, 0.7f);
        static readonly Color ButtonColor = new Color(0.3f, 0.22f, 0.14f, 1f);
        static readonly Color ButtonSelected = new Color(0.62f, 0.42f, 0.2f, 1f);
        /// <summary>
        /// Button images by index: 0 is the close button and 1 opens the site. The selected field
        /// indexes this list.
        /// </summary>
        static readonly List<Image> controls = new List<Image>();

        static GameObject root;
        static Canvas canvas;
        static int selected;

        public static bool IsOpen => root != null;

        public static void Open() {
            StationMenu.Close();
            Close();
            root = new GameObject("BelvodexRailFeedbackRetired");
            canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 50;
            CanvasScaler scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            root.AddComponent<GraphicRaycaster>();
            // Keys lives on the root, so destroying root in Close also stops its input handling.
            root.AddComponent<Keys>();

            RectTransform panel = StationMenu.Box(root.transform, "panel", new Vector2(Width, Height),
                new Color(0.08f, 0.06f, 0.05f, 0.94f));
            StationMenu.Label(panel, Text.Get("feedback_title"), 34f, new Vector2(0f, 145f),
                new Vector2(860f, 50f), TextAlignmentOptions.Center, new Color(1f, 0.63f, 0.24f));
            StationMenu.Label(panel, Text.Get("feedback_retired"), 24f, new Vector2(0f, 40f),
                new Vector2(820f, 110f), TextAlignmentOptions.Center, Color.white);
            StationMenu.Label(panel, Text.Get("feedback_retired_kept"), 22f, new Vector2(0f, -45f),
                new Vector2(820f, 60f), TextAlignmentOptions.Center, Grey);

            RectTransform closeButton = StationMenu.Button(panel, Text.Get("feedback_close"), true,
                () => Close());
            closeButton.anchoredPosition = new Vector2(-170f, -145f);
            RectTransform siteButton = StationMenu.Button(panel, Text.Get("feedback_open_site"), true, OpenSite);
            siteButton.anchoredPosition = new Vector2(170f, -145f);
            siteButton.sizeDelta = new Vector2(300f, siteButton.sizeDelta.y);

            controls.Clear();
            controls.Add(closeButton.GetComponent<Image>());
            controls.Add(siteButton.GetComponent<Image>());
            // The site button starts highlighted. openedAt stops an A press in this same frame
            // from activating it.
            selected = 1;
            openedAt = Time.frameCount;
            StationMenu.FreeCursor();
            Show();
            if (!Vr.Show(canvas)) {
                Close();
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    Text.Get("feedback_retired") + "\n" + Text.Get("feedback_retired_kept"));
            }
        }

        /// <summary>
        /// Does nothing when no window is open, so it is safe to call more than once. The byKey
        /// value is passed on to StationMenu.Closed.
        /// </summary>
        public static void Close(bool byKey = false) {
            if (root == null) return;
            Vr.Hide(canvas);
            Object.Destroy(root);
            root = null;
            canvas = null;
            controls.Clear();
            StationMenu.Closed(byKey);
            StationMenu.CaptureCursor();
        }

        static void OpenSite() {
            Close();
            RailPlugin.Log.LogInfo("rail feedback: the retired post opens " + ReportPage);
            Application.OpenURL(ReportPage);
        }

        //
        // The highlight only shows while the controller is in charge of the window.
        static void Show() {
            // Example: with a gamepad active and selected at 1, the site button gets
            // ButtonSelected and the close button gets ButtonColor; without a gamepad both get
            // ButtonColor.
            bool gamepad = ZInput.IsGamepadActive();
            for (int i = 0; i < controls.Count; i++)
                controls[i].color = gamepad && i == selected ? ButtonSelected : ButtonColor;
        }

        class Keys : MonoBehaviour {
            void Update() {
                // A missing or dead local player closes the window without marking it as closed by
                // key.
                if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) {
                    Close();
                    return;
                }
                if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyMenu")) {
                    Close(true);
                    return;
                }
                // Right or down picks the site button, and left or up picks close. The returns
                // after closing skip Show, because the controls list is empty by then.
                if (ZInput.GetButtonDown("JoyLStickRight") || ZInput.GetButtonDown("JoyDPadRight")
                    || ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown")) selected = 1;
                else if (ZInput.GetButtonDown("JoyLStickLeft") || ZInput.GetButtonDown("JoyDPadLeft")
                    || ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp")) selected = 0;
                else if (ZInput.GetButtonDown("JoyButtonA") && openedAt != Time.frameCount) {
                    if (selected == 1) OpenSite(); else Close();
                    return;
                }
                Show();
            }
        }

        /// <summary>
        /// Starts at -1 so it matches no frame before the first Open.
        /// </summary>
        static int openedAt = -1;
    }
}
