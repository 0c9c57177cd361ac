namespace Fenvavik.App;

/// <summary>What the dictation pipeline is doing, as the pill shows it.</summary>
public enum AppState { Starting, Idle, Recording, Transcribing, Pasting, Error }
