/*
 * Shows a screen-space overlay panel that says in-game reports are retired, with a close button
 * and a button that opens the report page in the system browser. Open builds the panel under one
 * static root and attaches a Keys component, whose per-frame Update handles gamepad selection,
 * confirm, cancel and the local player's absence or death. The static fields hold one panel at a
 * time, so Open first tears down any existing panel through Close. If the Vr.Show call returns
 * false, the panel is removed at once and the same text is shown to the local player as a center
 * message.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Belvodex
{
  /// <summary>
  /// Retired feedback window. Explains that in-game reports are retired and offers to open
  /// the report page instead.
  /// </summary>
  public static class FeedbackWindow
  {
    public const string ReportPage = "https://reports.example/feedback/bugs/new/Railroads";

    private static readonly Color Grey = new Color(0.7f, 0.7f, 0.7f);
    private static readonly Color ButtonColor = new Color(0.30f, 0.22f, 0.14f, 1f);
    private static readonly Color ButtonSelected = new Color(0.62f, 0.42f, 0.2f, 1f);
    private const float Width = 900f;
    private const float Height = 380f;

    /// <summary>
    /// A non-null root means the panel is open; Close returns early while it is null, so calling it
    /// twice is harmless.
    /// </summary>
    private static GameObject root;
    private static Canvas canvas;
    /// <summary>
    /// Index order matches selected: 0 is the close button and 1 is the report-page button.
    /// </summary>
    private static readonly List<Image> controls = new List<Image>();
    private static int selected;
    /// <summary>
    /// Holds the frame the panel opened in, so an A press in that same frame is not taken as a
    /// button press.
    /// </summary>
    private static int openedAt = -1;

    public static bool IsOpen => root != null;

    /// <summary>Open the retired panel.</summary>
    public static void Open()
    {
      StationMenu.Close(); // the two never share the screen
      // Removes any earlier panel so only one root and one Keys component exist.
      Close(false);
      root = new GameObject("BelvodexRailFeedbackRetired");
      canvas = root.AddComponent<Canvas>();
      canvas.renderMode = RenderMode.ScreenSpaceOverlay;
      canvas.sortingOrder = 50;
      CanvasScaler scaler = root.AddComponent<CanvasScaler>();
      scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
      scaler.referenceResolution = new Vector2(1920f, 1080f);
      root.AddComponent<GraphicRaycaster>();
      root.AddComponent<Keys>();
      RectTransform panel = StationMenu.Box(root.transform, "panel", new Vector2(Width, Height),
        new Color(0.08f, 0.06f, 0.05f, 0.94f));
      StationMenu.Label(panel, Text.Get("feedback_title"), 34f, new Vector2(0f, 145f),
        new Vector2(860f, 50f), TextAlignmentOptions.Center, new Color(1f, 0.63f, 0.24f));
      StationMenu.Label(panel, Text.Get("feedback_retired"), 24f, new Vector2(0f, 40f),
        new Vector2(820f, 110f), TextAlignmentOptions.Center, Color.white);
      StationMenu.Label(panel, Text.Get("feedback_retired_kept"), 22f, new Vector2(0f, -45f),
        new Vector2(820f, 60f), TextAlignmentOptions.Center, Grey);
      RectTransform close = StationMenu.Button(panel, Text.Get("feedback_close"), true,
        () => Close(false));
      close.anchoredPosition = new Vector2(-170f, -145f);
      RectTransform site = StationMenu.Button(panel, Text.Get("feedback_open_site"), true, OpenSite);
      site.anchoredPosition = new Vector2(170f, -145f);
      site.sizeDelta = new Vector2(300f, site.sizeDelta.y);
      // Refilled in a fixed order so that indices 0 and 1 line up with selected.
      controls.Clear();
      controls.Add(close.GetComponent<Image>());
      controls.Add(site.GetComponent<Image>());
      selected = 1; // the live action is the default
      openedAt = Time.frameCount;
      StationMenu.FreeCursor();
      Show();
      if (!Belvodex.Vr.Show(canvas))
      {
        Close(false);
        Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
          Text.Get("feedback_retired") + "\n" + Text.Get("feedback_retired_kept"));
      }
    }

    /// <summary>Close the panel. byKey is passed on to the station menu.</summary>
    public static void Close(bool byKey)
    {
      if (root == null) return;
      Belvodex.Vr.Hide(canvas);
      // Destroying root also removes the Keys component, which ends its Update calls.
      Object.Destroy(root);
      root = null;
      canvas = null;
      controls.Clear();
      StationMenu.Closed(byKey);
      StationMenu.CaptureCursor();
    }

    private static void OpenSite()
    {
      // The panel is closed before the page is opened, so the cursor is handed back to the station
      // menu first.
      Close(false);
      RailPlugin.Log.LogInfo("rail feedback: the retired post opens " + ReportPage);
      Application.OpenURL(ReportPage);
    }

    private static void Show()
    {
      bool pad = ZInput.IsGamepadActive();
      // With a gamepad active and selected = 1, the report-page button gets ButtonSelected and
      // close gets ButtonColor; without a gamepad both get ButtonColor.
      for (int i = 0; i < controls.Count; i++) controls[i].color = pad && i == selected ? ButtonSelected : ButtonColor;
    }

    /// <summary>Watches the panel: keys, the gamepad, and a missing or dead player.</summary>
    private class Keys : MonoBehaviour
    {
      private void Update()
      {
        if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
        {
          Close(false);
          return;
        }
        // These keys pass byKey = true on to StationMenu.Closed, unlike every other close path
        // here.
        if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyButtonB") ||
            ZInput.GetButtonDown("JoyMenu")) { Close(true); return; }
        // There are only two controls, so each direction sets the selection outright instead of
        // stepping through a list.
        if (ZInput.GetButtonDown("JoyLStickRight") || ZInput.GetButtonDown("JoyDPadRight") ||
            ZInput.GetButtonDown("JoyLStickDown") || ZInput.GetButtonDown("JoyDPadDown"))
          selected = 1;
        else if (ZInput.GetButtonDown("JoyLStickLeft") || ZInput.GetButtonDown("JoyDPadLeft") ||
            ZInput.GetButtonDown("JoyLStickUp") || ZInput.GetButtonDown("JoyDPadUp"))
          selected = 0;
        else if (ZInput.GetButtonDown("JoyButtonA") && openedAt != Time.frameCount)
        {
          if (selected == 1) OpenSite(); else Close(false);
          return;
        }
        // Repaints every frame, so the highlight appears or disappears as the gamepad becomes
        // active or inactive.
        Show();
      }
    }
  }
}
