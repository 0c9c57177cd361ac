using System.Windows;

namespace Fenvavik.App;

/// <summary>
/// One place that decides whether Fenvavik moves at all. Read fresh on every use,
/// so flipping Windows' "animation effects" switch takes hold at once.
/// </summary>
internal static class Motion
{
    public static bool Reduced => !SystemParameters.ClientAreaAnimation;
}
