/*
 * Turns text keys into shown strings for the mod. Pack encodes a key and named values into one
 * string framed by control characters. Show and English decode it, with nesting allowed, into a
 * template from the current language or the English table, then pick plural forms and fill {name}
 * placeholders. The word table is built lazily by Lookup, and again after each game language
 * change. English comes from an embedded resource and is overridden key by key by an embedded
 * translation and a Railroads.<language>.json file under the BepInEx folder. The words are then
 * registered with the game's Localization under the rail_ prefix so $rail_ tokens from Word
 * resolve.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Belvodex;

public static class Text
{
    /// <summary>
    /// Keys handed to the game's Localization get this prefix, so Word("stove") gives the token
    /// $rail_stove.
    /// </summary>
    public const string Prefix = "rail_";

    /// <summary>
    /// Name part of the override file searched for, Railroads.&lt;language&gt;.json.
    /// </summary>
    private const string Mod = "Railroads";

    /// <summary>
    /// A packed text is Open and the key, then Part name Is value for each value, then End.
    /// </summary>
    private const char Open = '\u0002';
    private const char End = '\u0003';
    private const char Part = '\u001F';
    private const char Is = '\u001E';

    /// <summary>
    /// Language whose plural rules Show applies; Load sets it.
    /// </summary>
    private static string language = "English";
    /// <summary>
    /// Current-language templates by key, null until Lookup or a language change loads them.
    /// </summary>
    private static Dictionary<string, string> words;
    /// <summary>
    /// English templates, read lazily for IsRail and English and kept apart from words.
    /// </summary>
    private static Dictionary<string, string> english;

    public static string Pack(string key, params (string name, object value)[] values)
    {
        // Pack("a", ("n", 3)) gives Open, a, Part, n, Is, 3, End. Values are formatted with the
        // invariant culture so Form can parse counts back.
        StringBuilder text = new StringBuilder().Append(Open).Append(key);
        foreach ((string name, object value) in values)
            text.Append(Part).Append(name).Append(Is).Append(Format(value));
        return text.Append(End).ToString();
    }

    /// <summary>
    /// Packs and decodes at once, so the result is already in the current language.
    /// </summary>
    public static string Get(string key, params (string name, object value)[] values) => Show(Pack(key, values));

    /// <summary>
    /// Forces the word table to load; looking up the empty key only returns it.
    /// </summary>
    public static void Ready() => Lookup("");

    public static string Word(string key) => "$" + Prefix + key;

    public static string Show(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        int at = 0;
        // Decodes with the current-language table, then lets the game resolve any $ tokens left in
        // the result when its Localization exists.
        string unpacked = Unpack(text, ref at, false, null);
        return Localization.instance != null ? Localization.instance.Localize(unpacked) : unpacked;
    }

    public static bool IsRail(string text)
    {
        if (string.IsNullOrEmpty(text) || text[0] != Open)
            return false;
        // Tracks nesting so that the outermost End must be the last character. With Open, a, End,
        // b the depth reaches 0 before the end and the text is refused.
        int depth = 0;
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == Open)
                depth++;
            else if (text[i] == End && --depth == 0 && i != text.Length - 1)
                return false;
        }
        if (depth != 0)
            return false;
        // The key runs from index 1 to the first Part or End, and the text counts only when
        // English.json has that key.
        int key = 1;
        while (key < text.Length && text[key] != Part && text[key] != End)
            key++;
        english ??= Read(Shipped("English") ?? "{}", "the dll");
        return english.ContainsKey(text.Substring(1, key - 1));
    }

    public static string English(string text)
    {
        if (string.IsNullOrEmpty(text))
            return text;
        // Decodes with English templates. $ values are still localized in Fill, but unlike Show
        // the result is not passed through the game afterwards.
        english ??= Read(Shipped("English") ?? "{}", "the dll");
        int at = 0;
        return Unpack(text, ref at, false, english);
    }

    private static string Format(object value) => value is IFormattable number
        ? number.ToString(null, CultureInfo.InvariantCulture)
        : value?.ToString() ?? "";

    private static string Unpack(string text, ref int at, bool inside, Dictionary<string, string> table)
    {
        StringBuilder result = new StringBuilder();
        while (at < text.Length)
        {
            char symbol = text[at];
            // Inside a value, Part or End ends it and is left for the caller; at the outer level
            // they are copied as plain characters.
            if (inside && (symbol == Part || symbol == End))
                break;
            at++;
            if (symbol != Open)
            {
                result.Append(symbol);
                continue;
            }
            int begin = at;
            while (at < text.Length && text[at] != Part && text[at] != End)
                at++;
            string key = text.Substring(begin, at - begin);
            Dictionary<string, string> values = new Dictionary<string, string>();
            // Each value is read as a name up to Is and then decoded recursively. A value can
            // therefore be a packed text itself, whose own End the inner call consumes. A repeated
            // name keeps its last value.
            while (at < text.Length && text[at] == Part)
            {
                at++;
                int name = at;
                while (at < text.Length && text[at] != Is)
                    at++;
                string value = text.Substring(name, at - name);
                at++;
                values[value] = Unpack(text, ref at, true, table);
            }
            // Skips the End; at the text's end this only moves past the length and the loop stops.
            at++;
            // With no table, the current language is used; with a table, English is used. A
            // missing key is shown as itself either way.
            string template = table == null
                ? Lookup(key)
                : table.TryGetValue(key, out string english) ? english : key;
            // Plural rules follow the template's language: language for the current table, English
            // for the English table.
            result.Append(Fill(template, values, table == null ? language : "English"));
        }
        return result.ToString();
    }

    private static string Fill(string template, Dictionary<string, string> values, string tongue)
    {
        // Plural groups are chosen first, while the counts are still plain values and the
        // placeholders are unreplaced.
        template = Plurals(template, values, tongue);
        foreach (KeyValuePair<string, string> pair in values)
        {
            // A value such as $item_coal is turned into the game's name for it; other values are
            // inserted as they are.
            string shown = pair.Value.StartsWith("$") && Localization.instance != null
                ? Localization.instance.Localize(pair.Value)
                : pair.Value;
            template = template.Replace("{" + pair.Key + "}", shown);
        }
        return template;
    }

    private static string Plurals(string template, Dictionary<string, string> values, string tongue)
    {
        // A template without a vertical bar has no plural groups and is returned untouched.
        if (template.IndexOf('|') < 0)
            return template;
        StringBuilder result = new StringBuilder();
        int copied = 0;
        int open = template.IndexOf('{');
        while (open >= 0)
        {
            int close = template.IndexOf('}', open);
            if (close < 0)
                break;
            // A group {amount|coal|coals} with amount 3 in English gets 1 from Form, so coals is
            // shown. Groups without a bar, or whose first part names no value, are copied as they
            // are and leave {name} for Fill.
            string[] part = template.Substring(open + 1, close - open - 1).Split('|');
            if (part.Length > 1 && values.TryGetValue(part[0], out string count))
            {
                result.Append(template, copied, open - copied).Append(part[1 + Form(count, tongue, part.Length - 1)]);
                copied = close + 1;
            }
            // Searching resumes after this closing brace.
            open = template.IndexOf('{', close);
        }
        return result.Append(template, copied, template.Length - copied).ToString();
    }

    private static int Form(string value, string tongue, int forms)
    {
        // A count that is not a whole number gets the last form.
        if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long raw))
            return forms - 1;
        long number = Math.Abs(raw);
        long last = number % 10, last2 = number % 100;
        // Numbers ending in 1 but not 11, such as 1, 21 and 101, take the first form in the Slavic
        // and Lithuanian rules.
        bool singleForm = last == 1 && last2 != 11;
        // Russian, Ukrainian and Belarusian: 22 ends in 2 and is not 12 to 14, so it gets form 1,
        // while 5 and 12 get form 2. Lithuanian: 2 to 9 and 22 get form 1, and 10 and 11 to 19 get
        // form 2. Other languages use form 0 only for 1.
        int form = tongue switch
        {
            "Russian" or "Ukrainian" or "Belarusian" => singleForm ? 0 : last >= 2 && last <= 4 && last2 != 12 && last2 != 13 && last2 != 14 ? 1 : 2,
            "Lithuanian" => singleForm ? 0 : last >= 2 && (last2 < 11 || last2 > 19) ? 1 : 2,
            _ => number == 1 ? 0 : 1,
        };
        // Clamped to the forms given, so in Russian a two-form group shows 5 with its second form.
        return form >= forms ? forms - 1 : form;
    }

    private static string Lookup(string key)
    {
        if (words == null)
        {
            Localization game = Localization.instance;
            // Loads in the game's selected language, or English when the game's Localization is
            // not up yet.
            if (words == null)
                Load(game?.GetSelectedLanguage() ?? "English", game);
        }
        // A missing key is shown as the key itself.
        return words.TryGetValue(key, out string value) ? value : key;
    }

    private static void Load(string chosen, Localization game)
    {
        language = chosen;
        // English is loaded first and sets the full key set. Later sources only replace its
        // entries, so keys found only in a translation are ignored.
        string texts = Shipped("English");
        if (texts == null)
            RailPlugin.Log.LogError("rail text: the dll has no English.json, every text shows its key");
        words = Read(texts ?? "{}", "the dll");
        string also = "";
        if (chosen != "English")
        {
            // An embedded translation overrides first, and an override file found on disk then
            // overrides that.
            string todo = Shipped(chosen);
            if (todo != null)
            {
                Dictionary<string, string> shipped = Read(todo, "the dll");
                foreach (KeyValuePair<string, string> text in shipped.Where(w => words.ContainsKey(w.Key)))
                    words[text.Key] = text.Value;
                // The logged counts are entries read, not entries that matched English keys.
                also = $", {shipped.Count} of them from the dll";
            }
            string file = Find(chosen);
            if (file != null)
            {
                try
                {
                    // Only an IOException is caught here; the English and embedded texts stay in
                    // place.
                    Dictionary<string, string> read = Read(File.ReadAllText(file), file);
                    foreach (KeyValuePair<string, string> text in read.Where(w => words.ContainsKey(w.Key)))
                        words[text.Key] = text.Value;
                    also += $", {read.Count} of them from {file}";
                }
                catch (IOException error)
                {
                    RailPlugin.Log.LogWarning($"rail text: {file} could not be read, the texts stay English: {error.Message}");
                }
            }
            else if (todo == null)
            {
                also = $", no texts in {chosen} in the dll and no file {Mod}.{chosen}.json, so English";
            }
        }
        // AddWord is reached by reflection. Each text is registered as rail_ plus its key, so the
        // game can resolve $rail_ tokens.
        MethodInfo add = AccessTools.Method(typeof(Localization), "AddWord");
        if (game != null && add == null)
        {
            RailPlugin.Log.LogWarning("rail text: the game has no Localization.AddWord, the piece names show their keys");
        }
        else if (game != null)
        {
            foreach (KeyValuePair<string, string> text in words)
                add.Invoke(game, [Prefix + text.Key, text.Value]);
        }
        RailPlugin.Log.LogInfo($"rail text: {words.Count} texts in {chosen}{also}");
    }

    private static string Shipped(string chosen)
    {
        using Stream stream = typeof(Text).Assembly.GetManifestResourceStream(chosen + ".json");
        // The resource must be named exactly <language>.json; an assembly without it gives null.
        if (stream == null)
            return null;
        using StreamReader reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private static string Find(string chosen)
    {
        try
        {
            // Returns the first matching file anywhere below the BepInEx root, or null when there
            // is none.
            return Directory.EnumerateFiles(Paths.BepInExRootPath, $"{Mod}.{chosen}.json", SearchOption.AllDirectories).FirstOrDefault();
        }
        catch (IOException error)
        {
            RailPlugin.Log.LogWarning($"rail text: the BepInEx folder could not be searched for {Mod}.{chosen}.json: {error.Message}");
            return null;
        }
    }

    private static Dictionary<string, string> Read(string json, string from)
    {
        Dictionary<string, string> read = new Dictionary<string, string>();
        int at = 0;
        // Expects a single flat object of string names to string values; anything else before the
        // opening brace gives an empty table.
        Skip(json, ref at);
        if (at >= json.Length || json[at] != '{')
        {
            RailPlugin.Log.LogWarning($"rail text: {from} is no JSON object");
            return read;
        }
        at++;
        while (true)
        {
            Skip(json, ref at);
            if (at >= json.Length || json[at] == '}')
                return read;
            string name = Quoted(json, ref at);
            Skip(json, ref at);
            // Skips the character between name and value without checking that it is a colon.
            at++;
            Skip(json, ref at);
            string value = Quoted(json, ref at);
            // A non-string value, a missing quote or a bad escape stops reading; the pairs read so
            // far are kept.
            if (name == null || value == null)
            {
                RailPlugin.Log.LogWarning($"rail text: {from} breaks near character {at}, the texts after it are left out");
                return read;
            }
            // A repeated name keeps its last value.
            read[name] = value;
            Skip(json, ref at);
            // The comma is optional, so pairs separated only by whitespace are also read.
            if (at < json.Length && json[at] == ',')
                at++;
        }
    }

    private static void Skip(string json, ref int at)
    {
        while (at < json.Length && char.IsWhiteSpace(json[at]))
            at++;
    }

    private static string Quoted(string json, ref int at)
    {
        // Returns null unless positioned on a quote, and also when the string never closes.
        if (at >= json.Length || json[at] != '"')
            return null;
        StringBuilder result = new StringBuilder();
        at++;
        while (at < json.Length)
        {
            char symbol = json[at];
            if (symbol == '"')
            {
                at++;
                return result.ToString();
            }
            // Backslash n and t become their control characters, and backslash u with four hex
            // digits becomes that character. Any other escaped character, such as a quote or
            // backslash, is taken literally.
            if (symbol == '\\' && at + 1 < json.Length)
            {
                switch (json[++at])
                {
                    case 'n': result.Append('\n'); break;
                    case 't': result.Append('\t'); break;
                    // When four characters do not follow the u, this case is skipped and default
                    // appends a plain u.
                    case 'u' when at + 4 < json.Length:
                        if (!int.TryParse(json.Substring(at + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code))
                            return null;
                        result.Append((char)code);
                        // Moves onto the last hex digit; the at++ below steps past it.
                        at += 4;
                        break;
                    default: result.Append(json[at]); break;
                }
            }
            else
            {
                result.Append(symbol);
            }
            at++;
        }
        return null;
    }

    [HarmonyPatch(typeof(Localization), nameof(Localization.SetupLanguage))]
    private static class NewLanguage
    {
        private static void Postfix(Localization __instance, string language)
        {
            // After the game sets up a language, the table is dropped and rebuilt in that
            // language, which also registers the words with the game again.
            Text.words = null;
            Text.Load(language, __instance);
        }
    }
}
