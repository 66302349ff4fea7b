/*
 * Builds the list of loaded modules and collects the admin pages each one declares while its
 * Register call runs. The constructor walks the modules in order and sets _registering around each
 * Register call, so AddAdminPanel only accepts pages during that call. AdminPanels sorts by Order,
 * then Title, and AdminPanelsFor keeps the pages with no required permission or one the caller
 * holds.
 */
using GameLauncher.Modules.Admin;

namespace GameLauncher.Modules;

/// <summary>
/// Catalogue des modules charges et des pages d'administration qu'ils declarent.
/// </summary>
public sealed class ModuleCatalog : IModuleRegistry
{
    private readonly List<AdminPanelDescriptor> _adminPanels = [];
    /// <summary>
    /// Non-null only during a module's Register call; a module that keeps the registry and adds a
    /// page later gets an exception.
    /// </summary>
    private ILauncherModule? _registering;

    public ModuleCatalog(IEnumerable<ILauncherModule> modules)
    {
        var loaded = new List<ILauncherModule>();
        foreach (var module in modules)
        {
            // Ids compare ignoring case: "News" after "news" throws and stops construction.
            if (string.IsNullOrWhiteSpace(module.Id) ||
                loaded.Any(m => string.Equals(m.Id, module.Id, StringComparison.OrdinalIgnoreCase)))
                throw new InvalidOperationException($"Identifiant de module invalide ou en double : « {module.Id} ».");
            loaded.Add(module);
            _registering = module;
            // The finally clears _registering even when Register throws.
            try { module.Register(this); }
            finally { _registering = null; }
        }
        Modules = loaded;
    }

    public IReadOnlyList<ILauncherModule> Modules { get; }

    /// <summary>Pages de toutes les fonctions, dans l'ordre de menu de l'administration.</summary>
    public IReadOnlyList<AdminPanelDescriptor> AdminPanels =>
        _adminPanels.OrderBy(p => p.Order).ThenBy(p => p.Title, StringComparer.CurrentCulture).ToList();

    /// <summary>
    /// Pages accessibles a un administrateur aux droits donnes.
    /// </summary>
    public IReadOnlyList<AdminPanelDescriptor> AdminPanelsFor(IReadOnlyCollection<string> permissions) =>
        AdminPanels.Where(p => p.RequiredPermission is null || permissions.Contains(p.RequiredPermission))
                   .ToList();

    void IModuleRegistry.AddAdminPanel(AdminPanelDescriptor panel)
    {
        ArgumentNullException.ThrowIfNull(panel);
        if (_registering is null)
            throw new InvalidOperationException("Les pages se déclarent dans ILauncherModule.Register.");
        // Page ids must be unique across all modules, ignoring case.
        if (string.IsNullOrWhiteSpace(panel.Id) ||
            _adminPanels.Any(p => string.Equals(p.Id, panel.Id, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                $"Page d'administration invalide ou en double : « {panel.Id} » (module {_registering.Id}).");

        // Forme attendue : 'module.action'.
        var permission = panel.RequiredPermission;
        // "news.edit" passes. "news", "a.b.c", ".edit", "news." and anything over 64 characters
        // throw.
        if (permission is not null &&
            (permission.Length > 64 || permission.Count(c => c == '.') != 1 ||
             permission.StartsWith('.') || permission.EndsWith('.')))
            throw new InvalidOperationException(
                $"Permission invalide pour la page « {panel.Id} » : « {permission} » (format module.action).");

        _adminPanels.Add(panel);
    }
}
