/*
 * Immutable record holding one dictation's id, timestamp, app name, text, word count and an app
 * path that defaults to null.
 */
namespace Fenvavik.Core;

public sealed record DictationRecord(string Id, DateTime WhenUtc, string AppName, string Text, int WordCount, string? AppPath = null);
