/*
 * Reads a read-only list of LineId values front to back through a moving index, without changing
 * the list. A default struct has no list and reports a Count of zero.
 */
using System.Collections.Generic;

namespace Belvodex
{
  public struct LineQueue
  {
    public LineQueue(IReadOnlyList<LineId> list)
    {
      this.list = list;
      next = 0;
    }

    public int Count => list == null ? 0 : list.Count - next;
    public int Read => next;
    public LineId Peek()
    {
      return list[next];
    }

    public LineId Dequeue()
    {
      return list[next++];
    }

    /// <summary>
    /// Copies the unread items in order but leaves the read index where it is.
    /// </summary>
    public LineId[] Rest()
    {
      LineId[] lines = new LineId[Count];
      for (int i = 0; i < lines.Length; i++)
      {
        lines[i] = list[next + i];
      }
      return lines;
    }

    private readonly IReadOnlyList<LineId> list;
    private int next;
  }
}
