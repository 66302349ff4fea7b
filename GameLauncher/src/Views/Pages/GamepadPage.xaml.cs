/*
 * Backs a WPF settings page that serves as its own view model, offering gamepad button and trigger
 * choices, two steering toggles and axis tuning values. Each time the page is navigated to,
 * LoadSettings copies every value from ConfigService into observable properties while _isLoading
 * is set, so the change hooks do not write those values back. After that, any edit from the view
 * fires the matching generated On...Changed hook, which saves that one setting at once. The reset
 * commands only assign a default to a property and let the same hook save it. GetDeadzonePercent
 * turns a raw deadzone into a whole percentage.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Services;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows.Controls;
using Wpf.Ui.Abstractions.Controls;

namespace GameLauncher.Views.Pages
{
    /// <summary>
    /// Interaction logic for GamepadPage.xaml
    /// </summary>
    [INotifyPropertyChanged]
    public partial class GamepadPage : Page, INavigationAware
    {
        /// <summary>
        /// Every read in LoadSettings and every save in a change hook goes through this one
        /// instance.
        /// </summary>
        private readonly ConfigService _configService;

        /// <summary>
        /// True only while LoadSettings runs. Every change hook checks it, so filling the
        /// properties from the configuration does not immediately save the same values back.
        /// </summary>
        private bool _isLoading;

        public GamepadPage(ConfigService configService)
        {
            _configService = configService;
            // Set before InitializeComponent so the bindings created while the XAML loads resolve
            // against this page's own properties.
            DataContext = this;
            InitializeComponent();
        }

        public Task OnNavigatedToAsync()
        {
            // Reloads on every visit rather than once in the constructor, so the page always shows
            // what the configuration currently holds.
            LoadSettings();
            return Task.CompletedTask;
        }

        public Task OnNavigatedFromAsync()
        {
            // Leaving the page needs no work, because each hook has already saved its change.
            return Task.CompletedTask;
        }

        private void LoadSettings()
        {
            _isLoading = true;
            // The finally block clears the flag even if a read throws. Otherwise the flag would
            // stay set, and every later edit on the page would be left unsaved without any sign.
            try
            {
                // Each key string here must match the one its change hook passes to
                // SaveGamepadKey. Otherwise an edit would be saved under a different name from the
                // one it is loaded from.
                SelectedScanCard = _configService.ReadGamepadKey("scanCard");
                SelectedTest = _configService.ReadGamepadKey("test");
                SelectedService = _configService.ReadGamepadKey("service");
                SelectedCoin = _configService.ReadGamepadKey("coin");
                SelectedStart = _configService.ReadGamepadKey("start");
                SelectedViewChange = _configService.ReadGamepadKey("viewChange");
                SelectedShiftUp = _configService.ReadGamepadKey("shiftUp");
                SelectedShiftDown = _configService.ReadGamepadKey("shiftDown");
                SelectedAccelTrigger = _configService.ReadGamepadKey("accel");
                SelectedBrakeTrigger = _configService.ReadGamepadKey("brake");
                SelectedAccel90 = _configService.ReadGamepadKey("accel90");
                SelectedTimeUp = _configService.ReadGamepadKey("timeup");

                AutoNeutral = _configService.ReadAutoNeutralGamepad();
                SingleStickSteering = _configService.ReadSingleStickSteering();

                // Axis Settings
                EnableSmoothing = _configService.ReadXinputEnableSmoothing();
                SmoothingRate = _configService.ReadXinputSmoothingRate();
                LeftStickDeadzone = _configService.ReadLeftStickDeadzone();
                RightStickDeadzone = _configService.ReadRightStickDeadzone();
                RumbleStrength = _configService.ReadRumbleStrength();
                RumbleDuration = _configService.ReadRumbleDuration();
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Choices for the button slots. The leading empty string is the unassigned option, and it
        /// is also what a cleared selection is saved as.
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<string> _buttonOptions = new()
        {
            string.Empty, "A", "B", "X", "Y", "SELECT", "START", "L1", "R1", "L3", "R3"
        };

        /// <summary>
        /// Choices for the actions mapped to a trigger side, again with an empty entry meaning
        /// unassigned.
        /// </summary>
        [ObservableProperty]
        private System.Collections.ObjectModel.ObservableCollection<string> _triggerSideOptions = new()
        {
            string.Empty, "LT", "RT"
        };

        // Events
        [ObservableProperty]
        private string _selectedScanCard = string.Empty;

        /// <summary>
        /// The generated setter calls this only when the new value differs from the old one. A null
        /// selection is stored as an empty string, the same as picking the blank option.
        /// </summary>
        partial void OnSelectedScanCardChanged(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("scanCard", value ?? string.Empty);
        }

        [ObservableProperty]
        private string _selectedTest = string.Empty;

        partial void OnSelectedTestChanged(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("test", value ?? string.Empty);
        }

        [ObservableProperty]
        private string _selectedService = string.Empty;

        partial void OnSelectedServiceChanged(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("service", value ?? string.Empty);
        }

        [ObservableProperty]
        private string _selectedCoin = string.Empty;

        partial void OnSelectedCoinChanged(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("coin", value ?? string.Empty);
        }

        [ObservableProperty]
        private string _selectedStart = string.Empty;

        partial void OnSelectedStartChanged(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("start", value ?? string.Empty);
        }

        [ObservableProperty]
        private string _selectedViewChange = string.Empty;

        partial void OnSelectedViewChangeChanged(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("viewChange", value ?? string.Empty);
        }

        [ObservableProperty]
        private string _selectedShiftUp = string.Empty;

        partial void OnSelectedShiftUpChanged(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("shiftUp", value ?? string.Empty);
        }

        [ObservableProperty]
        private string _selectedShiftDown = string.Empty;

        partial void OnSelectedShiftDownChanged(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("shiftDown", value ?? string.Empty);
        }

        [ObservableProperty]
        private string _selectedAccelTrigger = string.Empty;

        partial void OnSelectedAccelTriggerChanged(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("accel", value ?? string.Empty);
        }

        [ObservableProperty]
        private string _selectedBrakeTrigger = string.Empty;

        partial void OnSelectedBrakeTriggerChanged(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("brake", value ?? string.Empty);
        }

        [ObservableProperty]
        private string _selectedAccel90 = string.Empty;

        partial void OnSelectedAccel90Changed(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("accel90", value ?? string.Empty);
        }

        [ObservableProperty]
        private string _selectedTimeUp = string.Empty;

        partial void OnSelectedTimeUpChanged(string value)
        {
            if (!_isLoading) _configService.SaveGamepadKey("timeup", value ?? string.Empty);
        }

        [ObservableProperty]
        private bool _autoNeutral;

        /// <summary>
        /// Booleans are saved the same way as the key mappings, with no null handling needed.
        /// </summary>
        partial void OnAutoNeutralChanged(bool value)
        {
            if (!_isLoading) _configService.SaveAutoNeutralGamepad(value);
        }

        [ObservableProperty]
        private bool _singleStickSteering;

        partial void OnSingleStickSteeringChanged(bool value)
        {
            if (!_isLoading) _configService.SaveSingleStickSteering(value);
        }


        // Axis settings
        [ObservableProperty]
        private bool _enableSmoothing = true;

        partial void OnEnableSmoothingChanged(bool value)
        {
            if (!_isLoading) _configService.SaveXinputEnableSmoothing(value);
        }

        [ObservableProperty]
        private int _smoothingRate = 80;

        partial void OnSmoothingRateChanged(int value)
        {
            if (!_isLoading) _configService.SaveXinputSmoothingRate(value);
        }

        /// <summary>
        /// This initializer is only seen if the page binds before LoadSettings runs.
        /// ResetLeftDeadzone restores the same 7849, so the two numbers must stay equal.
        /// </summary>
        [ObservableProperty]
        private int _leftStickDeadzone = 7849;

        partial void OnLeftStickDeadzoneChanged(int value)
        {
            if (!_isLoading) _configService.SaveLeftStickDeadzone(value);
        }

        /// <summary>
        /// Must stay equal to the 8689 assigned in OnResetRightDeadzone.
        /// </summary>
        [ObservableProperty]
        private int _rightStickDeadzone = 8689;

        partial void OnRightStickDeadzoneChanged(int value)
        {
            if (!_isLoading) _configService.SaveRightStickDeadzone(value);
        }

        /// <summary>
        /// The 20 here and the 10 for rumble duration below are also the values the reset commands
        /// assign.
        /// </summary>
        [ObservableProperty]
        private int _rumbleStrength = 20;

        partial void OnRumbleStrengthChanged(int value)
        {
            if (!_isLoading) _configService.SaveRumbleStrength(value);
        }

        [ObservableProperty]
        private int _rumbleDuration = 10;

        partial void OnRumbleDurationChanged(int value)
        {
            if (!_isLoading) _configService.SaveRumbleDuration(value);
        }

        /// <summary>
        /// The toolkit generates ResetLeftDeadzoneCommand from this method, dropping the On prefix,
        /// for the view to bind. The assignment goes through OnLeftStickDeadzoneChanged, which
        /// saves the default. If the value is already 7849, the setter sees no change and nothing
        /// is saved.
        /// </summary>
        [RelayCommand]
        private void OnResetLeftDeadzone()
        {
            LeftStickDeadzone = 7849;
        }

        [RelayCommand]
        private void OnResetRightDeadzone()
        {
            RightStickDeadzone = 8689;
        }

        [RelayCommand]
        private void OnResetRumbleStrength()
        {
            RumbleStrength = 20;
        }

        [RelayCommand]
        private void OnResetRumbleDuration()
        {
            RumbleDuration = 10;
        }

        /// <summary>
        /// Like the other resets, this works only through the property setter. Smoothing can be off
        /// while the rate is reset, and the rate is still saved.
        /// </summary>
        [RelayCommand]
        private void OnResetSmoothingRate()
        {
            SmoothingRate = 80;
        }

        /// <summary>
        /// Divides by 32767, the largest short value, and the int cast truncates toward zero. For
        /// example, the default 7849 gives 784900 / 32767 ≈ 23.95, shown as 23, and 8689 gives
        /// about 26.52, shown as 26. A deadzone above 32767 would give more than 100.
        /// </summary>
        public int GetDeadzonePercent(int deadzone) => (int)(deadzone * 100.0 / 32767.0);
    }
}
