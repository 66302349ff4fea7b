/*
 * A graphics settings page that serves as its own binding source and turns each generated property
 * change into an immediate write through ConfigService. Navigating to the page checks that the
 * game settings file exists, then loads resolution, fullscreen mode and nine scalability values.
 * During that load, _isLoading stops the change handlers from writing the values back. Fullscreen
 * mode is stored as an index but shown as a localized label, so indexes and labels are matched by
 * position or by comparing strings. Borderless mode pins the resolution to 1920x1080, both on load
 * and in the change handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Abstractions.Controls;
using GameLauncher.Services;

namespace GameLauncher.Views.Pages
{
    [INotifyPropertyChanged]
    public partial class GraphicsPage : Page, INavigationAware
    {
        private readonly ConfigService _configService;
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// While true, every change handler skips saving, so values read from the file are not
        /// written straight back.
        /// </summary>
        private bool _isLoading = false;
        private const int FullscreenBorderlessModeIndex = 1;
        private const string ForcedBorderlessResolutionLabel = "1920x1080";
        /// <summary>
        /// Keys are listed by the stored mode index (0 fullscreen, 1 borderless, 2 windowed), and
        /// the loops below walk exactly these three entries.
        /// </summary>
        private readonly Dictionary<int, string> _fullscreenModeKeys = new()
        {
            { 0, "GraphicsFullscreenModeFullscreen" },
            { 1, "GraphicsFullscreenModeBorderless" },
            { 2, "GraphicsFullscreenModeWindowed" }
        };

        [ObservableProperty]
        private ObservableCollection<string> _resolutionOptions = new()
        {
            "1280x720",
            "1920x1080",
            "2560x1440",
            "3840x2160"
        };

        [ObservableProperty]
        private string _selectedResolution = "1920x1080";

        /// <summary>
        /// Filled by InitializeFullscreenModes in key order, so a label's position in this list
        /// equals its stored mode index.
        /// </summary>
        [ObservableProperty]
        private ObservableCollection<string> _fullscreenModeOptions = new();

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ResolutionComboEnabled))]
        private string _selectedFullscreenMode = string.Empty;

        /// <summary>
        /// False when there is no settings file or borderless is selected; an empty or unmatched
        /// label gives a null index, which counts as not borderless.
        /// </summary>
        public bool ResolutionComboEnabled => IsGameSettingsFileAvailable &&
                                               GetFullscreenModeIndex(SelectedFullscreenMode) != FullscreenBorderlessModeIndex;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(ResolutionComboEnabled))]
        private bool _isGameSettingsFileAvailable = false;

        [ObservableProperty]
        private int _resolutionQuality = 100;

        [ObservableProperty]
        private int _viewDistanceQuality = 3;

        [ObservableProperty]
        private int _antiAliasingQuality = 3;

        [ObservableProperty]
        private int _shadowQuality = 3;

        [ObservableProperty]
        private int _postProcessQuality = 3;

        [ObservableProperty]
        private int _textureQuality = 3;

        [ObservableProperty]
        private int _effectsQuality = 3;

        [ObservableProperty]
        private int _foliageQuality = 3;

        [ObservableProperty]
        private int _shadingQuality = 3;

        public GraphicsPage(ConfigService configService, LocalizationService localizationService)
        {
            _configService = configService;
            _localizationService = localizationService;
            _localizationService.LanguageChanged += OnLanguageChanged;
            // Setting DataContext before InitializeComponent lets the XAML bindings resolve
            // against this page's own properties.
            DataContext = this;
            InitializeComponent();
            InitializeFullscreenModes();
        }

        /// <summary>
        /// Rebuilds the three localized labels from scratch, so it can run again after a language
        /// switch.
        /// </summary>
        private void InitializeFullscreenModes()
        {
            FullscreenModeOptions.Clear();
            for (int i = 0; i < 3; i++)
            {
                FullscreenModeOptions.Add(_localizationService.GetString(_fullscreenModeKeys[i]));
            }
        }

        /// <summary>
        /// Looks up the selected label's index before the list is rebuilt. If the index is found,
        /// the label at the same position is selected again, which also runs
        /// OnSelectedFullscreenModeChanged.
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            var selectedIndex = FullscreenModeOptions.IndexOf(SelectedFullscreenMode);
            InitializeFullscreenModes();
            if (selectedIndex >= 0)
            {
                SelectedFullscreenMode = FullscreenModeOptions[selectedIndex];
            }
        }

        /// <summary>
        /// Compares the display string with each key's current localized text and returns the first
        /// matching index, or null when nothing matches, such as for the initial empty string.
        /// </summary>
        private int? GetFullscreenModeIndex(string displayValue)
        {
            for (int i = 0; i < 3; i++)
            {
                if (_localizationService.GetString(_fullscreenModeKeys[i]) == displayValue)
                {
                    return i;
                }
            }
            return null;
        }

        public Task OnNavigatedToAsync()
        {
            CheckGameSettingsFile();
            LoadSettings();
            return Task.CompletedTask;
        }

        private void CheckGameSettingsFile()
        {
            IsGameSettingsFileAvailable = _configService.GameUserSettingsFileExists();
        }

        public Task OnNavigatedFromAsync()
        {
            return Task.CompletedTask;
        }

        private void LoadSettings()
        {
            // The finally block resets the flag even if a config read throws, so later user edits
            // are still saved.
            _isLoading = true;
            try
            {
                CheckGameSettingsFile();

                var (width, height) = _configService.ReadResolution();
                var resolution = $"{width}x{height}";
                // A stored size outside the fixed list shows as 1920x1080. For example, a stored
                // 1600x900 becomes "1920x1080" on screen while the file is left unchanged here.
                if (!ResolutionOptions.Contains(resolution))
                {
                    resolution = ForcedBorderlessResolutionLabel;
                }
                SelectedResolution = resolution;

                var fullscreenMode = _configService.ReadFullscreenMode();
                // A stored mode outside 0..2 is shown as borderless, and the local variable is set
                // to borderless too, so the next block also forces the resolution.
                if (fullscreenMode >= 0 && fullscreenMode < FullscreenModeOptions.Count)
                {
                    SelectedFullscreenMode = FullscreenModeOptions[fullscreenMode];
                }
                else
                {
                    SelectedFullscreenMode = FullscreenModeOptions[FullscreenBorderlessModeIndex];
                    fullscreenMode = FullscreenBorderlessModeIndex;
                }

                // The resolution is saved directly because _isLoading blocks the
                // OnSelectedResolutionChanged save during loading.
                if (fullscreenMode == FullscreenBorderlessModeIndex && IsGameSettingsFileAvailable)
                {
                    SelectedResolution = ForcedBorderlessResolutionLabel;
                    _configService.SaveResolution(1920, 1080);
                }

                // Without a settings file, the quality sliders keep their current values and are
                // not read.
                if (IsGameSettingsFileAvailable)
                {
                    ResolutionQuality = _configService.ReadScalabilityQuality("ResolutionQuality");
                    ViewDistanceQuality = _configService.ReadScalabilityQuality("ViewDistanceQuality");
                    AntiAliasingQuality = _configService.ReadScalabilityQuality("AntiAliasingQuality");
                    ShadowQuality = _configService.ReadScalabilityQuality("ShadowQuality");
                    PostProcessQuality = _configService.ReadScalabilityQuality("PostProcessQuality");
                    TextureQuality = _configService.ReadScalabilityQuality("TextureQuality");
                    EffectsQuality = _configService.ReadScalabilityQuality("EffectsQuality");
                    FoliageQuality = _configService.ReadScalabilityQuality("FoliageQuality");
                    ShadingQuality = _configService.ReadScalabilityQuality("ShadingQuality");
                }
            }
            finally
            {
                _isLoading = false;
            }
        }

        partial void OnSelectedResolutionChanged(string value)
        {
            // The resolution handler saves only for user changes with a non-empty value and an
            // existing settings file.
            if (!_isLoading && !string.IsNullOrEmpty(value) && IsGameSettingsFileAvailable)
            {
                var selectedMode = GetFullscreenModeIndex(SelectedFullscreenMode);
                // In borderless mode, any other choice is replaced with the forced label. That
                // assignment re-enters this handler, which then saves 1920x1080. For example,
                // picking 2560x1440 becomes "1920x1080" and the file gets 1920x1080.
                if (selectedMode == FullscreenBorderlessModeIndex)
                {
                    if (!string.Equals(value, ForcedBorderlessResolutionLabel, StringComparison.Ordinal))
                    {
                        SelectedResolution = ForcedBorderlessResolutionLabel;
                        return;
                    }

                    _configService.SaveResolution(1920, 1080);
                    return;
                }

                // "2560x1440" splits into "2560" and "1440", giving SaveResolution(2560, 1440).
                // Text that does not parse into two integers is ignored without saving.
                var parts = value.Split('x');
                if (parts.Length == 2 &&
                    int.TryParse(parts[0], out int width) &&
                    int.TryParse(parts[1], out int height))
                {
                    _configService.SaveResolution(width, height);
                }
            }
        }

        partial void OnSelectedFullscreenModeChanged(string value)
        {
            if (!_isLoading && !string.IsNullOrEmpty(value) && IsGameSettingsFileAvailable)
            {
                // The label's position in the options list is the mode index that gets saved. A
                // label not in the list gives -1 and nothing is saved.
                var index = FullscreenModeOptions.IndexOf(value);
                if (index >= 0)
                {
                    _configService.SaveFullscreenMode(index);
                    if (index == FullscreenBorderlessModeIndex)
                    {
                        // This assignment runs the resolution handler, which saves 1920x1080. If
                        // the resolution already holds that label, the generated setter raises no
                        // change, so nothing more is written.
                        SelectedResolution = ForcedBorderlessResolutionLabel;
                    }
                }
            }
        }

        /// <summary>
        /// Each quality handler saves under the config key spelled like its property, and only
        /// outside loading when the settings file exists.
        /// </summary>
        partial void OnResolutionQualityChanged(int value)
        {
            if (!_isLoading && IsGameSettingsFileAvailable)
            {
                _configService.SaveScalabilityQuality("ResolutionQuality", value);
            }
        }

        partial void OnViewDistanceQualityChanged(int value)
        {
            if (!_isLoading && IsGameSettingsFileAvailable)
            {
                _configService.SaveScalabilityQuality("ViewDistanceQuality", value);
            }
        }

        partial void OnAntiAliasingQualityChanged(int value)
        {
            if (!_isLoading && IsGameSettingsFileAvailable)
            {
                _configService.SaveScalabilityQuality("AntiAliasingQuality", value);
            }
        }

        /// <summary>
        /// Same pattern as the other quality handlers, using the ShadowQuality key.
        /// </summary>
        partial void OnShadowQualityChanged(int value)
        {
            if (!_isLoading && IsGameSettingsFileAvailable)
            {
                _configService.SaveScalabilityQuality("ShadowQuality", value);
            }
        }

        partial void OnPostProcessQualityChanged(int value)
        {
            if (!_isLoading && IsGameSettingsFileAvailable)
            {
                _configService.SaveScalabilityQuality("PostProcessQuality", value);
            }
        }

        partial void OnTextureQualityChanged(int value)
        {
            if (!_isLoading && IsGameSettingsFileAvailable)
            {
                _configService.SaveScalabilityQuality("TextureQuality", value);
            }
        }

        /// <summary>
        /// Same pattern as the other quality handlers, using the EffectsQuality key.
        /// </summary>
        partial void OnEffectsQualityChanged(int value)
        {
            if (!_isLoading && IsGameSettingsFileAvailable)
            {
                _configService.SaveScalabilityQuality("EffectsQuality", value);
            }
        }

        partial void OnFoliageQualityChanged(int value)
        {
            if (!_isLoading && IsGameSettingsFileAvailable)
            {
                _configService.SaveScalabilityQuality("FoliageQuality", value);
            }
        }

        partial void OnShadingQualityChanged(int value)
        {
            if (!_isLoading && IsGameSettingsFileAvailable)
            {
                _configService.SaveScalabilityQuality("ShadingQuality", value);
            }
        }

        /// <summary>
        /// Each reset assigns the property's initial default: 100 for resolution quality and 3 for
        /// the others. The assignment goes through the matching change handler, so the default is
        /// saved when it differs from the current value.
        /// </summary>
        [RelayCommand]
        private void OnResetResolutionQuality()
        {
            ResolutionQuality = 100;
        }

        [RelayCommand]
        private void OnResetViewDistanceQuality()
        {
            ViewDistanceQuality = 3;
        }

        [RelayCommand]
        private void OnResetAntiAliasingQuality()
        {
            AntiAliasingQuality = 3;
        }

        [RelayCommand]
        private void OnResetShadowQuality()
        {
            ShadowQuality = 3;
        }

        [RelayCommand]
        private void OnResetPostProcessQuality()
        {
            PostProcessQuality = 3;
        }

        [RelayCommand]
        private void OnResetTextureQuality()
        {
            TextureQuality = 3;
        }

        /// <summary>
        /// Resets to 3, and the new value is saved through OnEffectsQualityChanged when the file
        /// exists.
        /// </summary>
        [RelayCommand]
        private void OnResetEffectsQuality()
        {
            EffectsQuality = 3;
        }

        [RelayCommand]
        private void OnResetFoliageQuality()
        {
            FoliageQuality = 3;
        }

        /// <summary>
        /// Resets to 3, and the new value is saved through OnShadingQualityChanged when the file
        /// exists.
        /// </summary>
        [RelayCommand]
        private void OnResetShadingQuality()
        {
            ShadingQuality = 3;
        }
    }
}
