namespace GameLauncher.Mvvm;

/// <summary>
/// Thread proprietaire auquel se rapatrier quand le meme code tourne depuis un
/// thread d'arriere-plan.
///
/// Le travail reseau renvoie souvent sur un thread du threadpool (continuation
/// <c>await</c>) ; l'action est alors postee au contexte de synchronisation capture a la
/// construction, ou executee directement s'il n'y en a pas ou si l'on est deja sur le bon thread.
/// </summary>
internal readonly struct OwnerThread
{
    private readonly int _threadId;
    private readonly SynchronizationContext? _context;

    private OwnerThread(int threadId, SynchronizationContext? context)
    {
        _threadId = threadId;
        _context = context;
    }

    public static OwnerThread Current()
    {
        // Captures both the thread id and the context, so this must be called on the thread that
        // should receive later callbacks.
        return new OwnerThread(Environment.CurrentManagedThreadId, SynchronizationContext.Current);
    }

    public void Run(Action action)
    {
        // Runs inline with no context, as in tests or console hosts, or when already on the owner
        // thread, which avoids a needless asynchronous hop.
        if (_context is null || Environment.CurrentManagedThreadId == _threadId)
        {
            action();
            return;
        }
        // Post is fire-and-forget: the action runs later and Run returns before it has run.
        _context.Post(static state => ((Action)state!)(), action);
    }
}
