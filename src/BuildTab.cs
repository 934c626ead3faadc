using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace Belvodex;
// A tab of the build menu of its own for the rail pieces, where the menu keeps its tags and
// their names as arrays side by side.
public static class BuildTab
{
    /// <summary>
    /// A bit the game's own tags are taken not to use.
    /// </summary>
    public const Piece.UsageTagFlags Tag = (Piece.UsageTagFlags)(1 << 24);
    public const string Name = "Railroads";
    // Every new list gets the tab.
    [HarmonyPatch(typeof(ByUsagePieceList), MethodType.Constructor, new[] { typeof(string) })]
    static class AddToNewList { static void Postfix(ByUsagePieceList __instance) => Add(__instance); }
    // The lists that already exist.
    public static void Ready()
    {
        var lists = Hud.instance && Hud.instance.m_buildUi ? Traverse.Create(Hud.instance.m_buildUi).Field<List<IPieceList>>("m_pieceLists").Value : null;
        foreach (var list in lists?.OfType<ByUsagePieceList>() ?? Enumerable.Empty<ByUsagePieceList>())
            Add(list);
    }
    // A menu without the arrays gets no tab.
    static void Add(ByUsagePieceList list)
    {
        var traverse = Traverse.Create(list);
        // The tags and their names must be arrays of one length, as they are read side by side.
        if (traverse.Field<Piece.UsageTagFlags[]>("m_usageTags").Value is not Piece.UsageTagFlags[] tags ||
            traverse.Field<string[]>("m_usageTagDisplayNames").Value is not string[] names || tags.Length != names.Length)
        { RailPlugin.Log.LogWarning("rail: the build menu of this game has no list of tags as Valheim 1.0 has it, the rail pieces get no tab of their own"); return; }
        // A list that has the tab already is left as is, so Ready and the constructor patch may
        // both run.
        if (tags.Contains(Tag)) return;
        // Before that tag, else at the end.
        var at = Array.IndexOf(tags, Piece.UsageTagFlags.Platform);
        at = at < 0 ? tags.Length : at;
        var t = tags.ToList();
        var n = names.ToList();
        // Both arrays get the same index, so each tag keeps its own name.
        t.Insert(at, Tag);
        n.Insert(at, Name);
        traverse.Field("m_usageTags").SetValue(t.ToArray());
        traverse.Field("m_usageTagDisplayNames").SetValue(n.ToArray());
        RailPlugin.Log.LogInfo($"rail: the build menu has the tab {Name} at {at}");
    }
}
