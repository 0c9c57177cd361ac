namespace Fenvavik.App;

/// <summary>Where an app in the chooser comes from. The order is the ranking: recent first.</summary>
public enum AppTier { Recent, Open, Installed, Other }
