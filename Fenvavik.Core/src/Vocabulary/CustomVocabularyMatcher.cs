using System.Text;
using System.Text.RegularExpressions;
using System.Linq;

namespace Fenvavik.Core.Vocabulary;

/// <summary>
/// Corrects the recogniser's spelling of the user's own words.
///
/// <para>Misheard terms — <c>mem align</c> for <c>MemAlign</c> — are matched deterministically
/// against the user's words and their aliases.</para>
///
/// <para><b>The failure mode this is designed around is silent damage.</b> A match here has to
/// <i>look like</i> the word, and must never fire inside a word the user already wrote correctly.
/// Both properties are enforced in the loops below, not asserted in a comment.</para>
///
/// <para>The canonical is inserted literally and unquoted, so names and abbreviations stay as
/// written and the sentence stays readable.</para>
/// </summary>
public static class CustomVocabularyMatcher
{
    /// <summary>
    /// Minimum normalised edit-distance similarity (`1 - distance / max length`) for a rewrite
    /// to fire. Set deliberately high.
    /// </summary>
    public const double DefaultMinSimilarity = 0.74;

    /// <summary>Widest spoken span considered as one candidate. Names and split-up
    /// abbreviations are at most three words; five leaves headroom.</summary>
    private const int MaxWindow = 5;

    /// <summary>Below this a watch-list entry is refused outright, not merely softened.</summary>
    private const int MinCanonicalLength = 3;

    /// <summary>Likely to false-positive even when checked (e.g. "add" contains "ad"). Add
    /// alternatives instead of shortening the watch-list entry.</summary>
    private const int MinSquishedLength = 4;

    /// <summary>
    /// Checked on both the trimmed text and its letters-and-digits form: "C#" fails on length 2
    /// &lt; 3, and "a.b.c" passes as 5 characters but squishes to "abc", which is 3 &lt; 4.
    /// </summary>
    public static bool IsTooShortToMatch(string canonical)
    {
        var spaced = (canonical ?? "").Trim();
        return spaced.Length < MinCanonicalLength || Squish(spaced).Length < MinSquishedLength;
    }

    /// <summary>A span worth considering: letters and digits, with optional internal apostrophes.
    /// Punctuation and whitespace between spans are untouchable separators.</summary>
    private static readonly Regex WordCores = new(@"[\p{L}\p{N}]+(?:['’][\p{L}\p{N}]+)*",
        RegexOptions.CultureInvariant);

    /// <summary>One viable match: a run of consecutive words that should have been one.</summary>
    private readonly record struct Candidate(int Lo, int Hi, string Canonical, double Score);

    public static string Apply(string text, IReadOnlyList<CustomWord> words, double minSimilarity = DefaultMinSimilarity)
    {
        // Null text or an empty word list returns the input unchanged.
        if (string.IsNullOrEmpty(text) || words.Count == 0) return text;

        // One target per spoken form (canonical plus every alias).
        var targets = new List<(string key, string canonical, string keySquished)>();
        foreach (var w in words)
        {
            var canonical = (w.Canonical ?? "").Trim();
            if (IsTooShortToMatch(canonical)) continue;
            var keySquished = Squish(canonical);
            foreach (var form in Forms(canonical, w.Aliases))
            {
                var key = Squish(form);
                if (key.Length >= MinSquishedLength)
                    targets.Add((key, canonical, keySquished));
            }
        }
        if (targets.Count == 0) return text;
        // This bound lets ForEachWindow stop growing a window once no target could still be within
        // tolerance.
        var maxTargetLength = targets.Max(t => t.key.Length);

        // Only the word cores are rewritten; the separators between them are kept, except for
        // those inside a replaced span.
        var cores = WordCores.Matches(text).Select(m => (Start: m.Index, Length: m.Length)).ToArray();
        if (cores.Length == 0) return text;

        // 1. Collect every viable (window, target) pair.
        var candidates = new List<Candidate>();
        ForEachWindow(text, cores, maxTargetLength, (lo, hi, window) =>
        {
            foreach (var t in targets)
            {
                // Length gate first — it is the cheapest rejection.
                if (Math.Abs(window.Length - t.key.Length) > Math.Max(2, t.key.Length / 2)) continue;

                // A window that merely <i>contains</i> the canonical or a squished key is leaving it
                // correct and then merging into its neighbour ("Claude CodeClaude"). Never.
                if (StrictlyContains(window, t.keySquished) || StrictlyContains(window, t.key)) continue;

                // With the default 0.74, an 8-character key accepts at most 2 edits: 1 − 2/8 =
                // 0.75 passes, while 3 edits give 0.625.
                var score = Similarity(window, t.key);
                if (score >= minSimilarity) candidates.Add(new Candidate(lo, hi, t.canonical, score));
            }
        });
        if (candidates.Count == 0) return text;

        // 2. Best candidate first. On equal score the earlier start wins, then the longer window:
        // "bs code" should become the whole of "VS code" rather than part of it, because half of
        // a watch-list entry is worse than none.
        candidates.Sort((a, b) =>
        {
            var byScore = b.Score.CompareTo(a.Score);
            if (byScore != 0) return byScore;
            var byStart = a.Lo.CompareTo(b.Lo);
            if (byStart != 0) return byStart;
            var byWidth = b.Hi.CompareTo(a.Hi);
            if (byWidth != 0) return byWidth;
            // The last ordinal tie-break on Canonical makes the result independent of the order of
            // the list and of the sort.
            return string.CompareOrdinal(a.Canonical, b.Canonical);
        });

        // 3. Accept greedily, never letting two rewrites own the same core, then stitch the
        //    replacement in by index arithmetic — never by Replace, so each rewrite lands at
        //    exactly its own span.
        var claimed = new bool[cores.Length];
        var spans = new List<(int start, int end, string replacement)>();
        foreach (var c in candidates)
        {
            var free = true;
            // A candidate is dropped when any of its cores is already claimed, so a lower-scored
            // overlapping match can never split a better one.
            for (var i = c.Lo; i <= c.Hi && free; i++) if (claimed[i]) free = false;
            if (!free) continue;
            for (var i = c.Lo; i <= c.Hi; i++) claimed[i] = true;
            // The span runs from the first core's start to the last core's end, so the spaces and
            // punctuation between merged words go, while what lies outside the span stays.
            spans.Add((cores[c.Lo].Start, cores[c.Hi].Start + cores[c.Hi].Length, c.Canonical));
        }
        if (spans.Count == 0) return text;

        // Spans are accepted in score order but have to be stitched in text order; claimed cores
        // guarantee they do not overlap.
        spans.Sort((a, b) => a.start.CompareTo(b.start));
        var output = new StringBuilder(text.Length);
        var cursor = 0;
        foreach (var span in spans)
        {
            output.Append(text, cursor, span.start - cursor);
            output.Append(span.replacement);
            cursor = span.end;
        }
        output.Append(text, cursor, text.Length - cursor);
        return output.ToString();
    }

