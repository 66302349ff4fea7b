namespace GameLauncher.Modules.Feedback;

/// <summary>
/// Le jeu vise par la demande, avec sa version installee et celle du lanceur.
/// </summary>
public sealed record FeedbackTarget(string GameId, string GameName, string InstalledVersion, string LauncherVersion);
