#nullable enable

using System;
using GameLauncher.Mvvm;

namespace GameLauncher.ViewModels
{
    /// <summary>
    /// Base des écrans de réglages : titre, sous-titre, icône et demande de fermeture.
    /// </summary>
    public abstract class SettingsViewModelBase : ObservableObject
    {
        /// <summary>
        /// True asks to save the settings before closing, false to close without saving.
        /// </summary>
        public event Action<bool>? CloseRequested;

        protected void RequestClose(bool save) => CloseRequested?.Invoke(save);

        public abstract string Title { get; }
        public abstract string Subtitle { get; }
        public abstract string IconKey { get; }
    }
}
