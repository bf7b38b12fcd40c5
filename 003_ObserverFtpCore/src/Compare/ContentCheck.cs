/*
 * Turns file bytes into lines and produces a line-by-line diff. SplitLines decodes and normalizes
 * the text. Compare then strips the lines that match at both ends and hands the rest to Middle.
 * Middle runs the Myers search and backtracks through its saved rows, labelling each line as same,
 * removed or added with 1-based line numbers on the side or sides it exists on.
 */
namespace ObserverFtp.Core.Compare;

public sealed record DiffLine(DiffKind Kind, int? Left, int? Right, string Text);

/// <summary>
/// Line by line diff using the Myers algorithm: minimal edits and deterministic.
/// Common head and tail are stripped first (most edits touch only a few lines),
/// and past a work limit the rest degrades to remove all and add all rather
/// than running the quadratic worst case.
/// </summary>
public static class LineDiff
{
    private const long MaxEdits = 40_000_000;

    public static string[] SplitLines(byte[] data)
    {
        // Lone CR bytes stay inside their line.
        var text = DecodeText(data).Replace("\r\n", "\n");
        // Empty data splits into a single empty string, which the next step removes, leaving no
        // lines at all.
        var lines = text.Split('\n');
        // A final newline does not make an extra blank line.
        return lines.Length > 0 && lines[^1].Length == 0 ? lines[..^1] : lines;
    }

    public static string DecodeText(byte[] data)
    {
        try
        {
            // Strict UTF-8 throws on invalid sequences, so non-UTF-8 files fall back to Latin-1,
            // which decodes every byte.
            return new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true)
                .GetString(data).TrimStart('\uFEFF');
        }
        catch (System.Text.DecoderFallbackException)
        {
            return System.Text.Encoding.Latin1.GetString(data);
        }
    }

    public static IReadOnlyList<DiffLine> Compare(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        // Example: a = x,y,z and b = x,q,z give skip 1 and end 2 on both sides, so only y against
        // q reaches Middle.
        int skip = 0;
        while (skip < a.Count && skip < b.Count && a[skip] == b[skip]) skip++;
        int endA = a.Count, endB = b.Count;
        // Stopping at skip keeps a line from being counted in both the head and the tail.
        while (endA > skip && endB > skip && a[endA - 1] == b[endB - 1]) { endA--; endB--; }

        var result = new List<DiffLine>();
        for (int i = 0; i < skip; i++)
            result.Add(new DiffLine(DiffKind.Same, i + 1, i + 1, a[i]));

        result.AddRange(Middle(a, b, skip, endA, endB));

        // The tail has the same length on both sides, so ra and rb advance together from their own
        // end positions.
        int ra = endA, rb = endB;
        while (ra < a.Count)
        {
            result.Add(new DiffLine(DiffKind.Same, ra + 1, rb + 1, a[ra]));
            ra++; rb++;
        }
        return result;
    }

    public static int CountChanges(IReadOnlyList<DiffLine> lines) =>
        lines.Count(l => l.Kind != DiffKind.Same);

    private static IEnumerable<DiffLine> Middle(IReadOnlyList<string> a, IReadOnlyList<string> b, int offset, int endA, int endB)
    {
        int n = endA - offset, m = endB - offset;
        int max = n + m;
        if (max == 0) yield break;

        // v[max + k] holds the furthest x reached on diagonal k = x - y, and the max offset makes
        // a negative k a valid index.
        var v = new int[2 * max + 2];
        var trace = new List<int[]>();
        bool found = false;
        for (int d = 0; d <= max && !found; d++)
        {
            // The trace keeps one copy of v per round, so memory grows as d times v.Length.
            // Example: with n + m = 10,000, v has 20,002 entries and the cap is passed at d =
            // 1999.
            if ((long)(d + 1) * v.Length > MaxEdits)
            {
                // Too many edits to align sensibly
                for (int i = 0; i < n; i++) yield return new DiffLine(DiffKind.Removed, offset + i + 1, null, a[offset + i]);
                for (int i = 0; i < m; i++) yield return new DiffLine(DiffKind.Added, null, offset + i + 1, b[offset + i]);
                yield break;
            }
            // The snapshot is taken before the round, so trace[d] is exactly the state the
            // backtrack needs to find round d's predecessor.
            trace.Add((int[])v.Clone());
            for (int k = -d; k <= d; k += 2)
            {
                // Steps down from diagonal k+1 (an added line) or right from k-1 (a removed line),
                // whichever reached further. The while loop then follows equal lines along the
                // diagonal.
                int x = k == -d || (k != d && v[max + k - 1] < v[max + k + 1])
                    ? v[max + k + 1] : v[max + k - 1] + 1;
                int y = x - k;
                while (x < n && y < m && a[offset + x] == b[offset + y]) { x++; y++; }
                v[max + k] = x;
                if (x >= n && y >= m) { found = true; break; }
            }
        }

        // Walk back through the trace to recover the edits
        var edits = new List<DiffLine>();
        int cx = n, cy = m;
        for (int d = trace.Count - 1; d >= 0; d--)
        {
            var vPrev = trace[d];
            int k = cx - cy;
            // Repeats the forward choice to find which diagonal round d came from. Round 0 starts
            // at the origin.
            int prevK = k == -d || (k != d && vPrev[max + k - 1] < vPrev[max + k + 1]) ? k + 1 : k - 1;
            int prevX = d == 0 ? 0 : vPrev[max + prevK];
            int prevY = prevX - prevK;
            while (cx > prevX && cy > prevY)
            {
                edits.Add(new DiffLine(DiffKind.Same, offset + cx, offset + cy, a[offset + cx - 1]));
                cx--; cy--;
            }
            if (d > 0)
            {
                // An unchanged x means a vertical step, which is an added line from b. Otherwise
                // the step is a removed line from a.
                if (cx == prevX)
                    edits.Add(new DiffLine(DiffKind.Added, null, offset + cy, b[offset + cy - 1]));
                else
                    edits.Add(new DiffLine(DiffKind.Removed, offset + cx, null, a[offset + cx - 1]));
            }
            cx = prevX; cy = prevY;
        }
        // The edits were collected from the end backwards.
        edits.Reverse();
        foreach (var e in edits) yield return e;
    }
}
