/*
 * Loads the mod's translated texts, formats them and keeps them present in the game's Localization
 * table. Texts travel packed by Pack and are unpacked by Show only when shown, so a stored string
 * follows any later language change. Values inside a text may themselves be packed texts, and
 * these are unpacked recursively. The static words table is loaded lazily by Lookup, or at once by
 * the SetupLanguage postfix: shipped English first, then the chosen language from embedded
 * resources and from a user file written over it. Put copies the words into the game's private
 * table under Prefix, and CheckWords restores them when a probe word goes missing; Ready and the
 * once-a-second KeepWords drive CheckWords.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Belvodex
{
    /// <summary>
    /// The mod's texts: English shipped in the dll, another language from the dll and from a
    /// Railroads.&lt;language&gt;.json anywhere under BepInEx. A text is packed as its key and
    /// values and is localised only when it is shown; the words also go into the game's own
    /// table, and are put back there when they go missing.
    /// </summary>
    public static class Text
    {
        /// <summary>The prefix every one of the mod's own words has in Localization's word table, so none collides.</summary>
        public const string Prefix = "rail_";

        /// <summary>
        /// Used only to build the name of the user file, such as Railroads.Russian.json.
        /// </summary>
        private const string Mod = "Railroads";

        /// <summary>
        /// The packed format of a text: Open, the key, then for each value Part, its key,
        /// Is, its value; End closes it.
        /// </summary>
        private const char Open = '\x02';
        /// <summary>
        /// None of these four characters may appear inside a key, a value name or a value, because
        /// Unpack treats each of them as structure wherever it meets one.
        /// </summary>
        private const char End = '\x03';
        private const char Part = '\x1f';
        private const char Is = '\x1e';

        /// <summary>
        /// Private fields of Localization, read by reflection. Either is null when the field is not
        /// found. CheckWords returns early without Table, and Put skips the cache when Cache is
        /// null.
        /// </summary>
        private static readonly FieldInfo Table = typeof(Localization)
            .GetField("m_translations", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo Cache = typeof(Localization)
            .GetField("m_cache", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// words is the merged table for the current language; it is null until loaded and is set
        /// to null again on each language change. english holds the shipped English alone and is
        /// filled on first use. language names the language whose plural rules are applied.
        /// </summary>
        private static Dictionary<string, string> words;
        private static Dictionary<string, string> english;
        private static string language = "English";

        private const BindingFlags Hidden = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>The game's table the words were last put into, or null.</summary>
        private static Localization filled;

        /// <summary>One of the mod's own words, for telling the game's table still has them; null when there are none.</summary>
        private static string probe;

        /// <summary>
        /// Compared with unscaled time, so pausing or slowing the game does not change the
        /// one-second spacing.
        /// </summary>
        private static float nextLook;

        /// <summary>
        /// Counts how often the words had to be put back; only the first three times are logged.
        /// </summary>
        private static int losses;

        /// <summary>A key and its values in one string; Show turns it into the text in the language of the time.</summary>
        public static string Pack(string key, params (string Key, object Value)[] values)
        {
            // For example, Pack("hover_coal", ("coal", 4)) gives Open, hover_coal, Part, coal, Is,
            // 4, End. A value that is already packed is appended as it stands, so texts nest.
            var text = new StringBuilder().Append(Open).Append(key);
            foreach (var (name, value) in values)
            {
                text.Append(Part).Append(name).Append(Is).Append(Format(value));
            }

            return text.Append(End).ToString();
        }

        /// <summary>The text right away, for a message or a name that is looked at only once.</summary>
        public static string Get(string key, params (string Key, object Value)[] values)
        {
            // Unpacked at once, so unlike a stored Pack result this text does not follow a later
            // language change.
            return Show(Pack(key, values));
        }

        /// <summary>Loads the texts when they are not yet loaded and puts back any word the game's table lacks.</summary>
        public static void Ready()
        {
            // Lookup with an empty key only forces the load when words is null; its result is
            // discarded.
            Lookup("");
            CheckWords();
        }

        /// <summary>
        /// Another mod, or a new language, can reset the game's table after the startup: checked
        /// at most once a second.
        /// </summary>
        public static void KeepWords()
        {
            if (Time.unscaledTime < nextLook)
            {
                return;
            }

            nextLook = Time.unscaledTime + 1f;
            CheckWords();
        }

        /// <summary>
        /// Puts the mod's words back into the game's table when they are missing from it. A broken
        /// reflection says nothing, and no more than three lines are logged about it.
        /// </summary>
        private static void CheckWords()
        {
            // A null probe means there is nothing to check: either there are no words, or AddWord
            // was found missing earlier, which stops all later checks.
            if (words == null || probe == null || Table == null)
            {
                return;
            }

            var game = Localization.instance;
            // If the probe word is still there, all the words are taken to be there; only a
            // missing probe triggers a full Put.
            if (game == null || !(Table.GetValue(game) is Dictionary<string, string> table) ||
                table.ContainsKey(probe))
            {
                return;
            }

            // Compared before Put changes filled, to tell a cleared old table apart from a new
            // Localization instance.
            var same = game == filled;
            if (!Put(game))
            {
                return;
            }

            losses++;
            if (losses <= 3)
            {
                RailPlugin.Log.LogWarning(
                    $"rail text: the game had no word of rail, {words.Count} words are back. " +
                    (same ? "Its text table lost them" : "It has a new text table") +
                    (losses == 3 ? ". No more lines about it" : ""));
            }
        }

        /// <summary>Every word of the mod's into the game's table, when it has a way to add one.</summary>
        private static bool Put(Localization game)
        {
            // AccessTools finds AddWord whatever its access level. When it is absent, probe is
            // cleared so that CheckWords never tries again.
            var addWord = AccessTools.Method(typeof(Localization), "AddWord");
            if (addWord == null)
            {
                RailPlugin.Log.LogWarning(
                    "rail text: the game has no Localization.AddWord, the piece names show their keys");
                probe = null;
                return false;
            }

            foreach (var pair in words)
            {
                // Keys go in with Prefix, matching what Word hands out: stove is stored as
                // rail_stove and is referred to as $rail_stove.
                addWord.Invoke(game, new object[] { Prefix + pair.Key, pair.Value });
            }

            (Cache?.GetValue(game) as LRUCache<string>)?.EvictAll();
            filled = game;
            // The probe is the first key in the dictionary's enumeration order.
            probe = words.Count > 0 ? Prefix + words.Keys.First() : null;
            return true;
        }

        /// <summary>
        /// A word's key in the game's table, for the places the game localises a name itself.
        /// </summary>
        public static string Word(string key)
        {
            return "$" + Prefix + key;
        }

        /// <summary>
        /// A packed text in the current language, its values filled in and the game's own words
        /// among them localised. Characters outside a packed text are left standing.
        /// </summary>
        public static string Show(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            // A null table makes Unpack use Lookup, which is the current language. The whole
            // result then also goes through the game's Localize.
            int at = 0;
            var shown = Unpack(text, ref at, false, null);
            var game = Localization.instance;
            return game != null ? game.Localize(shown) : shown;
        }

        /// <summary>True for a single packed text whose key is one of the mod's English texts.</summary>
        public static bool IsRail(string text)
        {
            if (string.IsNullOrEmpty(text) || text[0] != Open)
            {
                return false;
            }

            // Only one outermost text that closes at the very last character passes. Open a End
            // Open b End fails because depth returns to 0 before the end, and a text with no End
            // leaves depth at 1. Nested texts in values raise the depth without ending the outer
            // text early.
            var depth = 0;
            for (var i = 0; i < text.Length; i++)
            {
                if (text[i] == Open)
                {
                    depth++;
                }
                else if (text[i] == End && --depth == 0 && i != text.Length - 1)
                {
                    return false;
                }
            }

            if (depth != 0)
            {
                return false;
            }

            // The key runs from index 1 to the first Part or End.
            var end = 1;
            while (end < text.Length && text[end] != Part && text[end] != End)
            {
                end++;
            }

            // English is loaded here if needed, so IsRail works before any language has been
            // loaded.
            return (english ?? (english = Read(Shipped("English") ?? "{}", "the dll")))
                .ContainsKey(text.Substring(1, end - 1));
        }

        /// <summary>The packed text in the mod's shipped English, whatever the current language.</summary>
        public static string English(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            english ??= Read(Shipped("English") ?? "{}", "the dll");
            var at = 0;
            // Passing the english table makes Unpack read templates from it and makes Fill use
            // English plural rules. A key that is not found shows as the key itself.
            return Unpack(text, ref at, false, english);
        }

        /// <summary>How a value goes into a text: culture-invariant, empty for null.</summary>
        private static string Format(object value)
        {
            // For example, 1.5 gives "1.5" in any culture, so a decimal comma never reaches a
            // template or the number parser in Form.
            return (value as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? value?.ToString() ?? "";
        }

        /// <summary>
        /// Unpacks the texts from at on, until the end or, inside a value, until its Part or End.
        /// Values are unpacked the same way, then filled into the template of their text's key.
        /// </summary>
        private static string Unpack(string text, ref int at, bool inside,
            Dictionary<string, string> table)
        {
            // Characters outside a packed text are copied as they are. Each Open starts a text
            // that is read in full, its values recursively, and the filled template is then
            // appended.
            var result = new StringBuilder();
            while (at < text.Length)
            {
                var one = text[at];
                // Only inside a value do Part and End end the run; at the top level they are
                // copied like any other character.
                if (inside && (one == Part || one == End))
                {
                    break;
                }

                at++;
                if (one != Open)
                {
                    result.Append(one);
                    continue;
                }

                var keyStart = at;
                while (at < text.Length && text[at] != Part && text[at] != End)
                {
                    at++;
                }

                var key = text.Substring(keyStart, at - keyStart);
                var values = new Dictionary<string, string>();
                // Each value name runs up to Is. The value is then unpacked with inside set to
                // true, which stops at the next Part or End and leaves at pointing at it for this
                // loop.
                while (at < text.Length && text[at] == Part)
                {
                    at++;
                    var nameStart = at;
                    while (at < text.Length && text[at] != Is)
                    {
                        at++;
                    }

                    var name = text.Substring(nameStart, at - nameStart);
                    at++;
                    // Keyed by the value name; a repeated name keeps its last value.
                    values[name] = Unpack(text, ref at, true, table);
                }

                // Steps over the End; at the end of the input, this only moves at past the length.
                at++;
                // With a table given, a missing key becomes the key itself, the same as Lookup
                // does for the current words.
                var template = table == null
                    ? Lookup(key)
                    : (table.TryGetValue(key, out var own) ? own : key);
                result.Append(Fill(template, values, table == null ? language : "English"));
            }

            return result.ToString();
        }

        /// <summary>
        /// A template with its plural forms chosen and its {placeholders} replaced by the values;
        /// a value starting with $ is one of the game's words and is localised.
        /// </summary>
        private static string Fill(string template, Dictionary<string, string> values,
            string tongue)
        {
            // Plural forms are chosen first, while each {value|...} group is still whole, and the
            // plain {name} placeholders are replaced after that.
            template = Plurals(template, values, tongue);
            foreach (var pair in values)
            {
                // For example, a fuel value of $item_coal is localised through the game, so
                // hover_coal shows the game's own word for coal in its language.
                var text = pair.Value.StartsWith("$") && Localization.instance != null
                    ? Localization.instance.Localize(pair.Value)
                    : pair.Value;
                template = template.Replace("{" + pair.Key + "}", text);
            }

            return template;
        }

        /// <summary>
        /// {value|one|few|many} writes out one of the language's plural forms for an integer
        /// value, by its plural rules; a value it cannot read takes the last form.
        /// </summary>
        private static string Plurals(string template, Dictionary<string, string> values,
            string tongue)
        {
            if (template.IndexOf('|') < 0)
            {
                return template;
            }

            // Walks the brace groups from left to right. A group is rewritten only if it holds a |
            // and its first part names a value; other groups, such as {coal}, are copied and left
            // for Fill.
            var result = new StringBuilder();
            var from = 0;
            var open = template.IndexOf('{');
            while (open >= 0)
            {
                var close = template.IndexOf('}', open);
                if (close < 0)
                {
                    break;
                }

                var parts = template.Substring(open + 1, close - open - 1).Split('|');
                if (parts.Length > 1 && values.TryGetValue(parts[0], out var number))
                {
                    // For example, {coal|coal|coals} with coal set to 3 in English: Form returns
                    // 1, so parts[2], "coals", is written. The number itself appears only if the
                    // chosen form holds its own {coal}.
                    result.Append(template, from, open - from).Append(parts[1 + Form(number, tongue, parts.Length - 1)]);
                    from = close + 1;
                }

                open = template.IndexOf('{', close);
            }

            return result.Append(template, from, template.Length - from).ToString();
        }

        /// <summary>Which of a language's plural forms a whole number makes, by its plural rules.</summary>
        private static int Form(string value, string tongue, int forms)
        {
            // A value that is not a whole number, such as 1.5, takes the last form.
            if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var whole))
            {
                return forms - 1;
            }

            // Russian: 21 has units 1 and is not a teen, so form 0; 12 is a teen, so form 2; 23
            // gives form 1. Other languages use form 0 only for 1, so 0 and 2 both take form 1.
            var magnitude = whole < 0 ? -whole : whole;
            var units = magnitude % 10;
            var teens = magnitude % 100 is >= 11 and <= 19;
            var form = tongue switch
            {
                "Russian" or "Ukrainian" or "Belarusian" =>
                    units == 1 && !teens ? 0 : units is >= 2 and <= 4 && !teens ? 1 : 2,
                "Lithuanian" => units == 1 && !teens ? 0 : units >= 2 && !teens ? 1 : 2,
                _ => magnitude == 1 ? 0 : 1,
            };
            // Clamped so that a template with fewer forms than the language has takes its last
            // form: Russian 5 gives 2, which against {n|a|b} becomes 1.
            return form >= forms ? forms - 1 : form;
        }

        /// <summary>
        /// On first use, loads the game's selected language, or English while no Localization
        /// exists. Then returns the template, or the key itself when there is none.
        /// </summary>
        private static string Lookup(string key)
        {
            if (words == null)
            {
                var instance = Localization.instance;
                Load(instance != null ? instance.GetSelectedLanguage() : "English", instance);
            }

            return words.TryGetValue(key, out var text) ? text : key;
        }

        /// <summary>Every language change loads the texts again.</summary>
        [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
        private static class NewLanguage
        {
            /// <summary>
            /// words is cleared before Load so that nothing from the old language survives the
            /// merge. Load then puts the new words into this instance's table.
            /// </summary>
            private static void Postfix(Localization __instance, string language)
            {
                words = null;
                Load(language, __instance);
            }
        }

        /// <summary>
        /// The shipped English texts, overwritten by the chosen language's texts from the dll and
        /// from its own file; English covers a language the mod has no texts of at all.
        /// </summary>
        private static void Load(string chosen, Localization game)
        {
            // language is set first, so Fill applies the chosen language's plural rules even where
            // every text falls back to English.
            language = chosen;
            var englishJson = Shipped("English");
            if (englishJson == null)
            {
                RailPlugin.Log.LogError("rail text: the dll has no English.json, every text shows its key");
            }

            // English is always the base, so a translation can only replace keys and never add new
            // ones.
            words = Read(englishJson ?? "{}", "the dll");
            var note = "";
            if (chosen != "English")
            {
                var shipped = Shipped(chosen);
                if (shipped != null)
                {
                    note = Over(Read(shipped, "the dll"), "the dll");
                }

                // The user file is applied after the dll's texts for the same language, so its
                // words win on shared keys. An IOException is logged, and the texts loaded so far
                // are kept.
                var file = Find(chosen);
                if (file != null)
                {
                    try
                    {
                        note += Over(Read(File.ReadAllText(file), file), file);
                    }
                    catch (IOException problem)
                    {
                        RailPlugin.Log.LogWarning(
                            $"rail text: {file} could not be read, the texts stay English: {problem.Message}");
                    }
                }
                else if (shipped == null)
                {
                    note = $", no texts in {chosen} in the dll and no file Railroads.{chosen}.json, so English";
                }
            }

            // Put runs only when a Localization is given; otherwise CheckWords fills the game's
            // table later.
            if (game != null)
            {
                Put(game);
            }

            // note gathers the summary parts from Over, or the note about falling back to English.
            RailPlugin.Log.LogInfo($"rail text: {words.Count} texts in {chosen}{note}");
        }

        /// <summary>
        /// The texts of a file written over the ones of the same keys, leaving out keys the mod
        /// has no text for.
        /// </summary>
        private static string Over(Dictionary<string, string> own, string from)
        {
            // Requires words to already hold the English base. Returns a note for Load's log line,
            // such as ", 42 of them from the dll".
            var left = new List<string>();
            var replaced = 0;
            foreach (var pair in own)
            {
                if (words.ContainsKey(pair.Key))
                {
                    words[pair.Key] = pair.Value;
                    replaced++;
                }
                else
                {
                    left.Add(pair.Key);
                }
            }

            if (left.Count > 0)
            {
                // Lists at most five of the unknown keys, adding ", ..." when there are more.
                RailPlugin.Log.LogWarning(
                    $"rail text: {from} has {left.Count} {(left.Count == 1 ? "key" : "keys")} rail does not know, left out: {string.Join(", ", left.Take(5))}{(left.Count > 5 ? ", ..." : "")}");
            }

            return $", {replaced} of them from {from}";
        }

        private static string Shipped(string chosen)
        {
            // The embedded resource is named just after the language, such as English.json. Null
            // when absent; the stream and the reader are both disposed on return.
            using var shipped = typeof(Text).Assembly.GetManifestResourceStream(chosen + ".json");
            if (shipped == null)
            {
                return null;
            }

            using var reader = new StreamReader(shipped, Encoding.UTF8);
            return reader.ReadToEnd();
        }

        /// <summary>
        /// The language's own file, the first one found anywhere under the BepInEx folder.
        /// </summary>
        private static string Find(string chosen)
        {
            try
            {
                // Searches every folder under the BepInEx root; when several files match, the
                // first in enumeration order is used.
                return Directory.EnumerateFiles(BepInEx.Paths.BepInExRootPath,
                    $"{Mod}.{chosen}.json", SearchOption.AllDirectories).FirstOrDefault();
            }
            catch (IOException problem)
            {
                RailPlugin.Log.LogWarning(
                    $"rail text: the BepInEx folder could not be searched for Railroads.{chosen}.json: {problem.Message}");
                return null;
            }
        }

        /// <summary>
        /// A flat JSON object of string keys and string values, read one pair at a time; it stops
        /// at the first pair it cannot read.
        /// </summary>
        private static Dictionary<string, string> Read(string json, string from)
        {
            // For example, {"a": "x", "b": "y"} gives a mapped to x and b mapped to y. A later
            // duplicate key overwrites the earlier one.
            var texts = new Dictionary<string, string>();
            var at = 0;
            Skip(json, ref at);
            if (at >= json.Length || json[at] != '{')
            {
                RailPlugin.Log.LogWarning($"rail text: {from} is no JSON object");
                return texts;
            }

            at++;
            while (true)
            {
                Skip(json, ref at);
                if (at >= json.Length || json[at] == '}')
                {
                    return texts;
                }

                var key = Quoted(json, ref at);
                Skip(json, ref at);
                // Steps over the one character between the key and the value, which is the colon
                // in a well-formed file.
                at++;
                Skip(json, ref at);
                var text = Quoted(json, ref at);
                // A pair that cannot be read ends the reading, but every pair before it is kept.
                if (key == null || text == null)
                {
                    RailPlugin.Log.LogWarning(
                        $"rail text: {from} breaks near character {at}, the texts after it are left out");
                    return texts;
                }

                texts[key] = text;
                Skip(json, ref at);
                // The comma is optional, so pairs with none between them are still read.
                if (at < json.Length && json[at] == ',')
                {
                    at++;
                }
            }
        }

        private static void Skip(string json, ref int at)
        {
            while (at < json.Length && char.IsWhiteSpace(json[at]))
            {
                at++;
            }
        }

        /// <summary>A string where it starts, its escapes read and the closing quote passed; null when it does not start at once.</summary>
        private static string Quoted(string json, ref int at)
        {
            if (at >= json.Length || json[at] != '"')
            {
                return null;
            }

            var text = new StringBuilder();
            at++;
            while (at < json.Length)
            {
                var one = json[at];
                if (one == '"')
                {
                    at++;
                    return text.ToString();
                }

                if (one == '\\' && at + 1 < json.Length)
                {
                    switch (json[++at])
                    {
                        case 'n':
                            text.Append('\n');

                            break;
                        case 't':
                            text.Append('\t');

                            break;
                        // The guard requires four characters after the u. at += 4, together with
                        // the loop's at++, passes all four of them.
                        case 'u' when at + 4 < json.Length:
                            if (!int.TryParse(json.Substring(at + 1, 4), NumberStyles.HexNumber,
                                    CultureInfo.InvariantCulture, out var code))
                            {
                                return null;
                            }

                            text.Append((char)code);
                            at += 4;

                            break;
                        default:
                            text.Append(json[at]);

                            break;
                    }
                }
                else
                {
                    text.Append(one);
                }

                at++;
            }

            // Reaching the end without a closing quote gives null, which Read treats as a break.
            return null;
        }
    }
}
