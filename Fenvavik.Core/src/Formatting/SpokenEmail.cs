using System.Text.RegularExpressions;

namespace Fenvavik.Core.Formatting;

/// <summary>
/// Expands a spoken email address ("name at example dot com") into its written form.
/// </summary>
internal static class SpokenEmail
{
    /// <summary>
    /// Matching is culture-invariant so case-insensitive keywords behave the same under every UI
    /// culture.
    /// </summary>
    const RegexOptions Opts = RegexOptions.CultureInvariant;

    /// <summary>
    /// A label is one or more letters or digits in any script; separators between labels are
    /// matched separately.
    /// </summary>
    const string Label = @"[\p{L}\p{N}]+";
    /// <summary>
    /// Between local-part labels, either a spoken separator word with blanks on both sides or a
    /// literal dot, underscore or hyphen.
    /// </summary>
    const string LocalSep = @"(?:[ \t]+(?i:dot|underscore|dash|hyphen)[ \t]+|[._\-])";
    const string DomainSep = @"(?:[ \t]+(?i:dot)[ \t]+|[ \t]*\.[ \t]*)";

    /// <summary>
    /// Longer spoken forms come before bare "at" so "at the rate of" is taken whole rather than
    /// stopping at "at".
    /// </summary>
    const string AtSign = @"[ \t]+(?i:at[ \t]+the[ \t]+rate(?:[ \t]+of)?|at[ \t]+sign|at)[ \t]+";

    /// <summary>
    /// The domain must end in one of these endings, so "meet at noon" never matches because "noon"
    /// is not a domain.
    /// </summary>
    const string Tld =
        "(?i:com|net|org|edu|gov|mil|int|io|co|ai|dev|app|me|info|biz|xyz|tech|online|store|"
        + "pro|us|uk|in|ca|au|de|fr|jp|nl|es|it|ru|ch|se|no|nz|ie|sg|za|br|mx|pl|pt|fi|dk|be|at|"
        + "cz|gr|il|kr|cn|hk|tw)";

    /// <summary>
    /// Words that mark the text around "at" as ordinary prose rather than an address.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> ProseWords = new(
        new[]
        {
            "a", "an", "the", "this", "that", "these", "those", "my", "your", "his", "her", "its",
            "our", "their", "some", "any", "no", "each", "every", "i", "me", "you", "he", "she", "it", "we", "they", "him", "us",
            "them", "am", "is", "are", "was", "were", "be", "been", "being", "do", "does", "did",
            "has", "have", "had", "will", "would", "can", "could", "should", "may", "might", "must",
            "at", "to", "of", "in", "on", "for", "and", "or", "but", "with", "from", "by", "as",
            "if", "so", "up", "out", "off", "over", "under", "then", "here", "there", "now", "not",
            "all", "just", "one", "two", "look", "looking", "see", "visit", "find", "read", "shop",
            "buy", "browse", "order", "download", "apply", "learn", "register", "subscribe", "sign",
            "join", "stay", "meet", "start", "began", "begin", "post", "posted", "publish", "published", "share", "shared", "upload", "uploaded", "list", "listed", "release", "released", "feature", "featured", "sell", "sold", "store", "stored", "locate", "located",
            "base", "based", "launch", "launched", "announce", "announced", "report", "reported",
            "mention", "mentioned", "describe", "described", "document", "documented", "discuss",
            "discussed", "cover", "covered", "review", "reviewed", "watch", "stream", "more", "site",
            "website", "page", "link", "blog", "docs", "details", "available", "hosted", "live",
            "online", "back", "work", "works",
        },
        System.StringComparer.OrdinalIgnoreCase
    );

    /// <summary>
    /// The lookbehind stops a match from starting inside a word or an existing address; the
    /// lookahead stops it ending mid-word or before a hyphen.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex Address = new(
        $"(?<![\\p{{L}}\\p{{N}}._\\-@])"
        + $"(?<local>{Label}(?:{LocalSep}{Label})*){AtSign}"
        + $"(?<domain>{Label}(?:{DomainSep}{Label})*{DomainSep}{Tld})"
        + $"(?![\\p{{L}}\\p{{N}}@\\-])",
        Opts
    );

    /// <summary>
    /// Captures the spoken word so the replacement can choose ".", "_" or "-" for it.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex SpokenLocalSep = new(
        $"[ \\t]+(?i:(?<word>dot|underscore|dash|hyphen))[ \\t]+",
        Opts
    );

    /// <summary>
    /// Handles both "dot" and a literal dot with loose blanks, so "example . com" and "example dot
    /// com" both become "example.com". A spoken "dot" needs a blank before it, as in DomainSep, so a
    /// label ending in the letters "dot" keeps them.
    /// </summary>
    static readonly System.Text.RegularExpressions.Regex SpokenDomainSep = new(DomainSep, Opts);

    /// <summary>
    /// Returns <paramref name="text"/> with any spoken email address expanded; everything else
    /// passes through unchanged. Leaves the text as it came in when nothing is an address.
    /// </summary>
    public static string Apply(string text)
    {
        // A quick exit: with no "at" anywhere no address can match, so the regex is skipped.
        if (text.IndexOf("at", System.StringComparison.OrdinalIgnoreCase) < 0)
            return text;

        return Address.Replace(
            text,
            m =>
            {
                string local = m.Groups["local"].Value;
                string domain = m.Groups["domain"].Value;

                // If either side starts with a common word, as in "look at this dot com", the
                // match is prose and is returned unchanged.
                if (IsProse(FirstToken(local, LocalSep)) || IsProse(FirstToken(domain, DomainSep)))
                    return m.Value;

                // Only the local part's separators are rewritten; its letter case is kept as
                // spoken.
                local = SpokenLocalSep.Replace(
                    local,
                    sep =>
                        sep.Groups["word"].Value.ToLowerInvariant() switch
                        {
                            "dot" => ".",
                            "underscore" => "_",
                            _ => "-",
                        }
                );

                // The domain is lowercased, so "Example dot COM" becomes "example.com".
                domain = SpokenDomainSep.Replace(domain, ".").ToLowerInvariant();

                return local + "@" + domain;
            }
        );
    }

    /// <summary>
    /// The part of <paramref name="value"/> before its first separator, or all of it if there is none.
    /// </summary>
    static string FirstToken(string value, string separatorPattern)
    {
        var separator = System.Text.RegularExpressions.Regex.Match(
            value,
            separatorPattern,
            System.Text.RegularExpressions.RegexOptions.CultureInvariant
        );

        // With no separator the whole value is the first token, so "support" stays "support".
        return separator.Success ? value[..separator.Index] : value;
    }

    static bool IsProse(string token) => ProseWords.Contains(token);
}
