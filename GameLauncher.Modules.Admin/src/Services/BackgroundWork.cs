using System.Runtime.ExceptionServices;

namespace GameLauncher.Modules.Admin.Services;

/// <summary>
/// Tâche de fond exécutée hors du fil d'interface ; un échec est relancé tel quel, avec sa trace
/// d'origine, par <c>ExceptionDispatchInfo.Throw()</c>.
/// </summary>
internal static class BackgroundWork
{
    public static async Task<T> RunAsync<T>(Func<T> work, CancellationToken ct = default)
    {
        ExceptionDispatchInfo? failure = null;
        // The exception is captured inside the worker and rethrown after the await, so the caller
        // sees the original type and stack trace.
        var result = await Task.Run(() =>
        {
            try { return work(); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); return default!; }
        }, ct).ConfigureAwait(false);
        // On failure, result holds only a default value, and this throws before it is returned.
        failure?.Throw();
        return result;
    }
}
