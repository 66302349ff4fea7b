using GameLauncher.Contracts;

namespace GameLauncher.Modules;

/// <summary>
/// Execute immediatement l'action, depuis le thread courant.
/// </summary>
public sealed class ImmediateDispatcher : IUiDispatcher
{
    /// <summary>
    /// Stateless, so one shared instance is enough.
    /// </summary>
    public static readonly ImmediateDispatcher Instance = new();

    /// <summary>
    /// Runs the action synchronously on the calling thread, with no marshaling.
    /// </summary>
    public void Post(Action action) => action();
}
