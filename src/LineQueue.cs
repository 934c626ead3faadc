using System.Collections.Generic;
using UnityEngine;

namespace Belvodex;

// The lines of a list, handed out one at a time; empty once the last one is taken.
//
public struct LineQueue
{
    private readonly IReadOnlyList<LineId> list;
    private int next;

    /// <summary>
    /// The queue reads the list in place; it keeps only a position.
    /// </summary>
    public LineQueue(IReadOnlyList<LineId> list)
    {
        this.list = list;
        next = 0;
    }

    /// <summary>
    /// A null list counts as empty.
    /// </summary>
    public int Count => list == null ? 0 : list.Count - next;
    public int Read => next;  // how many have already been taken
    /// <summary>
    /// No bounds check: call Peek and Dequeue only while Count &gt; 0. Being a struct, a copy
    /// dequeues on its own.
    /// </summary>
    public LineId Peek() => list[next];
    public LineId Dequeue() => list[next++];
    public LineId[] Rest()  // the ones not yet read
    {
        var rest = new LineId[Count];
        for (int i = 0; i < rest.Length; i++)
            rest[i] = list[next + i];
        return rest;
    }
}
