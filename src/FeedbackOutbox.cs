using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace Belvodex;

/// <summary>Saves packed reports and sends them to the backend until they are answered.</summary>
public static class FeedbackOutbox
{
  // The backend endpoint. A POST carries the report as one gzip stream, the code of the report the event
  // and the envelope auth of Sentry.
  private const string Backend = "https://feedback.example/api/feedback";

  // The interval between two tries, in case there are reports for the backend.
  private const float RetryEvery = 60f;

  // What became of a report the backend looked at.
  public enum Outcome
  {
    Taken,
    Limit,
    Refused,
    Later
  }

  // The outcome of a try, for whoever shows it.
  public class Answer
  {
    public Outcome outcome = Outcome.Later;
  }

  // The place of a report that was not sent, in the BepInEx folder of the machine.
  private static string Folder => Path.Combine(BepInEx.Paths.BepInExRootPath, "feedback");

  // Where a packed report waits for the backend. Written when the report arises, send.txt names the
  // address of the event (code, event and auth header), envelope.gz is the packed envelope itself.
  public static void Save(string code, string eventId, string auth, byte[] envelope,
      string text, IEnumerable<(string Name, byte[] Bytes)> files)
  {
    // The code names the folder, so saving the same code again overwrites that report.
    var here = Path.Combine(Folder, code);
    try
    {
      Directory.CreateDirectory(Path.Combine(here, "files"));
      File.WriteAllBytes(Path.Combine(here, Envelope), envelope);
      File.WriteAllText(Path.Combine(here, "report.txt"), text, System.Text.Encoding.UTF8);
      foreach (var (name, bytes) in files)
        File.WriteAllBytes(Path.Combine(here, "files", Safe(name)), bytes);
      // send.txt is written last: Waiting only lists folders that have it, so a report that failed
      // partway is never sent, and Sweep drops it after a day.
      File.WriteAllLines(Path.Combine(here, Address), new[] { code, eventId, auth });
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      RailPlugin.Log.LogWarning("rail feedback: the report " + code + " is not saved in " + here + ": " + e.Message);
    }
  }

  // A report does not wait for the backend forever: after this time it is deleted.
  private static readonly TimeSpan GiveUpAfter = TimeSpan.FromDays(1);
  private const string Envelope = "envelope.gz";
  private const string Address = "send.txt";

  // Marker files of a report the backend answered: such a report is not sent again.
  private const string Taken = "sent";
  private const string Refused = "refused";
  private static float nextRetry;
  private static bool sending;

  /// <summary>Sends a report to the backend and puts the outcome into the answer: a report the backend
  /// took or refused is deleted, any other stays in the folder to be sent again.</summary>
  public static IEnumerator Upload(string code, string eventId, string auth, byte[] envelope, Answer answer)
  {
    using var request = new UnityWebRequest(Backend, UnityWebRequest.kHttpVerbPOST);
    request.uploadHandler = new UploadHandlerRaw(envelope);
    request.downloadHandler = new DownloadHandlerBuffer();
    request.SetRequestHeader("Content-Type", "application/octet-stream");
    request.SetRequestHeader("X-Feedback-Code", code);
    request.SetRequestHeader("X-Feedback-Event", eventId);
    request.SetRequestHeader("X-Sentry-Auth", auth);
    request.timeout = 120;
    yield return request.SendWebRequest();
    var status = request.responseCode;
    var text = ((long)status + " " + request.error + " " + request.downloadHandler?.text).Trim();
    // Success covers every answer below 400; 429, 400, 413 and 422 are final and the folder is
    // deleted, any other failure keeps it for a retry.
    if (request.result == UnityWebRequest.Result.Success)
    {
      answer.outcome = Outcome.Taken;
      // Drop deletes the folder outright, so the sent and refused marker files only count when
      // something else writes them.
      Drop(code);
      RailPlugin.Log.LogInfo("rail feedback: the backend took the report " + code + ", event " + eventId + ", " + envelope.Length / 1024 + " KB packed");
    }
    else if (status == 429)
    {
      answer.outcome = Outcome.Limit;
      Drop(code);
      RailPlugin.Log.LogWarning("rail feedback: the backend refused the report " + code + ", the limit of a day is reached: " + text);
    }
    else if (status == 400 || status == 413 || status == 422)
    {
      answer.outcome = Outcome.Refused;
      Drop(code);
      RailPlugin.Log.LogWarning("rail feedback: the backend refused the report " + code + ": " + text);
    }
    else
    {
      answer.outcome = Outcome.Later;
      RailPlugin.Log.LogWarning("rail feedback: the report " + code + " did not reach the backend, it is sent again in " + RetryEvery.ToString("0") + " s: " + text);
    }
  }

