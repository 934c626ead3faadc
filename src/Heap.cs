/*
 * Keeps a binary min-heap in one list, the children of index i at 2i+1 and 2i+2: Push adds at the
 * end and swaps upward past costlier parents, Pop takes the root and sinks the last item down to
 * its cheaper child.
 */
using System.Collections.Generic;

namespace Belvodex;

/// <summary>A priority heap, the smallest cost first.</summary>
internal class Heap<T>
{
    private readonly List<(T item, float cost)> items = new();

    public int Count => items.Count;

    public void Push(T item, float cost)
    {
        items.Add((item, cost));
        for (int i = items.Count - 1; i > 0; )
        {
            int parent = (i - 1) / 2;
            if (items[parent].cost <= items[i].cost) break;
            (items[parent], items[i]) = (items[i], items[parent]);
            i = parent;
        }
    }

    public (T item, float cost) Pop()
    {
        // With no items this index throws ArgumentOutOfRangeException.
        var top = items[0];
        int last = items.Count - 1;
        // With one item, last is 0: the root is copied onto itself and removed, so the list
        // empties and the loop stops at once.
        items[0] = items[last];
        items.RemoveAt(last);
        for (int i = 0; ; )
        {
            int child = 2 * i + 1, right = child + 1, best = i;
            if (child < items.Count && items[child].cost < items[best].cost) best = child;
            if (right < items.Count && items[right].cost < items[best].cost) best = right;
            if (best == i) break;
            (items[best], items[i]) = (items[i], items[best]);
            i = best;
        }
        return top;
    }
}
