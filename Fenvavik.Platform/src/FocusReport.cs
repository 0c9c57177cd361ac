using System.Windows.Automation;

namespace Fenvavik.Platform;

/// <summary>
/// Whether the focused control takes text. Unknown is an honest "could not tell", not a no.
/// </summary>
public enum Target
{
    Unknown,
    Editable,
    NoEditable,
}

/// <summary>
/// A process's mandatory integrity level, lowest first, so two known levels compare with
/// <c>&gt;</c>.
/// </summary>
public enum Integrity
{
    Unknown,
    Untrusted,
    Low,
    Medium,
    MediumPlus,
    High,
    System,
    Protected,
}

/// <summary>
/// What <see cref="FocusInspector.Inspect"/> found: the Win32 half is always filled; the UIA half
/// only when UIA was asked and answered.
/// </summary>
public sealed class FocusReport
{
    public string AppName { get; init; } = "?";
    public uint Pid { get; init; }
    public string WindowTitle { get; init; } = "";
    public nint ForegroundWindow { get; init; }
    public string FocusClass { get; init; } = "";
    public double Win32Ms { get; init; }

    public string? UiaControlType { get; init; }
    public string? UiaName { get; init; }
    public string? UiaFramework { get; init; }
    public bool UiaIsPassword { get; init; }
    public bool HasValuePattern { get; init; }
    public bool HasTextPattern { get; init; }
    public bool ValueIsReadOnly { get; init; }
    public string? UiaError { get; init; }
    public double UiaMs { get; init; }

    public Target Target { get; init; }

    public Integrity TargetIntegrity { get; init; }
    public Integrity OurIntegrity { get; init; }

    /// <summary>The focused element, kept so a paste can be read back from it.</summary>
    public AutomationElement? Element { get; init; }

    /// <summary>The element's text before the paste; null when it could not be read.</summary>
    public string? ValueBefore { get; init; }

    /// <summary>
    /// Windows drops input injected into a window of higher integrity than the sender's, so a
    /// paste there cannot land. Only two known levels are compared.
    /// </summary>
    public bool InjectionLikelyBlocked =>
        TargetIntegrity != Integrity.Unknown && OurIntegrity != Integrity.Unknown
        && TargetIntegrity > OurIntegrity;
}
