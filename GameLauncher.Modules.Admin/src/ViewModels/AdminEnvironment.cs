/*
 * Holds the settings and services the administration console reads from the host. The shell keeps
 * it, and the workspace passes most of its IAdminContext members straight through from it.
 * Required members must be set when the object is created, and the rest fall back to the defaults
 * shown.
 */
using GameLauncher.ApiClient;
using GameLauncher.Core.Models;
using GameLauncher.Modules.Admin.Services;

namespace GameLauncher.Modules.Admin.ViewModels;

/// <summary>Everything the administration console reads from the host.</summary>
public sealed class AdminEnvironment
{
    public required LauncherApiClient Client { get; init; }

    public required ModuleCatalog Modules { get; init; }

    public required IReadOnlyList<LauncherConfig> Games { get; init; }

    public string? DefaultGameId { get; init; }

    public required IModuleDialogs Dialogs { get; init; }

    public required IUiDispatcher Ui { get; init; }

    public required string SettingsPath { get; init; }

    public required string LauncherVersion { get; init; }

    public string LauncherName { get; init; } = "Launcher";

    public IReadOnlyList<string> Themes { get; init; } = ["default"];

    public PlayerSigningCheck? PlayerSigning { get; init; }

    public IReadOnlyList<(string KeyId, byte[] PublicKey)> RootKeys { get; init; } = [];

    public Action? MaintenanceChanged { get; init; }

    /// <summary>
    /// This clock is handed to the session guard, so inactivity timing can run on a substitute
    /// provider instead of the system clock.
    /// </summary>
    public TimeProvider Time { get; init; } = TimeProvider.System;

    public string KeysDirectory { get; init; } = AdminKeyLocator.DefaultDirectory;

    public IAdminTpm? Tpm { get; init; }

    /// <summary>
    /// When to close the session after user activity stops.
    /// </summary>
    public TimeSpan? LockAfter { get; init; }

    /// <summary>
    /// Forwarded to AdminSessionGuard together with Time, Ui and LockAfter.
    /// </summary>
    public bool StartTimers { get; init; } = true;

    /// <summary>
    /// Rebuilt from LauncherVersion on each read; for example, version 2.1 gives "GameLauncher
    /// 2.1".
    /// </summary>
    public string ClientName => $"GameLauncher {LauncherVersion}";
}
