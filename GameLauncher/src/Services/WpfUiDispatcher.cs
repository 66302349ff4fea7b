using System.Windows.Threading;
using GameLauncher.Modules;

namespace GameLauncher.Services;

/// <summary>Renvoie le travail des modules sur le fil de l'interface WPF.</summary>
public sealed class WpfUiDispatcher : IUiDispatcher
{
    private readonly Dispatcher _dispatcher;

    public WpfUiDispatcher(Dispatcher dispatcher) => _dispatcher = dispatcher;

    public void Post(Action action) => _dispatcher.BeginInvoke(action);
}
