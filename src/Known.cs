using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex
{
    // A piece of this mod that the player learns goes on the known list quietly and is
    // counted, and one message tells how many were new.
    internal static class Known
    {
        static int fresh;

        [HarmonyPatch(typeof(Player), nameof(Player.AddKnownPiece))]
        static class Quiet
        {
            // Put it on the known list and count it, but do not announce it one by one.
            static bool Prefix(Piece __0, System.Collections.Generic.HashSet<string> ___m_knownRecipes)
            {
                if (__0 == null || !Pieces.Ours(__0.gameObject)) return true;
                // Only a name not yet on the list counts, so relearning a piece adds nothing to
                // the message.
                if (___m_knownRecipes.Add(__0.m_name)) fresh++;
                // Returning false skips the game's own one-by-one announcement for our pieces;
                // other pieces go through unchanged.
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.UpdateKnownRecipesList))]
        static class Tell
        {
            static void Postfix(Player __instance)
            {
                // The count is kept until the local player updates, so pieces learned earlier are
                // still told then.
                if (fresh == 0 || __instance != Player.m_localPlayer || MessageHud.instance == null) return;
                var what = fresh == 1 ? Text.Get("popup_new_piece") : Text.Get("popup_new_pieces", ("count", fresh));
                // The count is cleared before the message, so one batch is told once.
                fresh = 0;
                var icon = Pieces.All.FirstOrDefault(p => p != null && p.name == "bf_locomotive")?.GetComponent<Piece>()?.m_icon;
                MessageHud.instance.QueueUnlockMsg(icon, "Railroads", what);
            }
        }
    }
}
