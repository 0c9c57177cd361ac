using System.Text.Json.Serialization;

namespace Fenvavik.Core.Personalization;

/// <summary>
/// How the user's own text reads, per kind of app.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<StyleCategory>))]
public enum StyleCategory { Work, Code, Social, Personal, Other }
