namespace GameLauncher.Modules.Admin.ViewModels;

/// <summary>A configured game, as the dashboard lists it.</summary>
public sealed record DashboardGame(string Name, string GameId, string ManifestHost);
