namespace Fenvavik.App;

/// <summary>Where the updater stands; the sidebar's update card follows it.</summary>
public enum UpdateStage { Idle, Available, Downloading, Ready, Failed }
