/*
 * Removes the report folder that older versions left under the BepInEx root, and defines the post
 * players use, which now only opens the retired feedback window.
 */
using System;
using System.IO;
using BepInEx;
using UnityEngine;

namespace Belvodex {
    public static class Feedback {
        public const string Prefab = "bf_feedback_post";

        public static void DeleteSaved() {
            string path = Path.Combine(Paths.BepInExRootPath, "feedback");
            if (!Directory.Exists(path)) return;
            try {
                Directory.Delete(path, true);
                RailPlugin.Log.LogInfo("rail feedback: deleted the reports an older rail saved in " + path);
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                RailPlugin.Log.LogWarning("rail feedback: the reports an older rail saved in " + path + " are not deleted: " + e.Message);
            }
        }
    }

    public class FeedbackPost : MonoBehaviour, Hoverable, Interactable {
        public string GetHoverText() {
            return Text.Get("piece_feedback_post") + "\n" + Text.Get("action_feedback_site");
        }

        public string GetHoverName() {
            return Text.Get("piece_feedback_post");
        }

        public float GetHoverOffset() {
            return 0f;
        }

        public bool Interact(Humanoid user, bool hold, bool alt) {
            // Holding the key, or a user who is not the local player, does nothing. Returning true
            // marks the press as handled.
            if (hold || user != Player.m_localPlayer) return false;
            FeedbackWindow.Open();
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) {
            return false;
        }
    }
}
