// Stand-in for the game's localization, console and chat (the game is the host; written from the mod's callers only).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>A small least-recently-used cache by string key.</summary>
public class LRUCache<T> {
    private readonly int m_capacity;
    private readonly Dictionary<string, LinkedListNode<KeyValuePair<string, T>>> m_map = new Dictionary<string, LinkedListNode<KeyValuePair<string, T>>>();
    private readonly LinkedList<KeyValuePair<string, T>> m_order = new LinkedList<KeyValuePair<string, T>>();

    public LRUCache(int capacity) { m_capacity = Math.Max(1, capacity); }

    public int Count => m_map.Count;

    public bool TryGet(string key, out T value) {
        if (m_map.TryGetValue(key, out var node)) {
            m_order.Remove(node);
            m_order.AddFirst(node);
            value = node.Value.Value;
            return true;
        }
        value = default;
        return false;
    }

    public void Put(string key, T value) {
        if (m_map.TryGetValue(key, out var old)) {
            m_order.Remove(old);
            m_map.Remove(key);
        }
        else if (m_map.Count >= m_capacity) {
            var last = m_order.Last;
            m_order.RemoveLast();
            m_map.Remove(last.Value.Key);
        }
        m_map[key] = m_order.AddFirst(new KeyValuePair<string, T>(key, value));
    }

    public void EvictAll() {
        m_map.Clear();
        m_order.Clear();
    }
}

/// <summary>The game's word table: Localize replaces each $word of a text with the word in the
/// selected language. The host gives the words of each language in Languages.</summary>
public class Localization {
    private static Localization m_instance;
    public static Localization instance => m_instance ??= new Localization();

    /// <summary>Host-facing: the game's words by language, keys without the $.</summary>
    public static readonly Dictionary<string, Dictionary<string, string>> Languages = new Dictionary<string, Dictionary<string, string>>();

    private Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private LRUCache<string> m_cache = new LRUCache<string>(500);
    private string m_language = "English";

    private Localization() {
        m_instance = this;
        SetupLanguage("English");
    }

    public string GetSelectedLanguage() => m_language;

    /// <summary>Loads the words of a language (English under those it lacks).</summary>
    public bool SetupLanguage(string language) {
        m_language = language;
        m_translations.Clear();
        m_cache.EvictAll();
        if (Languages.TryGetValue("English", out var english))
            foreach (var pair in english) AddWord(pair.Key, pair.Value);
        bool found = Languages.TryGetValue(language, out var words);
        if (found)
            foreach (var pair in words) AddWord(pair.Key, pair.Value);
        return found || language == "English";
    }

    private void AddWord(string key, string value) {
        m_translations.Remove(key);
        m_translations.Add(key, value);
    }

    /// <summary>The text with each $word (letters, digits, _) replaced by its word; an unknown one stays.</summary>
    public string Localize(string text) {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        if (m_cache.TryGet(text, out var done)) return done;
        var result = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length) {
            char c = text[i];
            if (c != '$') { result.Append(c); i++; continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string word = text.Substring(i + 1, end - i - 1);
            result.Append(word.Length > 0 && m_translations.TryGetValue(word, out var found) ? found : text.Substring(i, end - i));
            i = end;
        }
        string localized = result.ToString();
        m_cache.Put(text, localized);
        return localized;
    }

    /// <summary>The text localized, with $1, $2 ... replaced by the localized words.</summary>
    public string Localize(string text, params string[] words) {
        text = Localize(text);
        for (int i = words.Length - 1; i >= 0; i--) text = text.Replace("$" + (i + 1), Localize(words[i]));
        return text;
    }
}

public static class RichTextExtensions {
    /// <summary>The text without its rich-text tags such as &lt;color=red&gt; or &lt;b&gt;.</summary>
    public static string RemoveRichTextTags(this string text) =>
        string.IsNullOrEmpty(text) ? text : System.Text.RegularExpressions.Regex.Replace(text, "<[^<>]*>", "");
}

/// <summary>The console and the chat share this: registered commands run from a typed line, and
/// each line AddString writes is kept in m_chatBuffer for the host to print.</summary>
public class Terminal : MonoBehaviour {
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    /// <summary>Every registered command by its lower-case name.</summary>
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public TMP_Text m_output;
    public GameObject m_chatWindow;
    /// <summary>Host-facing: every line written, oldest first.</summary>
    public readonly List<string> m_chatBuffer = new List<string>();
    protected bool m_focused;

    protected virtual void Awake() {
        if (m_chatWindow == null) {
            m_chatWindow = GuiKit.Child(transform, "Window").gameObject;
            m_output = GuiKit.Text(m_chatWindow.transform, "Output");
        }
    }

    public void AddString(string text) {
        foreach (string line in (text ?? "").Split('\n')) m_chatBuffer.Add(line);
        while (m_chatBuffer.Count > 200) m_chatBuffer.RemoveAt(0);
        if (m_output != null) m_output.text = string.Join("\n", m_chatBuffer.Skip(Math.Max(0, m_chatBuffer.Count - 30)));
    }

    public bool HasFocus() => m_focused && m_chatWindow != null && m_chatWindow.activeInHierarchy;

    /// <summary>Host-facing: runs a typed line as a command; false when no command has its first
    /// word. The command's output goes to AddString.</summary>
    public bool TryRunCommand(string line) {
        var args = new ConsoleEventArgs(line ?? "", this);
        if (args.Length == 0 || !commands.TryGetValue(args[0].ToLowerInvariant(), out var command)) {
            AddString("unknown command: " + line);
            return false;
        }
        AddString("> " + line);
        command.RunAction(args);
        return true;
    }

    /// <summary>Host-facing: the lines written since the last call.</summary>
    public List<string> TakeOutput() {
        var taken = new List<string>(m_chatBuffer);
        m_chatBuffer.Clear();
        return taken;
    }

    public class ConsoleEventArgs {
        public string[] Args;
        public string FullLine;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context) {
            FullLine = line;
            Context = context;
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    public class ConsoleCommand {
        public string Command;
        public string Description;
        public bool IsCheat;
        public bool IsNetwork;
        public bool OnlyServer;
        private readonly ConsoleEvent action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
                              bool isNetwork = false, bool onlyServer = false) {
            Command = command.ToLowerInvariant();
            Description = description;
            this.action = action;
            IsCheat = isCheat;
            IsNetwork = isNetwork;
            OnlyServer = onlyServer;
            commands[Command] = this;
        }

        public void RunAction(ConsoleEventArgs args) {
            try { action?.Invoke(args); }
            catch (Exception e) { args.Context?.AddString("the command failed: " + e.Message); }
        }
    }
}

public class Chat : Terminal {
    public static Chat instance;

    protected override void Awake() {
        base.Awake();
        instance = this;
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }
}

public class Console : Terminal {
    public static Console instance;

    protected override void Awake() {
        base.Awake();
        instance = this;
        m_chatWindow.SetActive(false);
    }

    private void OnDestroy() {
        if (instance == this) instance = null;
    }

    public static bool IsVisible() => instance != null && instance.m_chatWindow != null && instance.m_chatWindow.activeSelf;

    /// <summary>Host-facing: opens or closes the console window (F5 in the game).</summary>
    public void SetVisible(bool visible) {
        m_chatWindow.SetActive(visible);
        m_focused = visible;
    }

    private void Update() {
        if (Input.GetKeyDown(KeyCode.F5)) SetVisible(!IsVisible());
    }
}
