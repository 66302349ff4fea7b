namespace GameLauncher.Core.Utils;

/// <summary>Nouvelles tentatives des opérations réseau et disque, avec une attente croissante.</summary>
public static class Retry
{
    /// <summary>
    /// Exécute <paramref name="attempt"/> (numéro de tentative à partir de 1) jusqu'à
    /// <paramref name="maxAttempts"/> fois. Seules les erreurs réseau, disque, de contenu et de délai
    /// sont retentées, après 1 s, 2 s, 4 s… ; la dernière erreur est relancée. Une annulation
    /// n'est jamais retentée.
    /// </summary>
    public static async Task RunAsync(Func<int, Task> attempt, int maxAttempts, CancellationToken ct, string what)
    {
        maxAttempts = Math.Max(1, maxAttempts);
        for (var number = 1; ; number++)
        {
            try
            {
                await attempt(number).ConfigureAwait(false);
                return;
            }
            catch (Exception ex) when (number < maxAttempts && !ct.IsCancellationRequested
                && ex is HttpRequestException or IOException or InvalidDataException or TimeoutException)
            {
                var delay = TimeSpan.FromSeconds(Math.Pow(2, number - 1));
                Log.Warn($"{what} : tentative {number}/{maxAttempts} échouée ({ex.Message}), nouvel essai dans {delay.TotalSeconds:0} s.");
                await Task.Delay(delay, ct).ConfigureAwait(false);
            }
        }
    }
}
