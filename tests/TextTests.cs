using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Belvodex.Tests
{
    // The texts, sounds and iron maps the dll ships; nothing here stands in the world.
    [Collection("world")]
    public class TextTests
    {
        private readonly Loaded loaded;
        public TextTests(Loaded loaded) { this.loaded = loaded; }

        // The game switched to a language, with the player's own Railroads.<Language>.json somewhere under BepInEx.
        private void In(string language, string json, Action check)
        {
            string file = Path.Combine(loaded.World.Root, "BepInEx", "plugins", "texts", $"Railroads.{language}.json");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, json);
            try
            {
                Localization.instance.SetupLanguage(language);
                check();
            }
            finally
            {
                File.Delete(file);
                Localization.instance.SetupLanguage("English");
            }
        }

        // The user's file wins where it has a text, English stays for the rest, a stored text follows the
        // change, the game's table gets the words, and a key the mod has no text for is left out.
        [Fact]
        public void UserFileOverridesTheChosenLanguage()
        {
            string stored = Text.Pack("menu_close");
            Assert.Equal("Close", Text.Show(stored));
            In("Norwegian", "{\"menu_close\": \"Lukk\", \"no_such_text\": \"x\"}", () =>
            {
                Assert.Equal("Lukk", Text.Show(stored));
                Assert.Equal("Lukk", Localization.instance.Localize(Text.Word("menu_close")));
                Assert.Equal("Coupled", Text.Get("msg_coupled"));
                Assert.Contains("1 key rail does not know, left out: no_such_text", loaded.Log);
            });
            Assert.Equal("Close", Text.Show(stored));
            // A bad escape ends the reading there, and the texts before it count
            In("German", "{\"menu_close\": \"Zu\", \"msg_coupled\": \"\\uZZZZ\"}", () =>
            {
                Assert.Equal("Zu", Text.Get("menu_close"));
                Assert.Equal("Coupled", Text.Get("msg_coupled"));
            });
        }

        // {count|one|many} by the number: English takes the first form for 1 only; Russian has three forms.
        [Fact]
        public void PluralGroupsPickTheFormOfTheNumber()
        {
            string Wagons(object n) => Text.Get("upgrade_wagons_at", ("count", n));
            Assert.Equal(new[] { "Pulls 1 wagon", "Pulls 0 wagons", "Pulls 2 wagons", "Pulls 1.5 wagons" },
                new object[] { 1, 0, 2, 1.5 }.Select(Wagons));
            In("Russian", "{\"upgrade_wagons_at\": \"{count} {count|вагон|вагона|вагонов}\"}", () =>
                Assert.Equal(new[] { "1 вагон", "3 вагона", "5 вагонов", "11 вагонов", "21 вагон", "22 вагона" },
                    new[] { 1, 3, 5, 11, 21, 22 }.Select(n => Wagons(n))));
        }

        // Every key src/ passes to Text.Get, Pack and Word, and those built at run time, has an English text.
        [Fact]
        public void EveryKeyHasAnEnglishText()
        {
            string src = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(src, "src", "Railroads.csproj"))) src = Path.GetDirectoryName(src);
            src = Path.Combine(src, "src");
            var left = Regex.Matches(File.ReadAllText(Path.Combine(src, "Railroads.csproj")), "Compile Remove=\"([^\"]*)\"")
                .SelectMany(m => m.Groups[1].Value.Split(';')).ToHashSet();
            var keys = new HashSet<string>();
            foreach (string file in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
            {
                if (left.Contains(Path.GetFileName(file)) || file.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                    || Path.GetFileName(file) == "Text.cs") continue;
                string code = Regex.Replace(File.ReadAllText(file), @"^\s*//.*$", "", RegexOptions.Multiline);
                foreach (Match call in Regex.Matches(code, @"\bText\.(Get|Pack|Word)\("))
                {
                    // The first argument: a key, or a choice of keys; a literal followed by + is only a prefix.
                    int at = call.Index + call.Length, depth = 0;
                    for (; depth > 0 || (code[at] != ',' && code[at] != ')'); at++)
                    {
                        if (code[at] == '"') at = code.IndexOf('"', at + 1);
                        else if (code[at] == '(') depth++;
                        else if (code[at] == ')') depth--;
                    }
                    string first = code.Substring(call.Index + call.Length, at - call.Index - call.Length);
                    foreach (Match key in Regex.Matches(first, @"(?:^|(?<!\?)\?|:)\s*""(\w+)""(?!\s*\+)"))
                        keys.Add(key.Groups[1].Value);
                }
            }
            Assert.Contains("hover_locomotive", keys);

            keys.UnionWith((string[])AccessTools.Field(typeof(Legs), "NameKeys").GetValue(null));
            keys.UnionWith(((string[])AccessTools.Field(typeof(WorkshopWindow), "TabNames").GetValue(null)).Select(n => "workshop_" + n));
            keys.UnionWith(Lights.Vanilla.Select(v => v.Label));
            keys.UnionWith(Looks.Paints.Select(p => "paint_" + p.Name).Concat(Looks.Woods.Select(w => "look_" + w.Name)));
            keys.UnionWith(Upgrades.Kinds.SelectMany(k => new[] { "upgrade_" + k, $"upgrade_{k}_at" }));
            keys.UnionWith(Pieces.Specs.Select(s => "piece_" + s.model));
            Assert.DoesNotContain(keys, k => !Text.IsRail(Text.Pack(k)));

            // The hammer's names and descriptions are the game's words of the mod's texts.
            var pieces = Pieces.All.Select(p => p.GetComponent<Piece>()).Where(p => p != null).ToList();
            Assert.NotEmpty(pieces);
            Assert.DoesNotContain(pieces.SelectMany(p => new[] { p.m_name, p.m_description }).Select(Localization.instance.Localize),
                t => string.IsNullOrEmpty(t) || t.Contains("$rail_"));
        }

        // The iron look reads its maps from beside the dll.
        [Fact]
        public void IronMapsLoad()
        {
            int iron = Array.FindIndex(Looks.Woods, w => w.Iron);
            Material forged = Looks.Variant(iron, 0);
            Assert.Equal("bf_iron_color", forged.GetTexture("_MainTex").name);
        }
    }
}
