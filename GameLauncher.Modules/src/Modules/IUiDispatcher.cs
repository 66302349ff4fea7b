namespace GameLauncher.Modules;

/// <summary>Renvoie une action sur le fil de l'interface (minuteries, fins de travaux en arrière-plan).</summary>
public interface IUiDispatcher
{
    /// <summary>Met l'action en file sans attendre qu'elle s'exécute.</summary>
    void Post(Action action);
}
