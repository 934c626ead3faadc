using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using Splatform;
using UnityEngine;
using UnityEngine.Networking;

namespace Belvodex;

/// <summary>Copies of the game log that outlast a restart.</summary>
public static class RailLogs
{
  private const float CopyEvery = 60;
  private const string RotatedKey = "belvodex.logs.rotated";
  private const string Current = "LogOutput.log";
  private const string Last = "LogOutput.last.log";
  private const string Prev = "LogOutput.prev.log";

  private static GameObject copier;

  /// <summary>Starts keeping a copy of the game log.</summary>
  public static void Load()
  {
    Rotate();
    Copy();
    // The copy on quit catches what was written after the last timed copy.
    Application.quitting += Copy;
    copier = new GameObject("bf_rail_logs");
    UnityEngine.Object.DontDestroyOnLoad(copier);
    copier.AddComponent<LogCopier>();
  }

  /// <summary>Stops the copying.</summary>
  public static void Unload()
  {
    Application.quitting -= Copy;
    if (copier != null)
    {
      UnityEngine.Object.Destroy(copier);
      copier = null;
    }
  }

  /// <summary>Moves the copy of the last run aside, once per process.</summary>
  private static void Rotate()
  {
    // The flag lives in the AppDomain so that a second Load in the same process does not move the
    // copy of this run aside.
    if (AppDomain.CurrentDomain.GetData(RotatedKey) != null) return;
    AppDomain.CurrentDomain.SetData(RotatedKey, true);
    var last = Path.Combine(Paths.BepInExRootPath, Last);
    var prev = Path.Combine(Paths.BepInExRootPath, Prev);
    try
    {
      if (File.Exists(last))
      {
        // Deleting first lets the move succeed when an older previous copy exists.
        File.Delete(prev); // File.Move does not overwrite an existing file
        File.Move(last, prev);
      }
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      RailPlugin.Log.LogWarning("rail feedback: the log of the last run did not move to " + Prev + ": " + e.Message);
    }
  }

  /// <summary>Opens a file for reading while another process still writes to it.</summary>
  public static FileStream Shared(string path)
  {
    // ReadWrite and Delete sharing let the log be read while the logger holds it open for writing.
    return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
  }

  /// <summary>Appends what is new in the game log to the copy.</summary>
  public static void Copy()
  {
    var current = Path.Combine(Paths.BepInExRootPath, Current);
    var last = Path.Combine(Paths.BepInExRootPath, Last);
    try
    {
      var have = File.Exists(last) ? new FileInfo(last).Length : 0L;
      using var log = Shared(current);
      // The copy shrinking below what was copied means the log was started anew, so the copy is
      // rewritten from the start rather than appended.
      if (log.Length < have) have = 0; // BepInEx starts anew after a restart
      log.Seek(have, SeekOrigin.Begin);
      using FileStream rest = new(last, have == 0 ? FileMode.Create : FileMode.Append, FileAccess.Write);
      log.CopyTo(rest);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      // Log can be null during quitting, so the warning is only written when it is still there.
      RailPlugin.Log?.LogWarning("rail feedback: no copy of " + Current + " into " + Last + ": " + e.Message);
    }
  }

  // Belt and braces: the file is also copied while the game plays, the copy on quit alone is lost when the
  // game is killed or the power goes.
  /// <summary>Copies the log once a minute.</summary>
  private class LogCopier : MonoBehaviour
  {
    private float copiedAt;

    /// <summary>Copies when a minute has passed.</summary>
    private void Update()
    {
      // Real time keeps counting while the game is paused, so copies go on during a pause; the
      // first copy runs on the first frame, as copiedAt starts at zero.
      if (Time.realtimeSinceStartup - copiedAt >= RailLogs.CopyEvery)
      {
        copiedAt = Time.realtimeSinceStartup;
        RailLogs.Copy();
      }
    }
  }
}
