using System;
using System.Text.Json;

namespace Fenvavik.Core;

/// <summary>
/// Why dictation is refused.
/// Mirrors Fenvavik.Mac's FenvavikCore/DictationBlock.swift.
/// </summary>
public enum DictationBlock
{
    TrialEnded,
    WeeklyLimitReached,
}

/// <summary>
/// What is allowed to happen next. Mirrors Fenvavik.Mac's
/// FenvavikCore/Entitlement.swift DictationGate.
/// </summary>
public sealed class DictationGate
{
    /// <summary>A weekly limit at or above this counts as unlimited.</summary>
    public const int UnlimitedWords = 100_000_000;

    private readonly AccountManager account;
    private readonly UsageTracker usage;
    private readonly UsageSyncService sync;
    private readonly ClientConfig clientConfig;

    public event Action Changed;

    public DictationGate(AccountManager account, UsageTracker usage, UsageSyncService sync, ClientConfig clientConfig)
    {
        this.account = account;
        this.usage = usage;
        this.sync = sync;
        this.clientConfig = clientConfig;
        // The gate subscribes for its own lifetime and never unsubscribes, so its sources keep it
        // alive.
        account.Changed += Raise;
        usage.Changed += Raise;
        sync.Changed += Raise;
        clientConfig.Changed += Raise;
    }

    private void Raise() => Changed?.Invoke();

    public bool IsSignedIn => account.IsSignedIn;
    public string Email => account.Email;

    /// <summary>
    /// Exact, case-sensitive match; any other plan string counts as not Pro.
    /// </summary>
    public bool IsPro => Plan == "pro";

    /// <summary>Pro, or signed in with a weekly limit at the unlimited mark.</summary>
    public bool IsUnlimited => IsPro || (IsSignedIn && WeeklyWordLimit >= UnlimitedWords);

    /// <summary>
    /// Unlimited without being Pro. Mirrors Fenvavik.Mac's
    /// DictationGate.isBetaUnlimited.
    /// </summary>
    public bool IsBetaUnlimited => IsUnlimited && !IsPro;

    /// <summary>
    /// The size of the free trial, for copy that describes it. Mirrors Fenvavik.Mac's
    /// DictationGate.trialWordLimit.
    /// </summary>
    public int TrialWordLimit => clientConfig.TrialWordLimit;
    public int AllTimeWords => usage.AllTimeWords;
    public int DictationCount => usage.DictationCount;

    /// <summary>
    /// Signed out, used words come from the trial: with a limit of 5000 and 6200 spent, remaining
    /// is 0 and used reads 5000.
    /// </summary>
    public int UsedWords => IsSignedIn ? WeekWords : TrialWordLimit - TrialWordsRemaining;
    public int LimitWords => IsSignedIn ? WeeklyWordLimit : TrialWordLimit;
    public int RemainingWords => Math.Max(0, LimitWords - UsedWords);
    /// <summary>
    /// Max(1, …) guards against a zero limit, for example a trial limit of 0, which would otherwise
    /// divide by zero.
    /// </summary>
    public double Progress => Math.Clamp((double)UsedWords / Math.Max(1, LimitWords), 0, 1);
    public bool NearLimit => !IsUnlimited && Progress >= 0.9;

    /// <summary>
    /// Without a synced limit, signed-in users get 10,000 words a week.
    /// </summary>
    public int WeeklyWordLimit => sync.WordLimit ?? 10_000;
    /// <summary>
    /// Prefers the server's count and falls back to the local tally when offline.
    /// </summary>
    public int WeekWords => sync.WeekWords ?? usage.WordsThisWeek;
    public int TrialWordsRemaining => Math.Max(0, TrialWordLimit - usage.AllTimeWords);
    public string Plan => sync.Entitlement?.Plan ?? "free";
    public DateTime WeekResets => usage.WeekResets;

    /// <summary>Why dictation is blocked, or null when it may record.</summary>
    public DictationBlock? Block
    {
        get
        {
            if (!account.IsSignedIn)
                return TrialWordsRemaining == 0 ? DictationBlock.TrialEnded : null;
            // A signed-in user is never blocked by the trial, only by the weekly limit.
            return IsUnlimited ? null : (WeekWords >= WeeklyWordLimit ? DictationBlock.WeeklyLimitReached : null);
        }
    }
}
