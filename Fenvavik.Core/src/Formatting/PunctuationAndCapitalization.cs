/*
 * Declares the punctuation and capitalization choices for formatted text.
 */
using System.Text.Json.Serialization;

namespace Fenvavik.Core.Formatting;

/// <summary>
/// The attribute makes JSON write and read member names, not numbers.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<Punctuation>))]
public enum Punctuation { Full, Minimal }

[JsonConverter(typeof(JsonStringEnumConverter<Capitalization>))]
public enum Capitalization { Sentence, Lowercase, AsSpoken }
