/*
 * Wraps a panel descriptor for the navigation list and exposes its title, description and icon. It
 * also holds the panel's view model once the workspace creates it on first activation.
 */
using GameLauncher.Mvvm;

namespace GameLauncher.Modules.Admin.ViewModels;

/// <summary>
/// A panel as it appears in the navigation.
/// </summary>
public sealed class AdminPanelItem : ObservableObject
{
    private AdminPanelViewModel? _viewModel;

    public AdminPanelItem(AdminPanelDescriptor descriptor) => Descriptor = descriptor;

    public AdminPanelDescriptor Descriptor { get; }

    public string Title => Descriptor.Title;

    public string Description => Descriptor.Description;

    public string? IconKey => Descriptor.IconKey;

    public AdminPanelViewModel? ViewModel
    {
        get => _viewModel;
        internal set => SetProperty(ref _viewModel, value);
    }
}