  /// <summary>Goes through the saved reports, once a while, on the server: sends the oldest one that
  /// was not taken and drops the ones that were long in waiting or taken.</summary>
  public static void Tick(Func<IEnumerator, bool> run)
  {
    // nextRetry moves on before anything else, so a failing report waits a full interval before
    // the next try.
    if (!Network.IsServer || sending || Time.time < nextRetry) return; // only the server sends, one report at a time
    nextRetry = Time.time + RetryEvery;
    Sweep();
    if (!Settings.FeedbackOn) return; // the feedback was switched off: what is saved waits until it is back

    var wait = Waiting().FirstOrDefault();
    if (wait == null) return;

    string[] address;
    byte[] envelope;
    try
    {
      address = File.ReadAllLines(Path.Combine(wait, Address));
      envelope = File.ReadAllBytes(Path.Combine(wait, Envelope));
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      RailPlugin.Log.LogWarning("rail feedback: the saved report in " + wait + " does not read: " + e.Message);
      // An unreadable report would block the queue as the oldest one forever, so it is dropped.
      Drop(Path.GetFileName(wait));
      return;
    }

    // send.txt holds code, event and auth on three lines; fewer means the report cannot be
    // addressed.
    if (address.Length < 3)
    {
      RailPlugin.Log.LogWarning("rail feedback: the saved report in " + wait + " has no address to send to");
      Drop(Path.GetFileName(wait));
      return;
    }

    // run tells whether the coroutine started; when it did, Retry clears sending on finishing or
    // being stopped.
    sending = run(Retry(address[0], address[1], address[2], envelope));
  }

  /// <summary>Sends a saved report again: the address and the bytes are those the report was saved
  /// with, the answer is only logged.</summary>
  private static IEnumerator Retry(string code, string eventId, string auth, byte[] envelope)
  {
    try
    {
      RailPlugin.Log.LogInfo("rail feedback: the report " + code + " goes to the backend again");
      yield return Upload(code, eventId, auth, envelope, new Answer());
    }
    finally
    {
      // In finally so a stopped coroutine does not leave sending set and block every later try.
      sending = false;
    }
  }

  /// <summary>Reports that were not answered yet, the oldest one first: a taken or refused one is not
  /// sent again.</summary>
  private static IEnumerable<string> Waiting()
  {
    if (!Directory.Exists(Folder)) return Enumerable.Empty<string>();
    return Directory.GetDirectories(Folder)
        .Where(dir => File.Exists(Path.Combine(dir, Address)) && !File.Exists(Path.Combine(dir, Taken)) && !File.Exists(Path.Combine(dir, Refused)))
        .OrderBy(Directory.GetCreationTimeUtc);
  }

  /// <summary>Looks through the report folders: what did not reach the backend in a day or was
  /// answered by it is deleted, so the folder never fills up.</summary>
  public static void Sweep()
  {
    try
    {
      if (!Directory.Exists(Folder)) return;
      foreach (var dir in Directory.GetDirectories(Folder))
      {
        var sent = File.Exists(Path.Combine(dir, Taken)) || File.Exists(Path.Combine(dir, Refused));
        // Reports older than GiveUpAfter, one day, are deleted even when never sent.
        if (sent || DateTime.UtcNow - Directory.GetCreationTimeUtc(dir) > GiveUpAfter)
        {
          if (!sent) RailPlugin.Log.LogWarning("rail feedback: the report " + Path.GetFileName(dir) + " did not reach the backend in a day, it is deleted");
          Drop(Path.GetFileName(dir));
        }
      }
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      RailPlugin.Log.LogWarning("rail feedback: the saved reports were not looked through: " + e.Message);
    }
  }

  /// <summary>Deletes the folder of a report.</summary>
  private static void Drop(string code)
  {
    try
    {
      Directory.Delete(Path.Combine(Folder, code), true);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      RailPlugin.Log.LogWarning("rail feedback: the folder of the report " + code + " is not deleted: " + e.Message);
    }
  }

  /// <summary>The name with every character a file name cannot hold replaced.</summary>
  private static string Safe(string name)
  {
    var bad = Path.GetInvalidFileNameChars();
    // Every character a file name cannot hold becomes an underscore, e.g. "a/b.log" turns into
    // "a_b.log" on systems where the slash is not allowed.
    return string.Concat(name.Select(c => bad.Contains(c) ? '_' : c));
  }
}
