namespace Fenvavik.Spotter;

/// <summary>
/// The keyword's own tiny automaton. Edges are vocab tokens, so a path from the
/// automaton start to a final state spells exactly one way of writing the keyword
/// in the model's vocabulary.
///
/// Search states are (edge, last frame blank?) pairs, so a token may repeat over
/// frames, and the same token twice in a row needs a blank in between.
///
/// The variant set covers the original, lower, upper and title-case spellings. Every
/// way the vocabulary can cover each of them becomes a path. Whitespace collapses.
/// </summary>
sealed class KeywordLattice
{
    readonly List<Edge> edges = [];
    /// <summary>
    /// Node 0's out-edge list exists from the outset.
    /// </summary>
    readonly List<List<int>> outEdges = [[]];
    readonly HashSet<int> final = [];

    public bool IsEmpty => edges.Count == 0;

    internal readonly record struct Edge(int Source, int Target, int Token, string Piece);

    /// <summary>
    /// Tokenise one typed form along the vocab. A form that the vocabulary cannot
    /// cover end to end is dropped. Only positions on a complete cover become nodes.
    /// </summary>
    void AddVariant(string variant, IReadOnlyDictionary<string, int> tokens)
    {
        // Each word gets the word-start marker, and runs of spaces collapse, so "a  b" becomes
        // "▁a▁b".
        string text = "▁" + string.Join("▁", variant.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        var coverable = new bool[text.Length + 1];
        coverable[text.Length] = true;
        var matches = new List<(int Start, int End, string Piece, int Token)>();
        // Scanning right to left means coverable[i] marks a position from which some token
        // sequence reaches the end.
        for (int i = text.Length - 1; i >= 0; i--)
            foreach (var (piece, id) in tokens)
                if (piece.Length <= text.Length - i
                    && coverable[i + piece.Length]
                    && string.CompareOrdinal(text, i, piece, 0, piece.Length) == 0)
                {
                    coverable[i] = true;
                    matches.Add((i, i + piece.Length, piece, id));
                }
        if (!coverable[0]) return;

        var reachable = new bool[text.Length + 1];
        reachable[0] = true;
        // Sorting by start makes every reachable position settled before its outgoing matches are
        // read.
        foreach (var m in matches.OrderBy(m => m.Start))
            if (reachable[m.Start]) reachable[m.End] = true;

        var node = new int[text.Length + 1];
        Array.Fill(node, -1);
        // All variants share node 0 as their start, which Search uses to begin hypotheses.
        node[0] = 0;
        for (int i = 1; i <= text.Length; i++)
            if (reachable[i] && coverable[i])
            {
                node[i] = outEdges.Count;
                outEdges.Add([]);
            }
        if (node[text.Length] < 0) return;
        final.Add(node[text.Length]);

        foreach (var (start, end, piece, token) in matches)
        {
            if (node[start] < 0 || node[end] < 0) continue;
            outEdges[node[start]].Add(edges.Count);
            edges.Add(new Edge(node[start], node[end], token, piece));
        }
    }

    public static KeywordLattice Build(string keyword, IReadOnlyDictionary<string, int> tokens)
    {
        var a = new KeywordLattice();
        // Dedup: casing forms often equal the original, and a duplicate variant would
        // add twin paths.
        foreach (var v in new[]
        {
            keyword, keyword.ToLowerInvariant(), keyword.ToUpperInvariant(),
            string.Join(' ', keyword.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
                .Select(w => char.ToUpperInvariant(w[0]) + w[1..])),
        }.Where(v => v.Trim().Length > 0).Distinct())
            a.AddVariant(v, tokens);
        return a;
    }

    /// <summary>
    /// One in-flight keyword hypothesis. The search keeps the best one per
    /// (edge × last-frame-blank) state.
    /// </summary>
    /// <param name="Score">Sum of true emission log-probs.</param>
    /// <param name="Key">Score plus keyword boost and the non-keyword credit before Start; states compete on it and the margin is built from it.</param>
    /// <param name="Pieces">Structural sharing: extending a hypothesis is O(1).</param>
    sealed record Hyp(float Score, float Key, int Start, int TokenCount, Chain? Pieces);

    sealed record Chain(int Edge, Chain? Prev);

    /// <summary>One finished keyword path: its frames, its true score, its margin over the non-keyword credit, and the pieces it spelled.</summary>
    internal readonly record struct RawHit(int Start, int End, float Score, float Margin, int TokenCount, string Pieces);

    /// <summary>
    /// Search and online non-keyword normalisation in one pass over the frames.
    /// gPrefix[t] is the non-keyword credit collected over the frames before t. A
    /// hypothesis that starts at t carries that credit, and its margin subtracts the
    /// credit up to the frame where it ends.
    /// </summary>
    public List<RawHit> Search(float[,] lp, float[] gPrefix, int blank, float boost,
                               int maxSpanFrames, bool includeNearMisses)
    {
        int T = lp.GetLength(0);
        int n = edges.Count * 2;
        Hyp?[] cur = new Hyp?[n];
        var raw = new List<RawHit>();

        for (int t = 0; t < T; t++)
        {
            var next = new Hyp?[n];

            void Offer(int state, Hyp hyp)
            {
                var prev = next[state];
                // On equal Key the earlier offer stays, so ties keep the first one offered.
                if (prev is null || hyp.Key > prev.Key) next[state] = hyp;
            }

            // Advance every hypothesis by one frame: blank or consume.
            for (int state = 0; state < n; state++)
            {
                var h = cur[state];
                if (h is null) continue;
                // State index is edge * 2 plus one if the last frame was blank, e.g. state 7 is
                // edge 3 after a blank.
                int edge = state >> 1;
                bool emitted = (state & 1) == 0;
                var e = edges[edge];
                int tok = e.Token;
                // Staying on the same token is allowed only when the last frame emitted it; after
                // a blank a new emission would mean a repeat, which needs a fresh edge.
                if (emitted) Offer(edge << 1, h with { Score = h.Score + lp[t, tok], Key = h.Key + lp[t, tok] });
                Offer(edge << 1 | 1, h with { Score = h.Score + lp[t, blank], Key = h.Key + lp[t, blank] });

                // The edge's target node decides what may come next, so paths from different
                // variants never mix past a shared node.
                foreach (int ei in outEdges[edges[edge].Target])
                {
                    var e2 = edges[ei];
                    int tok2 = e2.Token;
                    // After a blank, the same token may follow, because the blank separates the
                    // two emissions.
                    if (emitted && tok2 == tok) continue;   // a repeated token needs a blank in between
                    float emit = lp[t, tok2];
                    Offer(ei << 1, new Hyp(
                        h.Score + emit, h.Key + emit + boost, h.Start, h.TokenCount + 1,
                        new Chain(ei, h.Pieces)));
                }
            }
            foreach (int ei in outEdges[0])                  // start a new keyword at frame t
            {
                int tok = edges[ei].Token;
                float emit = lp[t, tok];
                // The first token gets the boost too, and Key starts from the credit before frame
                // t, so starts at different frames compete on equal footing.
                Offer(ei << 1, new Hyp(emit, emit + gPrefix[t] + boost, t, 1, new Chain(ei, null)));
            }

            // A finished, in-window keyword is a candidate. Report the match but continue.
            for (int m = 0; m < n; m++)
            {
                var cand = next[m];
                if (cand is null || !final.Contains(edges[m >> 1].Target)) continue;
                // Span counts frames inclusively: a hit from frame 10 to 12 spans 3.
                if (t - cand.Start + 1 > maxSpanFrames) continue;

                // Margin: the keyword path, including the non-keyword credit before its
                // start, against the non-keyword credit up to this frame.
                float surplus = cand.Key - gPrefix[t + 1];
                raw.Add(new RawHit(cand.Start, t, cand.Score, surplus, cand.TokenCount, Describe(cand.Pieces)));
            }

            cur = next;
        }

        // Highest margin first. A hit that overlaps one already kept is dropped.
        raw.Sort((a, b) => b.Margin.CompareTo(a.Margin));
        var keep = new List<RawHit>();
        foreach (var h in raw)
        {
            // The list is sorted by margin, so after the first negative margin every later hit is
            // negative too.
            if (h.Margin < 0f) break;               // nothing below the non-keyword baseline
            // Any frame overlap counts, including a shared single frame, so touching hits also
            // collide.
            bool overlaps = keep.Any(k => h.Start <= k.End && k.Start <= h.End);
            if (!overlaps) keep.Add(h);
        }
        // With no hit above the baseline, the single best-margin candidate is returned only on
        // request, and it may be negative.
        if (keep.Count == 0 && includeNearMisses && raw.Count > 0)
            keep.Add(raw[0]);
        return keep;
    }

    string Describe(Chain? chain)
    {
        var parts = new List<string>();
        for (var c = chain; c is not null; c = c.Prev)
            parts.Add(edges[c.Edge].Piece);
        parts.Reverse();                                     // built tail-first
        return string.Join(" ", parts);
    }
}
