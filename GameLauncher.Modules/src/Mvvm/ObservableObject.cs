using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using GameLauncher.Core.Utils;

namespace GameLauncher.Mvvm;

/// <summary>Socle MVVM commun à tous les modules : notification de changement de propriété.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    /// <summary>
    /// Subscribers run on whichever thread raises the change; this base class does not marshal to
    /// the UI thread.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returns true only when the stored value actually changed, so callers can chain dependent
    /// notifications without firing them for no-op writes.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        // Equal values raise no event, which keeps two-way bindings from looping on echoed writes.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }
}

/// <summary>
/// Commande synchrone (ICommand) appelant une action simple. Les actions lancant du travail asynchrone
/// doivent utiliser <see cref="AsyncRelayCommand"/> pour ne jamais bloquer le thread d'interface.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    // 'CanExecuteChanged' est rapatrie sur le thread qui a construit la commande.
    private readonly OwnerThread _owner = OwnerThread.Current();

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// With no predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public void Execute(object? parameter)
    {
        // Re-checks the predicate because Execute can be called directly, not only through a bound
        // control.
        if (CanExecute(parameter)) _execute();
    }

    public void RaiseCanExecuteChanged() => _owner.Run(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
}

/// <summary>
/// Commande asynchrone : n'autorise qu'une execution a la fois et desactive le bouton pendant le travail
/// (reseau, disque...), ce qui evite les double-soumissions et les exceptions non gerees dans
/// <c>ICommand.Execute</c>.
/// </summary>
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isRunning;

    // 'CanExecuteChanged' est rapatrie sur le thread qui a construit la commande.
    private readonly OwnerThread _owner = OwnerThread.Current();

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// The running flag is checked first, so a second click while work is pending is refused even
    /// if the predicate is true.
    /// </summary>
    public bool CanExecute(object? parameter) => !_isRunning && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// async void is required by ICommand; ExecuteAsync catches every exception, so nothing escapes
    /// to the synchronization context.
    /// </summary>
    public async void Execute(object? parameter)
    {
        await ExecuteAsync();
    }

    public async Task ExecuteAsync()
    {
        // Both the flag check and the flag set run before the first await, so two calls on the
        // same thread cannot both start the work.
        if (!CanExecute(null)) return;

        _isRunning = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        catch (Exception ex)
        {
            // Failures are logged and swallowed; callers awaiting ExecuteAsync never see the
            // exception.
            Log.Error("Erreur non gérée dans une commande", ex);
        }
        finally
        {
            // The finally block re-enables the command even when the action throws.
            _isRunning = false;
            RaiseCanExecuteChanged();
        }
    }

    public void RaiseCanExecuteChanged() => _owner.Run(() => CanExecuteChanged?.Invoke(this, EventArgs.Empty));
}
