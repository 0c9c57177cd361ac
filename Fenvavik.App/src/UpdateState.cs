namespace Fenvavik.App;

/// <summary>A snapshot of the updater: its stage, the version involved, download progress and any error text.</summary>
public sealed record UpdateState(UpdateStage Stage, string Version = "", int Percent = 0, string Message = "");
