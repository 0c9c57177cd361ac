namespace Fenvavik.Core;

/// <summary>
/// The reason dictation is currently refused to the user.
/// </summary>
public enum DictationBlock { TrialEnded, WeeklyLimitReached }
