namespace Fenvavik.Core;

/// <summary>
/// Where the app keeps its files: one folder under the user's local application data.
/// <see cref="Dir"/> is worked out on every access rather than cached, so it follows the
/// operating system's answer at the time, and it is absolute even before the folder exists.
/// </summary>
public static class Storage
{
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
                                  Environment.SpecialFolderOption.DoNotVerify),
        "Fenvavik");

    /// <summary>
    /// A path inside <see cref="Dir"/>; nothing is created.
    /// </summary>
    public static string PathTo(params string[] parts) => Path.Combine([Dir, .. parts]);
}
