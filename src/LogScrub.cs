using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Belvodex
{
  /// <summary>A log taken from a game: player data taken out, every source kept.</summary>
  public static class LogScrub
  {
    // Player names are gathered from these lines and scrubbed out of every line; the lines of the player
    // history are dropped whole.
    private static readonly Regex Persona = new Regex(@"persona:\s*(.+?)\s*$");
    private static readonly Regex UserInfo = new Regex(@"\[([^\[\],]+), [A-Za-z]+_\w+, [^\]]*\], ([^)\]\r\n]+)\)");
    private const string History = "Player history entry";
    private static readonly Regex HistoryName = new Regex(@"index \d+:\s+(.+?) \([A-Za-z]+_\w+, ");
    private static readonly Regex SteamId = new Regex(@"(?<!\d)(?:7656119\d{10}|90\d{15})(?!\d)");
    private static readonly Regex SteamId3 = new Regex(@"\[[UGAI]:\d+:\d+(?::\d+)?\]");
    private static readonly Regex PlatformId = new Regex(@"\b(?:Steam|Xbox|PlayFab|None)_\w+");
    private static readonly Regex PlayFabId = new Regex(@"(?<![0-9A-Za-z])[0-9A-Fa-f]{16}(?![0-9A-Za-z])");

    // Addresses, with or without a port, are taken out; in a loading line a match right before a closing
    // bracket stays (see Line).
    private static readonly Regex Ip4 = new Regex(@"(?<![\d.])(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)\.){3}(?:25[0-5]|2[0-4]\d|1?\d?\d)(?::\d{1,5})?(?!\d|\.\d)");
    private static readonly Regex Ip6 = new Regex(@"(?<![\w:])(?:[0-9A-Fa-f]{1,4}:){4,7}[0-9A-Fa-f]{1,4}(?![\w:])");
    private static readonly Regex Ip6Short = new Regex(@"(?<![\w:])(?:[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,6})?::(?:[0-9A-Fa-f]{1,4}(?::[0-9A-Fa-f]{1,4}){0,6})?(?![\w:])");

    // Mail addresses and the account names in user paths name people as well.
    private static readonly Regex Email = new Regex(@"[\w.+-]+@[\w-]+\.[\w.-]*\w");
    private static readonly Regex WindowsUser = new Regex(@"(?i)([a-z]:[\\/]+users[\\/]+)[^\\/\r\n:*?""<>|]+");
    private static readonly Regex UnixUser = new Regex(@"(/(?:Users|home)/)[^/\r\n]+");

    // A folder whose path names the player: every spelling of it in a line is scrubbed.
    public static string SaveFolder;

    /// <summary>The same on the bytes of a log, with the player names known beforehand.</summary>
    public static byte[] Clean(byte[] bytes, List<string> names)
    {
      return Encoding.UTF8.GetBytes(Clean(Encoding.UTF8.GetString(bytes), names));
    }

    /// <summary>The text without the player data, with the names the text itself tells.</summary>
    public static string Clean(string text)
    {
      var names = new HashSet<string>();
      // Names are gathered from every line before any line is scrubbed, so a name found late is
      // also taken out of earlier lines.
      foreach (var line in text.Split('\n')) NamesOf(line, names);
      return Clean(text, Sorted(names));
    }

    /// <summary>The text without the player data, with a known list of player names.</summary>
    public static string Clean(string text, List<string> names)
    {
      var cleaned = new StringBuilder(text.Length);
      var computer = System.Environment.MachineName ?? "";
      foreach (var line in text.Split('\n'))
      {
        // A history entry names a player; the line is dropped whole.
        if (line.Contains(History)) continue;

        cleaned.Append(Line(line, names, computer)).Append('\n');
      }

      // The source split at every newline ends with an empty part when the text did; keep the ending.
      if (cleaned.Length > 0 && !text.EndsWith("\n")) cleaned.Length--;
      return cleaned.ToString();
    }

    /// <summary>The player names a log tells of: persona lines, signed-in players and the player history.
    /// The stream is read as UTF8 and closed.</summary>
    public static List<string> NamesIn(FileStream file)
    {
      var names = new HashSet<string>();
      using var reader = new StreamReader(file, Encoding.UTF8);
      string line;
      while ((line = reader.ReadLine()) != null) NamesOf(line, names);
      return Sorted(names);
    }

    /// <summary>Adds the player names a line tells of.</summary>
    private static void NamesOf(string line, HashSet<string> names)
    {
      foreach (Match match in Persona.Matches(line)) names.Add(match.Groups[1].Value.Trim());
      foreach (Match match in UserInfo.Matches(line))
      {
        names.Add(match.Groups[1].Value.Trim()); // the name of the player
        // The second group of a sign-in line is scrubbed like a name.
        names.Add(match.Groups[2].Value.Trim()); // and the address the player came from
      }
      foreach (Match match in HistoryName.Matches(line)) names.Add(match.Groups[1].Value.Trim());
    }

    /// <summary>The names without empty ones, longest first.</summary>
    private static List<string> Sorted(HashSet<string> names)
    {
      // Empty and "-" names would match everywhere, so they are dropped.
      names.RemoveWhere(name => name == "" || name == "-");

      // Scrubbing shorter names first leaves the longer ones half cut and readable.
      return System.Linq.Enumerable.ToList(System.Linq.Enumerable.OrderByDescending(names, name => name.Length));
    }

    // Replaces a name only where it stands whole, not inside a longer word; the name is escaped, so the
    // symbols in it match as they are.
    private static string Whole(string line, string name, string mark)
    {
      if (!line.Contains(name)) return line;
      // Letters and digits around the name block a match, e.g. the name "Bo" is not scrubbed
      // inside "Boat".
      return Regex.Replace(line, @"(?<![\p{L}\p{N}])" + Regex.Escape(name) + @"(?![\p{L}\p{N}])", mark);
    }

    /// <summary>One line: internal information taken out, timing, places, assets kept.</summary>
    private static string Line(string line, List<string> names, string computer)
    {
      // Names go first, before the ID and path patterns change the text they could stand in.
      foreach (var name in names) line = Whole(line, name, "<steam name>");

      // The machine name, as it appears in paths and elsewhere; a very short one is left alone.
      if (computer.Length >= 3) line = Whole(line, computer, "<computer>");

      line = SteamId.Replace(line, "<steam id>");
      line = SteamId3.Replace(line, "<steam id>");
      line = PlatformId.Replace(line, "<platform id>");
      line = PlayFabId.Replace(line, "<playfab id>");

      line = Email.Replace(line, "<email>");

      // The save folder in every spelling of its slashes, then the account name in user paths.
      if (!string.IsNullOrEmpty(SaveFolder))
        line = line.Replace(SaveFolder, "<savedir>").Replace(SaveFolder.Replace('/', '\\'), "<savedir>").Replace(SaveFolder.Replace('\\', '/'), "<savedir>");
      line = WindowsUser.Replace(line, "$1<user>");
      line = UnixUser.Replace(line, "$1<user>");

      // In a loading line a match right before a closing bracket stays.
      var load = line.Contains(LoadLine);
      // In a line holding "] Loading [" an address followed directly by "]" is kept; every other
      // IPv4 address, with its port, becomes <ip>.
      line = Ip4.Replace(line, match => load && match.Index + match.Length < line.Length && line[match.Index + match.Length] == ']' ? match.Value : "<ip>");
      line = Ip6.Replace(line, "<ip>");

      // A bare :: stays; a longer run with :: is a shortened address.
      return Ip6Short.Replace(line, match => match.Value.Length > 2 ? "<ip>" : match.Value);
    }

    /// <summary>Only the fatal entries, the errors and the entries of this mod, each with the lines that
    /// follow it.</summary>
    public static byte[] Short(byte[] bytes)
    {
      return Encoding.UTF8.GetBytes(Short(Encoding.UTF8.GetString(bytes)));
    }

    /// <summary>Only the fatal entries, the errors and the entries of this mod, each with the lines that
    /// follow it.</summary>
    public static string Short(string text)
    {
      var short_text = new StringBuilder();
      var kept = false;
      foreach (string line in text.Split('\n'))
      {
        // A line without a level head follows the decision of the head before it; every head decides for itself.
        Match head = Level.Match(line);
        if (head.Success)
        {
          var level = head.Groups[1].Value;
          // Fatal and Error are kept from every source, lower levels only from the sources in
          // RailSources.
          kept = level == "Fatal" || level == "Error" || System.Linq.Enumerable.Contains(RailSources, head.Groups[2].Value.Trim());
        }

        if (kept) short_text.Append(line).Append('\n');
      }
      return short_text.ToString();
    }

    // The source inside the level: every Debug, Info, Message and Warning of a foreign mod goes away.
    private static readonly Regex Level = new Regex(@"^\[(Fatal|Error|Warning|Message|Info|Debug)\s*:\s*([^\]]*)\]");
    private static readonly string[] RailSources = { "Belvodex rail", "Railroads" };

    // Lines that name a player by name.
    private static readonly Regex[] Characters =
    {
      new Regex(@"\(\[([^\[\],]+), \d+:\d+\], \["),
      new Regex(@"rail net: (.+?) over "),
      new Regex(@"rail feedback: (.+?) (?:has not )?accepted the conditions"),
      new Regex(@"Got character ZDOID from (.+?) :")
    };

    private static readonly string[] NoCharacter = { "this machine", "this game reaches the server" };
    private const string LoadLine = "] Loading [";

    /// <summary>Labels the known names and the names the texts tell of as "player <number>", in ordinal
    /// order; the names in <paramref name="yes"/> and a few phrases stay.</summary>
    public static Dictionary<string, string> Labels(IEnumerable<string> known, IEnumerable<string> yes, IEnumerable<string> texts)
    {
      var names = new HashSet<string>(known);
      foreach (var text in texts)
        foreach (Regex regex in Characters)
          foreach (Match match in regex.Matches(text))
            names.Add(match.Groups[1].Value.Trim());
      names.ExceptWith(yes);
      names.ExceptWith(NoCharacter);
      // Names shorter than two characters and those starting with "the player " are skipped, so
      // already labelled text is not labelled again.
      names.RemoveWhere(name => name.Length < 2 || name.StartsWith("the player "));

      var labels = new Dictionary<string, string>();
      // Ordinal order makes the numbers repeatable: the same names always get the same labels,
      // e.g. "Ann" becomes player 1 and "Bob" player 2.
      foreach (var name in System.Linq.Enumerable.OrderBy(names, name => name, System.StringComparer.Ordinal))
        labels[name] = "player " + (labels.Count + 1);
      return labels;
    }

    /// <summary>Longest name first, so a name nested in another one is not left scrubbed in half.</summary>
    public static string Label(string text, Dictionary<string, string> labels)
    {
      // A longer name is replaced before a shorter one it contains, so it is not partly
      // relabelled.
      foreach (var pair in System.Linq.Enumerable.OrderByDescending(labels, pair => pair.Key.Length)) text = Whole(text, pair.Key, pair.Value);
      return text;
    }
  }
}