    /// <summary>Visits every run of up to <see cref="MaxWindow"/> consecutive cores, shortest
    /// first, stopping a run once its squished length is hopeless or a newline would be crossed.</summary>
    private static void ForEachWindow(string text, (int Start, int Length)[] cores, int maxTargetLength,
        Action<int, int, string> visit)
    {
        var squished = new StringBuilder();
        for (var lo = 0; lo < cores.Length; lo++)
        {
            // The squished buffer is rebuilt for each start index, since a window is always a
            // contiguous run that begins at lo.
            squished.Clear();
            for (var hi = lo; hi < cores.Length && hi - lo < MaxWindow; hi++)
            {
                // A watch-list term does not span a line break, and "first."/"Then" should
                // never be glued into one candidate.
                if (hi > lo && SeparatorContainsNewline(text, cores[hi - 1], cores[hi])) break;

                squished.Append(Squish(text.Substring(cores[hi].Start, cores[hi].Length)));
                // Past this a window can never be within tolerance of any target.
                if (squished.Length > maxTargetLength + 3) break;
                visit(lo, hi, squished.ToString());
            }
        }
    }

    /// <summary>The canonical itself, then its non-empty aliases, in order.</summary>
    private static IEnumerable<string> Forms(string canonical, List<string>? aliases)
    {
        yield return canonical;
        if (aliases is null) yield break;
        foreach (var raw in aliases)
        {
            var alias = (raw ?? "").Trim();
            if (alias.Length > 0) yield return alias;
        }
    }

    /// <summary>True when <paramref name="window"/> is the sought form plus something around it.</summary>
    private static bool StrictlyContains(string window, string form) =>
        window.Length > form.Length && window.Contains(form, StringComparison.Ordinal);

    /// <summary>Whether the text between two word cores contains a newline anywhere.</summary>
    private static bool SeparatorContainsNewline(string text, (int Start, int Length) previous, (int Start, int Length) current)
    {
        var start = previous.Start + previous.Length;
        var length = current.Start - start;
        // Only '\n' is checked, which also covers "\r\n"; a bare '\r' does not end a window.
        return length > 0 && text.AsSpan(start, length).IndexOf('\n') >= 0;
    }

    // Similarity

    private static string Squish(string value)
    {
        var result = new StringBuilder(value.Length);
        // Case, spaces and punctuation are dropped on both sides, so "Fast API", "fast-api" and
        // "fastapi" all compare as "fastapi".
        foreach (var ch in value) if (char.IsLetterOrDigit(ch)) result.Append(char.ToLowerInvariant(ch));
        return result.ToString();
    }

    private static double Similarity(string a, string b)
    {
        // An empty side scores 0 instead of dividing by zero.
        if (a.Length == 0 || b.Length == 0) return 0;
        return 1 - Levenshtein(a, b) / (double)Math.Max(a.Length, b.Length);
    }

    private static int Levenshtein(string a, string b)
    {
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        for (var j = 0; j <= b.Length; j++) previous[j] = j;
        for (var i = 1; i <= a.Length; i++)
        {
            current[0] = i;
            for (var j = 1; j <= b.Length; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                // Two rows are used instead of a full matrix, so memory grows with b alone; after
                // the final swap, previous holds the last row.
                current[j] = Math.Min(Math.Min(previous[j] + 1, current[j - 1] + 1), previous[j - 1] + cost);
            }
            (previous, current) = (current, previous);
        }
        return previous[b.Length];
    }
}
