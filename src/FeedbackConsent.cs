using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Splatform;

namespace Belvodex;

/// <summary>Agreement with the sending.</summary>
public static class FeedbackConsent
{
  // The version of the conditions: a file written under another version counts as empty, so earlier
  // agreements and choices cease once the version changes.
  public const int Version = 2;

  private const string FileName = "railroads-feedback-consent.txt";
  private const string Yes = "yes";
  private const string Ticks = "ticks";

  private static string Path => System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, FileName);
  private static string Header => "version " + Version;

  private static string Account
  {
    get
    {
      var user = Splatform.PlatformManager.DistributionPlatform?.LocalUser;
      // Without a signed-in user all agreements go under the account "none".
      return (user as Splatform.IUser)?.PlatformUserID.ToString() ?? "none";
    }
  }

  /// <summary>
  /// Zero stands for no world loaded; Accepted never reports agreement then.
  /// </summary>
  private static long World => ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L;

  private static List<string> Lines()
  {
    try
    {
      if (!File.Exists(Path)) return new List<string>();
      var all = File.ReadAllLines(Path);
      // A file without the current header line counts as empty, so every agreement and choice is
      // dropped on a version change.
      return all.Length > 0 && all[0] == Header ? all.Skip(1).ToList() : new List<string>();
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      RailPlugin.Log.LogWarning("rail feedback: " + FileName + " does not read, the conditions count as not accepted: " + e.Message);
      return new List<string>();
    }
  }

  private static bool Save(List<string> lines)
  {
    try
    {
      File.WriteAllLines(Path, new[] { Header }.Concat(lines));
      return true;
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      RailPlugin.Log.LogWarning("rail feedback: " + FileName + " was not written: " + e.Message);
      return false;
    }
  }

  // Account and world together at the start of a line: one file holds the lines of every account and world.
  private static string YesStart => Yes + " " + Account + " " + World.ToString(CultureInfo.InvariantCulture) + " ";
  private static string TicksStart => Ticks + " " + Account + " ";

  /// <summary>When this machine accepted the conditions for this server.</summary>
  public static DateTime? Accepted()
  {
    // Accept and Withdraw still write under world 0, yet such a line is never read back.
    if (World == 0) return null; // no world is loaded
    var start = YesStart;
    var mine = Lines().FirstOrDefault(l => l.StartsWith(start, StringComparison.Ordinal));
    if (mine == null) return null;
    // The stamp is written with "o" in UTC; reading it as universal keeps it in UTC, and a stamp
    // that does not parse counts as no agreement.
    return DateTime.TryParse(mine.Substring(start.Length), CultureInfo.InvariantCulture,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var when) ? when : null;
  }

  /// <summary>The conditions are accepted.</summary>
  public static bool Given => Accepted() != null;

  /// <summary>Agreeing is the deliberate act of this machine for this server.</summary>
  public static void Accept()
  {
    var start = YesStart;
    // Any earlier line of this account and world is removed first, so each holds at most one yes
    // line.
    var lines = Lines().Where(l => !l.StartsWith(start, StringComparison.Ordinal)).ToList();
    lines.Add(start + DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
    if (Save(lines)) RailPlugin.Log.LogInfo("rail feedback: this machine accepted the conditions of version " + Version + " for this server");
    // The mark is told even when the save failed.
    Feedback.TellMark();
  }

  /// <summary>Takes back the agreement of this machine for this server.</summary>
  public static void Withdraw()
  {
    var start = YesStart;
    // Only the yes line of this account and world goes; lines of other accounts, worlds and the
    // choices stay.
    if (Save(Lines().Where(l => !l.StartsWith(start, StringComparison.Ordinal)).ToList())) RailPlugin.Log.LogInfo("rail feedback: this machine took its consent back");
    Feedback.TellMark();
  }

  /// <summary>The record of the agreement, or null when none is given.</summary>
  public static string Record()
  {
    var when = Accepted();
    return when == null ? null : Header + "\naccepted " + when.Value.ToString("o", CultureInfo.InvariantCulture) + "\n";
  }

  // The choices have defaults and are not part of the condition: changing one of them does not
  // require signing again and leaves what was already agreed alone.
  private static bool[] Choices()
  {
    var start = TicksStart;
    var mine = Lines().FirstOrDefault(l => l.StartsWith(start, StringComparison.Ordinal))?.Substring(start.Length).Split(' ');
    // By default both logs go along, with every line.
    return mine == null || mine.Length != 3 ? new[] { true, true, false } : mine.Select(part => part == "1").ToArray();
  }

  /// <summary>Sets one choice and saves it.</summary>
  private static void Choose(int which, bool on)
  {
    // The choices are read and written whole, so setting one keeps the other two as saved.
    var choices = Choices();
    choices[which] = on;
    var start = TicksStart;
    var lines = Lines().Where(l => !l.StartsWith(start, StringComparison.Ordinal)).ToList();
    lines.Add(start + string.Join(" ", choices.Select(choice => choice ? "1" : "0")));
    Save(lines);
  }

  /// <summary>Whether the final log goes with a crash.</summary>
  public static bool SendLast
  {
    get => Choices()[0];
    set => Choose(0, value);
  }

  /// <summary>Whether Unitys editor log goes with a crash.</summary>
  public static bool SendUnity
  {
    get => Choices()[1];
    set => Choose(1, value);
  }

  /// <summary>Whether only errors go along.</summary>
  public static bool OnlyErrors
  {
    get => Choices()[2];
    set => Choose(2, value);
  }
}
