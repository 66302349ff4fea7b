/*
 * Backs a WPF page that binds its own properties to device pickers, button and axis mappings and
 * force-feedback values, and writes each edit straight to ConfigService. On navigation it refills
 * the button list and reads every stored value with _isLoading set, so the change handlers do not
 * write those values back. It then merges the enumerated DirectInput devices into the pickers. The
 * generated On...Changed handlers save edits and recompute which controls are enabled. The two
 * detect commands connect a DirectInputDeviceState, take a baseline and race a five-second
 * countdown against a polling loop, then store any hit through SetButtonValue or SetAxisValue.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Helpers;
using GameLauncher.Services;
using GameLauncher.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace GameLauncher.Views.Pages;

/// <summary>
/// Interaction logic for SteeringWheelPage.xaml
/// </summary>
[INotifyPropertyChanged]
public partial class SteeringWheelPage : Page, INavigationAware
{
    private readonly ConfigService _configService;
    private readonly ISnackbarService _snackbarService;
    private readonly LocalizationService _localizationService;
    /// <summary>
    /// While true, the generated change handlers skip their config writes. LoadSettings,
    /// SetButtonValue, SetAxisValue and the device-conflict handlers set it so that values read
    /// from config, or values they save themselves, are not written a second time.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// The device connection opened by DetectButton or DetectAxis and read by the polling loops. It
    /// is non-null only during a detection. The polling loops return false as soon as they see it
    /// null, and the finally blocks dispose it and set it back to null.
    /// </summary>
    private DirectInputDeviceState? _detectionDeviceState;
    /// <summary>
    /// Blocks a second detection. It also covers a detection started from the other command,
    /// because DetectButton and DetectAxis are separate commands.
    /// </summary>
    private bool _isDetecting;
    /// <summary>
    /// Shared between the countdown and the polling task of one detection. Cancelling it stops
    /// whichever of the two is still running.
    /// </summary>
    private CancellationTokenSource? _detectionCancellationTokenSource;

    /// <summary>
    /// Choices for the wheel, pedals and shifter pickers. The empty string is kept at index 0 and
    /// means no device. Entries are only ever added, never removed, so a device that was enumerated
    /// once stays listed.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _deviceOptions = [];

    /// <summary>
    /// Choices for the button box picker. Unlike DeviceOptions, it always holds "keyboard" right
    /// after the empty entry and also lists devices excluded from the other pickers.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _buttonboxDeviceOptions = [];

    /// <summary>
    /// The stored device name, with the empty string meaning none. OnSelectedWheelDeviceChanged
    /// clears pedals or button box when either holds the same name.
    /// </summary>
    [ObservableProperty]
    private string _selectedWheelDevice = string.Empty;

    [ObservableProperty]
    private string _selectedButtonboxDevice = string.Empty;

    [ObservableProperty]
    private string _selectedPedalsDevice = string.Empty;

    /// <summary>
    /// An empty shifter disables and clears the sequential-shifter checkbox and switches the page
    /// from gear mapping to shift up/down mapping.
    /// </summary>
    [ObservableProperty]
    private string _selectedShifterDevice = string.Empty;

    [ObservableProperty]
    private bool _sequentialShifterEnabled;

    /// <summary>
    /// Follows whether a shifter is chosen. It is set in LoadSettings and in
    /// OnSelectedShifterDeviceChanged.
    /// </summary>
    [ObservableProperty]
    private bool _isSequentialShifterCheckboxEnabled;

    /// <summary>
    /// Together with IsGearSelectionEnabled, computed only by UpdateShifterRelatedEnabledStates.
    /// Exactly one of the two is true after each update.
    /// </summary>
    [ObservableProperty]
    private bool _isShiftUpDownEnabled = true;

    [ObservableProperty]
    private bool _isGearSelectionEnabled = true;

    /// <summary>
    /// False only when the button box is "keyboard". It then also disables the menu-direction
    /// mapping through IsMenuDirectionMappingEnabled.
    /// </summary>
    [ObservableProperty]
    private bool _isButtonMappingEnabled = true;

    /// <summary>
    /// Cleared for the whole length of a detection. OnIsDetectingEnabledChanged re-raises every
    /// derived IsDetect... property, so all detect buttons grey out together.
    /// </summary>
    [ObservableProperty]
    private bool _isDetectingEnabled = true;

    /// <summary>
    /// Turns the menu up/down/left/right mappings on. When it is off, those mappings are neither
    /// detected nor saved, even if the user picks a value.
    /// </summary>
    [ObservableProperty]
    private bool _dpadButton;

    /// <summary>Button detect: not while another detection runs.</summary>
    public bool IsDetectButtonEnabled => IsButtonMappingEnabled && IsDetectingEnabled;

    /// <summary>Shift up/down detect: not while another detection runs.</summary>
    public bool IsDetectShiftButtonEnabled => IsShiftUpDownEnabled && IsDetectingEnabled;

    /// <summary>Gear detect: also requires gear selection mode; not while another detection runs.</summary>
    public bool IsDetectGearButtonEnabled => IsGearSelectionEnabled && IsDetectingEnabled;

    /// <summary>Axis detect: not while another detection runs.</summary>
    public bool IsDetectAxisEnabled => IsDetectingEnabled;

    /// <summary>D-Pad menu directions are only used when the D-Pad as buttons checkbox is on.</summary>
    public bool IsMenuDirectionMappingEnabled => DpadButton && IsButtonMappingEnabled;

    /// <summary>Menu Up/Down/Left/Right detect: D-Pad mode on and not while another detection runs.</summary>
    public bool IsDetectMenuDirectionButtonEnabled => IsMenuDirectionMappingEnabled && IsDetectingEnabled;

    /// <summary>
    /// Holds the strings "0" through "128", 129 entries, filled by InitializeButtonOptions. The
    /// Selected... button fields below hold one of these as text.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _buttonOptions = [];

    /// <summary>
    /// Each button mapping is a number in text form, converted with int.TryParse before saving.
    /// Text that does not parse is never saved.
    /// </summary>
    [ObservableProperty]
    private string _selectedScanCard = "0";

    [ObservableProperty]
    private string _selectedTest = "0";

    [ObservableProperty]
    private string _selectedService = "0";

    [ObservableProperty]
    private string _selectedCoin = "0";

    /// <summary>
    /// The four menu directions are saved under the keys "up", "down", "left" and "right", and only
    /// while DpadButton is true.
    /// </summary>
    [ObservableProperty]
    private string _selectedMenuUp = "0";

    [ObservableProperty]
    private string _selectedMenuDown = "0";

    [ObservableProperty]
    private string _selectedMenuLeft = "0";

    [ObservableProperty]
    private string _selectedMenuRight = "0";

    [ObservableProperty]
    private string _selectedStart = "0";

    [ObservableProperty]
    private string _selectedViewChange = "0";

    [ObservableProperty]
    private string _selectedShiftUp = "0";

    [ObservableProperty]
    private string _selectedShiftDown = "0";

    /// <summary>
    /// Saved under the lowercase key "timeup". SetButtonValue and OnSelectedTimeUpChanged both map
    /// it to that key.
    /// </summary>
    [ObservableProperty]
    private string _selectedTimeUp = "0";

    /// <summary>
    /// Gear buttons are detected on the shifter device, or on the wheel when no shifter is set.
    /// </summary>
    [ObservableProperty]
    private string _selectedGear1 = "0";

    [ObservableProperty]
    private string _selectedGear2 = "0";

    [ObservableProperty]
    private string _selectedGear3 = "0";

    [ObservableProperty]
    private string _selectedGear4 = "0";

    [ObservableProperty]
    private string _selectedGear5 = "0";

    [ObservableProperty]
    private string _selectedGear6 = "0";

    /// <summary>
    /// Display names. Only the +/- half-axis names are translated to stored codes, "X+" to "XH" and
    /// "X-" to "XL", through the two maps at the end of the class. All other names are saved
    /// unchanged.
    /// </summary>
    [ObservableProperty]
    private ObservableCollection<string> _axisOptions = ["X", "X+", "X-", "Y", "Y+", "Y-", "Z", "Z+", "Z-", "RX", "RY", "RZ", "U", "V"];

    /// <summary>
    /// Holds a display name from AxisOptions, converted by ConfigToDisplayAxis on load and by
    /// DisplayToConfigAxis on save.
    /// </summary>
    [ObservableProperty]
    private string _selectedAccelAxis = string.Empty;

    [ObservableProperty]
    private string _selectedBrakeAxis = string.Empty;

    /// <summary>
    /// Set to true by axis detection when the pedal moved the axis toward lower values.
    /// </summary>
    [ObservableProperty]
    private bool _reverseAccelAxis;

    [ObservableProperty]
    private bool _reverseBrakeAxis;

    [ObservableProperty]
    private bool _accel90Optimize;

    /// <summary>
    /// These starting values are the same numbers the Reset... commands restore. LoadSettings
    /// replaces them with stored values when the page is shown.
    /// </summary>
    [ObservableProperty]
    private int _constantForceStrength = 5;

    [ObservableProperty]
    private int _centerSpringStrength = 40;

    [ObservableProperty]
    private int _damperStrength = 100;

    [ObservableProperty]
    private int _rumbleStrength = 20;

    [ObservableProperty]
    private int _rumbleDuration = 10;

    [ObservableProperty]
    private int _baseDamperFraction = 20;

    [ObservableProperty]
    private int _deadband = 20;

    /// <summary>
    /// Dependencies arrive through the constructor. All state is loaded later, in
    /// OnNavigatedToAsync, not here.
    /// </summary>
    public SteeringWheelPage(ConfigService configService, ISnackbarService snackbarService, LocalizationService localizationService)
    {
        _configService = configService;
        _snackbarService = snackbarService;
        _localizationService = localizationService;
        // Set before InitializeComponent so the XAML bindings, such as DeviceOptions and
        // SelectedWheelDevice, resolve against this page as soon as they are created.
        DataContext = this;
        InitializeComponent();
        // Points the shared snackbar service at this page's presenter, so every later Show call
        // from this page appears at its bottom.
        snackbarService.SetSnackbarPresenter(SnackbarPresenter);
    }

    /// <summary>
    /// Runs on every visit. The order matters: stored values must be loaded before
    /// RefreshDeviceOptions, so that EnsureConfiguredDevicesInList can add saved but unplugged
    /// devices to the lists.
    /// </summary>
    public Task OnNavigatedToAsync()
    {
        InitializeButtonOptions();
        // Runs with _isLoading set, so the many property changes it makes do not write back to
        // config.
        LoadSettings();
        RefreshDeviceOptions();
        UpdateShifterRelatedEnabledStates();
        UpdateButtonMappingEnabledState(SelectedButtonboxDevice);
        return Task.CompletedTask;
    }

    public Task OnNavigatedFromAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears first, so repeated navigations do not produce duplicate entries. The inclusive bound
    /// gives 129 choices, "0" through "128".
    /// </summary>
    private void InitializeButtonOptions()
    {
        ButtonOptions.Clear();
        for (int i = 0; i <= 128; i++)
        {
            ButtonOptions.Add(i.ToString());
        }
    }

    /// <summary>
    /// Called on every visit and every time a picker opens, so newly plugged devices show up
    /// without leaving the page. A failure anywhere leaves the lists as they were, apart from a
    /// guaranteed empty entry.
    /// </summary>
    public void RefreshDeviceOptions()
    {
        try
        {
            EnsureDefaultOptions();
            // Returns an empty list rather than throwing when every attempt fails, so the next
            // steps still run.
            List<string> deviceNames = EnumerateDevicesWithRetry();
            AddEnumeratedDevices(deviceNames);
            // Adds the currently selected names, so a stored device that is not connected still
            // appears in its picker.
            EnsureConfiguredDevicesInList();
            UpdateButtonMappingEnabledState(SelectedButtonboxDevice);
        }
        catch
        {
            // Guarantees the "none" choice exists even if an exception came before
            // EnsureDefaultOptions finished.
            if (DeviceOptions.Count == 0)
            {
                DeviceOptions.Add(string.Empty);
            }
        }
    }

    /// <summary>
    /// Keeps the empty "none" entry first in both lists, and "keyboard" directly after it in the
    /// button box list. Only missing entries are inserted, so calling this repeatedly is harmless.
    /// </summary>
    private void EnsureDefaultOptions()
    {
        if (!DeviceOptions.Contains(string.Empty))
        {
            DeviceOptions.Insert(0, string.Empty);
        }

        if (ButtonboxDeviceOptions.Count == 0)
        {
            ButtonboxDeviceOptions.Add(string.Empty);
            ButtonboxDeviceOptions.Add("keyboard");
        }
        else
        {
            if (!ButtonboxDeviceOptions.Contains(string.Empty))
            {
                ButtonboxDeviceOptions.Insert(0, string.Empty);
            }

            if (!ButtonboxDeviceOptions.Contains("keyboard"))
            {
                int emptyIndex = ButtonboxDeviceOptions.IndexOf(string.Empty);
                // IndexOf finds the empty entry, which the step above has just guaranteed.
                // "keyboard" therefore lands at index 1 when the empty entry is at index 0.
                ButtonboxDeviceOptions.Insert(emptyIndex + 1, "keyboard");
            }
        }
    }

    /// <summary>
    /// Makes up to three attempts. An exception is followed by a 50 ms sleep on the calling thread,
    /// except after the last attempt. A null or empty result retries immediately without sleeping.
    /// </summary>
    private List<string> EnumerateDevicesWithRetry()
    {
        for (int retry = 0; retry < 3; retry++)
        {
            try
            {
                List<string> deviceNames = DirectInputHelper.EnumerateDevices();
                // An empty list is treated as a failed attempt, so one enumeration that returns
                // nothing gets two more chances.
                if (deviceNames is not null && deviceNames.Count > 0)
                {
                    return deviceNames;
                }
            }
            catch
            {
                if (retry < 2)
                {
                    Thread.Sleep(50);
                }
            }
        }

        // Reached only when no attempt returned any device.
        return [];
    }

    /// <summary>
    /// Skips blank names and entries already present, so calling this again on each refresh only
    /// appends new devices.
    /// </summary>
    private void AddEnumeratedDevices(List<string> devices)
    {
        foreach (string device in devices)
        {
            if (string.IsNullOrWhiteSpace(device))
            {
                continue;
            }

            // Excluded devices still go into the button box list below. They are kept out only of
            // the wheel, pedals and shifter pickers.
            bool excludeFromWheelSelectors = DirectInputHelper.IsExcludedFromWheelPedalsShifterSelectors(device);
            if (!excludeFromWheelSelectors && !DeviceOptions.Contains(device))
            {
                DeviceOptions.Add(device);
            }
            if (!ButtonboxDeviceOptions.Contains(device))
            {
                ButtonboxDeviceOptions.Add(device);
            }
        }
    }

    /// <summary>
    /// Reads the four selections into locals first, then adds each non-empty name missing from its
    /// list. For example, a stored wheel name that was not enumerated is appended to DeviceOptions.
    /// </summary>
    private void EnsureConfiguredDevicesInList()
    {
        string wheelDevice = SelectedWheelDevice;
        string buttonboxDevice = SelectedButtonboxDevice;
        string pedalsDevice = SelectedPedalsDevice;
        string shifterDevice = SelectedShifterDevice;

        if (!string.IsNullOrEmpty(wheelDevice) && !DeviceOptions.Contains(wheelDevice))
        {
            DeviceOptions.Add(wheelDevice);
        }

        // "keyboard" is skipped because EnsureDefaultOptions already places it. Any other button
        // box name is added to its own list, and also to DeviceOptions unless it is excluded from
        // those pickers.
        if (!string.IsNullOrEmpty(buttonboxDevice) && buttonboxDevice != "keyboard" && !ButtonboxDeviceOptions.Contains(buttonboxDevice))
        {
            if (!DirectInputHelper.IsExcludedFromWheelPedalsShifterSelectors(buttonboxDevice)
                && !DeviceOptions.Contains(buttonboxDevice))
            {
                DeviceOptions.Add(buttonboxDevice);
            }

            ButtonboxDeviceOptions.Add(buttonboxDevice);
        }

        if (!string.IsNullOrEmpty(pedalsDevice) && !DeviceOptions.Contains(pedalsDevice))
        {
            DeviceOptions.Add(pedalsDevice);
        }

        if (!string.IsNullOrEmpty(shifterDevice) && !DeviceOptions.Contains(shifterDevice))
        {
            DeviceOptions.Add(shifterDevice);
        }
    }

    /// <summary>
    /// Fills every bound property from config inside a try/finally, so _isLoading is cleared even
    /// if a read throws.
    /// </summary>
    private void LoadSettings()
    {
        _isLoading = true;
        try
        {
            SelectedWheelDevice = _configService.ReadDinputDeviceName("wheel");
            SelectedButtonboxDevice = _configService.ReadDinputDeviceName("buttonbox");
            SelectedPedalsDevice = _configService.ReadDinputDeviceName("pedals");
            // The shifter is read before the sequential flag. Its change handler may set
            // SequentialShifterEnabled to false, and the next line then replaces that with the
            // stored value.
            SelectedShifterDevice = _configService.ReadDinputDeviceName("shifter");
            SequentialShifterEnabled = _configService.ReadDinputSequentialShifter();
            DpadButton = _configService.ReadDinputDpadButton();
            // Set directly as well, because the shifter change handler runs only when the value
            // actually differs from the previous one.
            IsSequentialShifterCheckboxEnabled = !string.IsNullOrEmpty(SelectedShifterDevice);
            SelectedScanCard = _configService.ReadDinputButton("scanCard").ToString();
            SelectedTest = _configService.ReadDinputButton("test").ToString();
            SelectedService = _configService.ReadDinputButton("service").ToString();
            SelectedCoin = _configService.ReadDinputButton("coin").ToString();
            SelectedMenuUp = _configService.ReadDinputButton("up").ToString();
            SelectedMenuDown = _configService.ReadDinputButton("down").ToString();
            SelectedMenuLeft = _configService.ReadDinputButton("left").ToString();
            SelectedMenuRight = _configService.ReadDinputButton("right").ToString();
            SelectedStart = _configService.ReadDinputButton("start").ToString();
            SelectedViewChange = _configService.ReadDinputButton("viewChange").ToString();
            SelectedShiftUp = _configService.ReadDinputButton("shiftUp").ToString();
            SelectedShiftDown = _configService.ReadDinputButton("shiftDown").ToString();
            SelectedTimeUp = _configService.ReadDinputButton("timeup").ToString();
            SelectedGear1 = _configService.ReadDinputButton("gear1").ToString();
            SelectedGear2 = _configService.ReadDinputButton("gear2").ToString();
            SelectedGear3 = _configService.ReadDinputButton("gear3").ToString();
            SelectedGear4 = _configService.ReadDinputButton("gear4").ToString();
            SelectedGear5 = _configService.ReadDinputButton("gear5").ToString();
            SelectedGear6 = _configService.ReadDinputButton("gear6").ToString();
            // Stored codes such as "XH" become display names such as "X+", so they match entries
            // in AxisOptions.
            SelectedAccelAxis = ConfigToDisplayAxis(_configService.ReadDinputAxis("accel"));
            SelectedBrakeAxis = ConfigToDisplayAxis(_configService.ReadDinputAxis("brake"));
            ReverseAccelAxis = _configService.ReadDinputAxisReverse("accel");
            ReverseBrakeAxis = _configService.ReadDinputAxisReverse("brake");
            Accel90Optimize = _configService.ReadDinputAccel90Optimize();
            ConstantForceStrength = _configService.ReadDinputForceFeedback("constant");
            CenterSpringStrength = _configService.ReadDinputForceFeedback("centerSpring");
            DamperStrength = _configService.ReadDinputForceFeedback("damper");
            RumbleStrength = _configService.ReadDinputForceFeedback("rumble");
            RumbleDuration = _configService.ReadDinputForceFeedback("rumbleDuration");
            BaseDamperFraction = _configService.ReadDinputForceFeedback("baseDamper");
            Deadband = _configService.ReadDinputForceFeedback("deadband");
            // Recomputed here because the handlers of the loaded properties are not certain to
            // have run. A property whose value did not change raises no change handler.
            UpdateButtonMappingEnabledState(SelectedButtonboxDevice);
            UpdateShifterRelatedEnabledStates();
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Takes the button box name explicitly, so the handler can pass its new value. The derived
    /// properties are computed getters, which is why they need manual notifications.
    /// </summary>
    private void UpdateButtonMappingEnabledState(string buttonboxDevice)
    {
        IsButtonMappingEnabled = buttonboxDevice != "keyboard";
        UpdateShifterRelatedEnabledStates();
        OnPropertyChanged(nameof(IsDetectButtonEnabled));
        NotifyMenuDirectionMappingStateChanged();
    }

    private void NotifyMenuDirectionMappingStateChanged()
    {
        OnPropertyChanged(nameof(IsMenuDirectionMappingEnabled));
        OnPropertyChanged(nameof(IsDetectMenuDirectionButtonEnabled));
    }

    /// <summary>
    /// The rule as a table: sequential on with a shifter gives shift buttons only, a shifter
    /// without sequential gives gears only, and no shifter gives shift buttons only whatever the
    /// sequential flag says.
    /// </summary>
    private void UpdateShifterRelatedEnabledStates()
    {
        bool hasShifter = !string.IsNullOrEmpty(SelectedShifterDevice);

        if (SequentialShifterEnabled && hasShifter)
        {
            IsShiftUpDownEnabled = true;
            IsGearSelectionEnabled = false;
        }
        else if (hasShifter)
        {
            IsShiftUpDownEnabled = false;
            IsGearSelectionEnabled = true;
        }
        else
        {
            IsShiftUpDownEnabled = true;
            IsGearSelectionEnabled = false;
        }

        // The IsDetect... getters are derived, so they are notified here in addition to the
        // changes of their sources.
        OnPropertyChanged(nameof(IsDetectShiftButtonEnabled));
        OnPropertyChanged(nameof(IsDetectGearButtonEnabled));
    }

    /// <summary>
    /// Each reset assigns the default through the property. The generated change handler then saves
    /// it immediately, because _isLoading is false at that point.
    /// </summary>
    [RelayCommand]
    private void OnResetConstantForceStrength()
    {
        ConstantForceStrength = 5;
    }

    [RelayCommand]
    private void OnResetCenterSpringStrength()
    {
        CenterSpringStrength = 40;
    }

    [RelayCommand]
    private void OnResetDamperStrength()
    {
        DamperStrength = 100;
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

    [RelayCommand]
    private void OnResetBaseDamperFraction()
    {
        BaseDamperFraction = 20;
    }

    [RelayCommand]
    private void OnResetDeadband()
    {
        Deadband = 20;
    }

    [RelayCommand]
    private void OnOpenTesterWindow()
    {
        try
        {
            // Owned by the main window and kept topmost, so it stays in front while open.
            WheelTesterWindow testerWindow = new(_localizationService)
            {
                Owner = Application.Current.MainWindow,
                Topmost = true,
            };
            // ShowDialog blocks this command until the tester window closes.
            testerWindow.ShowDialog();
        }
        catch (Exception ex)
        {
            // Any failure while creating or showing the window is reported as a three-second error
            // snackbar instead of propagating.
            _snackbarService.Show(
                _localizationService.GetString("MessageError"),
                "Failed to open tester window: " + ex.Message,
                ControlAppearance.Danger,
                null,
                TimeSpan.FromSeconds(3));
        }
    }

    /// <summary>
    /// The parameter is the mapping name, such as "coin" or "gear3". Guards run first and stop
    /// without a message, or with a snackbar for a missing device, before any device is opened.
    /// </summary>
    [RelayCommand]
    private async Task DetectButton(object? parameter)
    {
        if (parameter is not string buttonName)
        {
            return;
        }

        // Blocks a button detection while a detection started by either command is still running.
        if (_isDetecting)
        {
            return;
        }

        // Menu directions cannot be detected while D-Pad mode is off, matching
        // IsDetectMenuDirectionButtonEnabled.
        if ((buttonName is "menuUp" or "menuDown" or "menuLeft" or "menuRight") && !DpadButton)
        {
            return;
        }

        // Gear buttons: require a device with gear buttons (shifter or wheel)
        if (buttonName.StartsWith("gear", StringComparison.Ordinal)
            && string.IsNullOrEmpty(SelectedShifterDevice)
            && string.IsNullOrEmpty(SelectedWheelDevice))
        {
            _snackbarService.Show(
                _localizationService.GetString("MessageError"),
                _localizationService.GetString("WheelDetectNoDevice"),
                ControlAppearance.Danger,
                null,
                TimeSpan.FromSeconds(3));
            return;
        }

        // Shift up/down buttons: require device based on sequential shifter mode
        if (buttonName is "shiftUp" or "shiftDown")
        {
            // This check can fail only when both shifter and wheel are empty. That same case is
            // caught by the generic check after GetDeviceForButton, which then shows the same
            // message.
            if (SequentialShifterEnabled && string.IsNullOrEmpty(SelectedShifterDevice) && string.IsNullOrEmpty(SelectedWheelDevice))
            {
                _snackbarService.Show(
                    _localizationService.GetString("MessageError"),
                    _localizationService.GetString("WheelDetectNoDevice"),
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(3));
                return;
            }
        }

        // For example, "coin" with no button box set falls back to the wheel, and "gear2" with no
        // shifter also falls back to the wheel.
        string deviceName = GetDeviceForButton(buttonName);
        if (string.IsNullOrEmpty(deviceName))
        {
            // The name comes back empty only when the wheel is also empty, because the wheel is
            // the fallback.
            if (string.IsNullOrEmpty(SelectedWheelDevice))
            {
                _snackbarService.Show(
                    _localizationService.GetString("MessageError"),
                    _localizationService.GetString("WheelDetectNoDevice"),
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(3));
            }
            return;
        }

        // Set before the try, so the finally is what restores both flags on every exit path,
        // including a failed connection.
        _isDetecting = true;
        IsDetectingEnabled = false;

        try
        {
            IntPtr windowHandle = GetWindowHandle();
            // Stored in the field rather than a local, because PollForButtonAsync reads it from
            // there.
            _detectionDeviceState = new DirectInputDeviceState();

            if (!_detectionDeviceState.Connect(deviceName, windowHandle))
            {
                _snackbarService.Show(
                    _localizationService.GetString("MessageError"),
                    _localizationService.GetString("WheelDetectConnectFailed"),
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(3));
                return;
            }

            // A baseline of which buttons are already held. It stays null when the first poll
            // fails, and then every pressed button counts as new.
            DeviceState? initialState = null;
            bool firstPollOk = _detectionDeviceState.Poll();
            if (firstPollOk)
            {
                initialState = _detectionDeviceState.GetState();
            }

            _detectionCancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = _detectionCancellationTokenSource.Token;

            // The true argument picks the "press a button" countdown text.
            Task<bool> countdownTask = CountdownAsync(5, cancellationToken, true);
            Task<bool> pollingTask = PollForButtonAsync(buttonName, initialState, cancellationToken);

            // Both tasks run concurrently on the UI thread through their awaits. WhenAny returns
            // whichever finishes first, the countdown after about five seconds.
            Task<bool> completedTask = await Task.WhenAny(countdownTask, pollingTask);
            // Cancels the task that lost the race. Its pending Task.Delay throws and it returns
            // false.
            _detectionCancellationTokenSource.Cancel();

            // A completed polling task has already stored the mapping and shown the success
            // message, so nothing is left to do.
            if (completedTask == pollingTask && await pollingTask)
            {
                return;
            }

            // The timeout message appears only when the countdown ran out. A polling task that
            // ends with false before that shows nothing.
            if (completedTask == countdownTask)
            {
                _snackbarService.Show(
                    _localizationService.GetString("MessageInfo"),
                    _localizationService.GetString("WheelDetectTimeout"),
                    ControlAppearance.Info,
                    null,
                    TimeSpan.FromSeconds(2));
            }
        }
        finally
        {
            // Releases the device and clears the field, which also ends any polling loop that is
            // still running at its next null check.
            _detectionDeviceState?.Dispose();
            _detectionDeviceState = null;
            _isDetecting = false;
            IsDetectingEnabled = true;
        }
    }

    /// <summary>
    /// Same flow as DetectButton, but the baseline is an average of several samples, and success is
    /// a large move on any axis rather than a newly pressed button.
    /// </summary>
    [RelayCommand]
    private async Task DetectAxis(object? parameter)
    {
        if (parameter is not string axisName)
        {
            return;
        }

        if (_isDetecting)
        {
            return;
        }

        // Always the pedals device, or the wheel when no pedals device is set.
        string deviceName = GetDeviceForAxis(axisName);
        if (string.IsNullOrEmpty(deviceName))
        {
            if (string.IsNullOrEmpty(SelectedWheelDevice))
            {
                _snackbarService.Show(
                    _localizationService.GetString("MessageError"),
                    _localizationService.GetString("WheelDetectNoDevice"),
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(3));
            }
            return;
        }

        _isDetecting = true;
        IsDetectingEnabled = false;

        try
        {
            IntPtr windowHandle = GetWindowHandle();
            _detectionDeviceState = new DirectInputDeviceState();

            if (!_detectionDeviceState.Connect(deviceName, windowHandle))
            {
                _snackbarService.Show(
                    _localizationService.GetString("MessageError"),
                    _localizationService.GetString("WheelDetectConnectFailed"),
                    ControlAppearance.Danger,
                    null,
                    TimeSpan.FromSeconds(3));
                return;
            }

            DeviceState? initialState = null;
            // The baseline is built only if the first poll succeeds. Otherwise initialState stays
            // null and PollForAxisAsync compares against 0.
            if (_detectionDeviceState.Poll())
            {
                // A short wait after connecting before the baseline samples are taken.
                await Task.Delay(100);
                // Three samples taken 50 ms apart are averaged. For example, X readings of 30000,
                // 30010 and 29990 sum to 90000, giving a baseline of 30000. A sample whose poll
                // fails adds nothing, and the sum is divided only by the samples that were read.
                int sampleCount = 3;
                int validSamples = 0;
                long sumX = 0, sumY = 0, sumZ = 0, sumRX = 0, sumRY = 0, sumRZ = 0, sumU = 0, sumV = 0;
                for (int i = 0; i < sampleCount; i++)
                {
                    if (_detectionDeviceState.Poll())
                    {
                        DeviceState? s = _detectionDeviceState.GetState();
                        if (s.HasValue)
                        {
                            sumX += s.Value.X;
                            sumY += s.Value.Y;
                            sumZ += s.Value.Z;
                            sumRX += s.Value.RX;
                            sumRY += s.Value.RY;
                            sumRZ += s.Value.RZ;
                            sumU += s.Value.Slider0;
                            sumV += s.Value.Slider1;
                            validSamples++;
                        }
                    }
                    if (i < sampleCount - 1)
                    {
                        await Task.Delay(50);
                    }
                }
                // Only the axis fields matter to PollForAxisAsync. POVs are zeroed and Buttons is
                // left null.
                int divisor = Math.Max(validSamples, 1);
                initialState = new DeviceState
                {
                    X = (int)(sumX / divisor),
                    Y = (int)(sumY / divisor),
                    Z = (int)(sumZ / divisor),
                    RX = (int)(sumRX / divisor),
                    RY = (int)(sumRY / divisor),
                    RZ = (int)(sumRZ / divisor),
                    Slider0 = (int)(sumU / divisor),
                    Slider1 = (int)(sumV / divisor),
                    POV0 = 0,
                    POV1 = 0,
                    POV2 = 0,
                    POV3 = 0,
                    Buttons = null
                };
            }

            _detectionCancellationTokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = _detectionCancellationTokenSource.Token;

            // The false argument picks the "press a pedal" countdown text.
            Task<bool> countdownTask = CountdownAsync(5, cancellationToken, false);
            Task<bool> pollingTask = PollForAxisAsync(axisName, initialState, cancellationToken);

            Task<bool> completedTask = await Task.WhenAny(countdownTask, pollingTask);
            _detectionCancellationTokenSource.Cancel();

            if (completedTask == pollingTask && await pollingTask)
            {
                return;
            }

            if (completedTask == countdownTask)
            {
                _snackbarService.Show(
                    _localizationService.GetString("MessageInfo"),
                    _localizationService.GetString("WheelDetectTimeout"),
                    ControlAppearance.Info,
                    null,
                    TimeSpan.FromSeconds(2));
            }
        }
        finally
        {
            // Unlike DetectButton, this also cancels and disposes the token source and clears the
            // field.
            _detectionCancellationTokenSource?.Cancel();
            _detectionCancellationTokenSource?.Dispose();
            _detectionCancellationTokenSource = null;
            _detectionDeviceState?.Dispose();
            _detectionDeviceState = null;
            _isDetecting = false;
            IsDetectingEnabled = true;
        }
    }

    /// <summary>
    /// Shows one snackbar per remaining second, counting down from seconds to 1, each visible for
    /// one second. Returns true only if the full time elapsed, and false as soon as cancellation is
    /// seen.
    /// </summary>
    private async Task<bool> CountdownAsync(int seconds, CancellationToken cancellationToken, bool isButton)
    {
        for (int i = seconds; i > 0; i--)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return false;
            }

            // The localized template is formatted with the remaining count i, so with seconds = 5
            // the numbers shown are 5, 4, 3, 2 and 1.
            string message = isButton
                ? string.Format(_localizationService.GetString("WheelDetectPressButton"), i)
                : string.Format(_localizationService.GetString("WheelDetectPressPedal"), i);

            _snackbarService.Show(
                _localizationService.GetString("MessageInfo"),
                message,
                ControlAppearance.Info,
                null,
                TimeSpan.FromSeconds(1));

            try
            {
                // Passing the token makes a cancel end the wait at once instead of after up to a
                // second.
                await Task.Delay(1000, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Polls every 50 ms and looks for the first button that is pressed now but was not pressed in
    /// the baseline. That mapping is stored and the method returns true.
    /// </summary>
    private async Task<bool> PollForButtonAsync(string buttonName, DeviceState? initialState, CancellationToken cancellationToken)
    {
        // The loop ends when the token is cancelled, or when the delay below throws on
        // cancellation.
        while (!cancellationToken.IsCancellationRequested)
        {
            // The device has been disposed by the caller's finally, so there is nothing left to
            // read.
            if (_detectionDeviceState is null)
            {
                return false;
            }

            if (_detectionDeviceState.Poll())
            {
                DeviceState? currentState = _detectionDeviceState.GetState();

                if (currentState.HasValue && currentState.Value.Buttons != null)
                {
                    for (int i = 0; i < currentState.Value.Buttons.Length; i++)
                    {
                        // Any gap in the baseline counts as not pressed: no baseline at all, no
                        // button array, or an index past its end. Only a transition from up to
                        // down is accepted, so a button held since the start is ignored.
                        bool wasPressed = initialState.HasValue && initialState.Value.Buttons is not null && i < initialState.Value.Buttons.Length && initialState.Value.Buttons[i];
                        bool isPressed = currentState.Value.Buttons[i];

                        if (isPressed && !wasPressed)
                        {
                            // DirectInput API returns 0-indexed button numbers
                            string buttonValue = (i + 1).ToString();
                            // Index i is zero-based, so index 0 is stored as "1". For example, the
                            // third button, index 2, becomes "3".
                            SetButtonValue(buttonName, buttonValue);
                            _snackbarService.Show(
                                _localizationService.GetString("MessageSuccess"),
                                string.Format(_localizationService.GetString("WheelDetectButtonDetected"), buttonValue),
                                ControlAppearance.Success,
                                null,
                                TimeSpan.FromSeconds(2));
                            // Only the lowest-numbered new button is taken when several go down in
                            // the same poll.
                            return true;
                        }
                    }
                }
            }

            try
            {
                // Polls every 50 ms. Cancellation while waiting ends the loop with false.
                await Task.Delay(50, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>
    /// Polls every 50 ms and reports the first axis that has moved more than 20000 from the
    /// baseline, checked in the order X, Y, Z, RX, RY, RZ, U, V.
    /// </summary>
    private async Task<bool> PollForAxisAsync(string axisName, DeviceState? initialState, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            if (_detectionDeviceState is null)
            {
                return false;
            }

            if (_detectionDeviceState.Poll())
            {
                DeviceState? currentState = _detectionDeviceState.GetState();

                if (currentState.HasValue)
                {
                    // Each tuple holds the display name, the current value and the baseline value.
                    // U and V read Slider0 and Slider1. A missing baseline uses 0 for every axis,
                    // so an axis already resting beyond ±20000 is detected at once.
                    var axes = new[]
                    {
                        ("X", currentState.Value.X, initialState?.X ?? 0),
                        ("Y", currentState.Value.Y, initialState?.Y ?? 0),
                        ("Z", currentState.Value.Z, initialState?.Z ?? 0),
                        ("RX", currentState.Value.RX, initialState?.RX ?? 0),
                        ("RY", currentState.Value.RY, initialState?.RY ?? 0),
                        ("RZ", currentState.Value.RZ, initialState?.RZ ?? 0),
                        ("U", currentState.Value.Slider0, initialState?.Slider0 ?? 0),
                        ("V", currentState.Value.Slider1, initialState?.Slider1 ?? 0),
                    };

                    foreach (var (axisNameDetected, current, initial) in axes)
                    {
                        // The difference is signed, so its sign gives the direction. For example,
                        // a baseline of 32000 and a current value of 2000 give -30000.
                        int diff = current - initial;
                        if (Math.Abs(diff) > 20000)
                        {
                            // A move toward lower values marks the axis as reversed. In the
                            // example, -30000 gives reverse = true.
                            bool reverse = diff < 0;
                            // Stores the plain axis name such as "Y". Detection never yields the
                            // +/- half-axis names.
                            SetAxisValue(axisName, axisNameDetected, reverse);
                            _snackbarService.Show(
                                _localizationService.GetString("MessageSuccess"),
                                string.Format(_localizationService.GetString("WheelDetectAxisDetected"), axisNameDetected),
                                ControlAppearance.Success,
                                null,
                                TimeSpan.FromSeconds(2));
                            return true;
                        }
                    }
                }
            }

            try
            {
                await Task.Delay(50, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return false;
            }
        }

        return false;
    }

    private string GetDeviceForButton(string buttonName)
    {
        // For shift buttons, use shifter device if sequential shifter is enabled, otherwise use wheel
        // For gear buttons, use shifter device
        // For other buttons, use buttonbox device, or base device if not set
        string device = buttonName switch
        {
            "scanCard" or "test" or "service" or "coin" or "start" or "viewChange" or "timeUp"
                or "menuUp" or "menuDown" or "menuLeft" or "menuRight" => SelectedButtonboxDevice,
            "shiftUp" or "shiftDown" => SequentialShifterEnabled && !string.IsNullOrEmpty(SelectedShifterDevice)
                ? SelectedShifterDevice
                : SelectedWheelDevice,
            "gear1" or "gear2" or "gear3" or "gear4" or "gear5" or "gear6" => SelectedShifterDevice,
            _ => SelectedButtonboxDevice
        };

        // Every mapping that resolves to an empty device falls back to the wheel, so an empty
        // result means the wheel is empty too.
        if (string.IsNullOrEmpty(device))
        {
            device = SelectedWheelDevice;
        }

        return device;
    }

    /// <summary>
    /// Answers the same device-availability questions that DetectButton checks before resolving a
    /// device, but returns a bool and shows no message.
    /// </summary>
    private bool CanDetectButton(string buttonName)
    {
        // Gear buttons require a device with gear buttons (shifter or wheel)
        if (buttonName.StartsWith("gear", StringComparison.Ordinal)
            && string.IsNullOrEmpty(SelectedShifterDevice)
            && string.IsNullOrEmpty(SelectedWheelDevice))
        {
            return false;
        }

        // Shift buttons require a device based on sequential shifter mode
        if (buttonName is "shiftUp" or "shiftDown")
        {
            if (SequentialShifterEnabled && string.IsNullOrEmpty(SelectedShifterDevice) && string.IsNullOrEmpty(SelectedWheelDevice))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Both arms of the switch return the pedals device, so accel and brake always read the same
    /// device.
    /// </summary>
    private string GetDeviceForAxis(string axisName)
    {
        // For all axes, use pedals device
        string device = axisName switch
        {
            "accel" or "brake" => SelectedPedalsDevice,
            _ => SelectedPedalsDevice
        };

        // The wheel stands in when no pedals device is set.
        if (string.IsNullOrEmpty(device))
        {
            device = SelectedWheelDevice;
        }

        return device;
    }

    /// <summary>
    /// Updates the bound property and saves it under the stored key. _isLoading keeps the
    /// property's own change handler from saving it a second time.
    /// </summary>
    private void SetButtonValue(string buttonName, string value)
    {
        _isLoading = true;
        try
        {
            // Most names are stored under the same key. Menu directions drop the "menu" prefix,
            // and "timeUp" is stored as "timeup".
            string saveAs = buttonName;
            switch (buttonName)
            {
                case "scanCard":
                    SelectedScanCard = value;
                    break;
                case "test":
                    SelectedTest = value;
                    break;
                case "service":
                    SelectedService = value;
                    break;
                case "coin":
                    SelectedCoin = value;
                    break;
                case "menuUp":
                    SelectedMenuUp = value;
                    saveAs = "up";
                    break;
                case "menuDown":
                    SelectedMenuDown = value;
                    saveAs = "down";
                    break;
                case "menuLeft":
                    SelectedMenuLeft = value;
                    saveAs = "left";
                    break;
                case "menuRight":
                    SelectedMenuRight = value;
                    saveAs = "right";
                    break;
                case "start":
                    SelectedStart = value;
                    break;
                case "viewChange":
                    SelectedViewChange = value;
                    break;
                case "timeUp":
                    SelectedTimeUp = value;
                    saveAs = "timeup";
                    break;
                case "shiftUp":
                    SelectedShiftUp = value;
                    break;
                case "shiftDown":
                    SelectedShiftDown = value;
                    break;
                case "gear1":
                    SelectedGear1 = value;
                    break;
                case "gear2":
                    SelectedGear2 = value;
                    break;
                case "gear3":
                    SelectedGear3 = value;
                    break;
                case "gear4":
                    SelectedGear4 = value;
                    break;
                case "gear5":
                    SelectedGear5 = value;
                    break;
                case "gear6":
                    SelectedGear6 = value;
                    break;
            }

            // Values from detection are always digit strings, so the parse only fails for
            // unexpected input. In that case nothing is saved.
            if (int.TryParse(value, out int buttonNumber))
            {
                // Same rule as the menu-direction change handlers: directions are written only
                // while D-Pad mode is on.
                bool skipSave = saveAs is "up" or "down" or "left" or "right" && !DpadButton;
                if (!skipSave)
                {
                    _configService.SaveDinputButton(saveAs, buttonNumber);
                }
            }
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Converts config axis value to display name (e.g., "XH" -> "X+")
    /// </summary>
    private static string ConfigToDisplayAxis(string configValue)
    {
        // Values without an entry in the map, such as "RX", "U" or an empty string, come back
        // unchanged.
        return ConfigToDisplayAxisMap.TryGetValue(configValue, out string? displayValue) ? displayValue : configValue;
    }

    /// <summary>
    /// Converts display name to config axis value (e.g., "X+" -> "XH")
    /// </summary>
    private static string DisplayToConfigAxis(string displayValue)
    {
        // Plain axis names, such as "Z" or "RY", are stored unchanged.
        return DisplayToConfigAxisMap.TryGetValue(displayValue, out string? configValue) ? configValue : displayValue;
    }

    /// <summary>
    /// Sets the axis and its reverse flag together, then saves both. The reverse flag changes
    /// with _isLoading set, so its handler does not save it a second time.
    /// </summary>
    private void SetAxisValue(string axisName, string value, bool reverse = false)
    {
        _isLoading = true;
        try
        {
            switch (axisName)
            {
                case "accel":
                    SelectedAccelAxis = value;
                    ReverseAccelAxis = reverse;
                    _configService.SaveDinputAxisReverse("accel", reverse);
                    break;
                case "brake":
                    SelectedBrakeAxis = value;
                    ReverseBrakeAxis = reverse;
                    _configService.SaveDinputAxisReverse("brake", reverse);
                    break;
            }
            // Convert display name to config format (e.g., "X+" -> "XH", "X-" -> "XL")
            string configValue = DisplayToConfigAxis(value);
            // An axisName other than "accel" or "brake" changes no property but is still saved
            // under that name.
            _configService.SaveDinputAxis(axisName, configValue);
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Looks for a window handle for Connect in three places: the process main window handle, then
    /// the WPF main window, then the first open WPF window. The result is IntPtr.Zero if all three
    /// fail.
    /// </summary>
    private IntPtr GetWindowHandle()
    {
        IntPtr handle = Process.GetCurrentProcess().MainWindowHandle;

        if (handle == IntPtr.Zero && Application.Current.MainWindow is not null)
        {
            handle = new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle;
        }

        if (handle == IntPtr.Zero)
        {
            var window = Application.Current.Windows.OfType<System.Windows.Window>().FirstOrDefault();
            if (window is not null)
            {
                handle = new System.Windows.Interop.WindowInteropHelper(window).Handle;
            }
        }

        return handle;
    }

    /// <summary>
    /// Rebuilds the device lists each time any of the four pickers opens.
    /// </summary>
    private void ComboBox_DropDownOpened(object sender, EventArgs e)
    {
        RefreshDeviceOptions();
    }

    /// <summary>
    /// Only X, Y and Z have half-axis forms. For example, "Y-" is stored as "YL".
    /// </summary>
    private static readonly Dictionary<string, string> DisplayToConfigAxisMap = new Dictionary<string, string>
    {
        { "X+", "XH" },
        { "X-", "XL" },
        { "Y+", "YH" },
        { "Y-", "YL" },
        { "Z+", "ZH" },
        { "Z-", "ZL" },
    };

    /// <summary>
    /// The exact inverse of DisplayToConfigAxisMap. The two must be kept in step, or a saved value
    /// would load back as a different name.
    /// </summary>
    private static readonly Dictionary<string, string> ConfigToDisplayAxisMap = new Dictionary<string, string>
    {
        { "XH", "X+" },
        { "XL", "X-" },
        { "YH", "Y+" },
        { "YL", "Y-" },
        { "ZH", "Z+" },
        { "ZL", "Z-" },
    };

    /// <summary>
    /// Saves the new wheel first. A pedals or button box selection with the same non-empty name is
    /// then cleared and saved as empty, and one combined or single message explains what happened.
    /// </summary>
    partial void OnSelectedWheelDeviceChanged(string value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputDeviceName("wheel", value ?? string.Empty);

            // Check if base is same as pedals or buttonbox
            bool sameAsPedals = !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(SelectedPedalsDevice) && value == SelectedPedalsDevice;
            // An empty wheel never conflicts with anything, because the empty value means none.
            bool sameAsButtons = !string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(SelectedButtonboxDevice) && value == SelectedButtonboxDevice;

            if (sameAsPedals)
            {
                // _isLoading is raised around the clear, so the pedals handler neither saves the
                // value nor runs its own conflict check. The empty value is then saved explicitly.
                _isLoading = true;
                SelectedPedalsDevice = string.Empty;
                _configService.SaveDinputDeviceName("pedals", string.Empty);
                _isLoading = false;
            }

            if (sameAsButtons)
            {
                _isLoading = true;
                SelectedButtonboxDevice = string.Empty;
                _configService.SaveDinputDeviceName("buttonbox", string.Empty);
                _isLoading = false;
            }

            // Both matches are reported in one snackbar instead of two.
            if (sameAsPedals && sameAsButtons)
            {
                _snackbarService.Show(
                    _localizationService.GetString("MessageInfo"),
                    _localizationService.GetString("WheelMessageBaseSameAsPedalsAndButtons"),
                    ControlAppearance.Info,
                    null,
                    TimeSpan.FromSeconds(3));
            }
            else if (sameAsPedals)
            {
                _snackbarService.Show(
                    _localizationService.GetString("MessageInfo"),
                    _localizationService.GetString("WheelMessageBaseSameAsPedals"),
                    ControlAppearance.Info,
                    null,
                    TimeSpan.FromSeconds(2));
            }
            else if (sameAsButtons)
            {
                _snackbarService.Show(
                    _localizationService.GetString("MessageInfo"),
                    _localizationService.GetString("WheelMessageBaseSameAsButtons"),
                    ControlAppearance.Info,
                    null,
                    TimeSpan.FromSeconds(2));
            }
        }
    }

    /// <summary>
    /// Rejects a button box equal to the wheel by resetting it to empty and showing a message.
    /// Otherwise it updates the mapping controls and then saves the value. "keyboard" is never
    /// treated as a conflict.
    /// </summary>
    partial void OnSelectedButtonboxDeviceChanged(string value)
    {
        if (!_isLoading)
        {
            // Check if buttonbox is same as wheel (not allowed)
            if (!string.IsNullOrEmpty(value) && value != "keyboard" && !string.IsNullOrEmpty(SelectedWheelDevice) && value == SelectedWheelDevice)
            {
                // The reset to empty reenters this handler. _isLoading makes that nested call do
                // nothing, and the empty value is saved directly.
                _isLoading = true;
                SelectedButtonboxDevice = string.Empty;
                _configService.SaveDinputDeviceName("buttonbox", string.Empty);
                _isLoading = false;
                _snackbarService.Show(
                    _localizationService.GetString("MessageInfo"),
                    _localizationService.GetString("WheelMessageBaseSameAsButtons"),
                    ControlAppearance.Info,
                    null,
                    TimeSpan.FromSeconds(2));
                return;
            }

            // Runs before the save, so switching to "keyboard" disables the button mapping
            // controls immediately.
            UpdateButtonMappingEnabledState(value ?? string.Empty);
            _configService.SaveDinputDeviceName("buttonbox", value ?? string.Empty);
        }
    }

    /// <summary>
    /// Same conflict rule as the button box: pedals equal to the wheel are reset to empty and saved
    /// as empty, and any other value is saved as chosen.
    /// </summary>
    partial void OnSelectedPedalsDeviceChanged(string value)
    {
        if (!_isLoading)
        {
            // Check if pedals is same as wheel (not allowed)
            if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(SelectedWheelDevice) && value == SelectedWheelDevice)
            {
                _isLoading = true;
                SelectedPedalsDevice = string.Empty;
                _configService.SaveDinputDeviceName("pedals", string.Empty);
                _isLoading = false;
                _snackbarService.Show(
                    _localizationService.GetString("MessageInfo"),
                    _localizationService.GetString("WheelMessageBaseSameAsPedals"),
                    ControlAppearance.Info,
                    null,
                    TimeSpan.FromSeconds(2));
                return;
            }

            _configService.SaveDinputDeviceName("pedals", value ?? string.Empty);
        }
    }

    /// <summary>
    /// Unlike the save, the enablement updates below run during loading too, so the checkbox and
    /// the shift/gear modes always follow the current shifter.
    /// </summary>
    partial void OnSelectedShifterDeviceChanged(string value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputDeviceName("shifter", value ?? string.Empty);
        }

        // Control SequentialShifterEnabled checkbox state
        IsSequentialShifterCheckboxEnabled = !string.IsNullOrEmpty(value);
        // Clearing the shifter also turns sequential mode off. Outside loading, that change is
        // saved by OnSequentialShifterEnabledChanged.
        if (string.IsNullOrEmpty(value))
        {
            SequentialShifterEnabled = false;
        }

        UpdateShifterRelatedEnabledStates();
    }

    /// <summary>
    /// Saves outside loading, and always recomputes which of shift buttons or gears are mappable.
    /// </summary>
    partial void OnSequentialShifterEnabledChanged(bool value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputSequentialShifter(value);
        }

        UpdateShifterRelatedEnabledStates();
    }

    /// <summary>
    /// The derived IsDetect... getters cannot raise change notifications by themselves, so each
    /// source property re-raises the ones it feeds.
    /// </summary>
    partial void OnIsShiftUpDownEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDetectShiftButtonEnabled));
    }

    partial void OnIsGearSelectionEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDetectGearButtonEnabled));
    }

    partial void OnIsButtonMappingEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDetectButtonEnabled));
        NotifyMenuDirectionMappingStateChanged();
    }

    /// <summary>
    /// Every detect button depends on this flag, so all five derived properties are refreshed when
    /// a detection starts or ends.
    /// </summary>
    partial void OnIsDetectingEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(IsDetectButtonEnabled));
        OnPropertyChanged(nameof(IsDetectShiftButtonEnabled));
        OnPropertyChanged(nameof(IsDetectGearButtonEnabled));
        OnPropertyChanged(nameof(IsDetectAxisEnabled));
        OnPropertyChanged(nameof(IsDetectMenuDirectionButtonEnabled));
    }

    /// <summary>
    /// The menu-direction mappings depend on this flag, so their enabled state is refreshed even
    /// during loading.
    /// </summary>
    partial void OnDpadButtonChanged(bool value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputDpadButton(value);
        }

        NotifyMenuDirectionMappingStateChanged();
    }

    /// <summary>
    /// Each button handler saves only outside loading and only when the text parses as an integer.
    /// For example, "7" saves 7 under the key shown.
    /// </summary>
    partial void OnSelectedScanCardChanged(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("scanCard", n); }
    partial void OnSelectedTestChanged(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("test", n); }
    partial void OnSelectedServiceChanged(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("service", n); }
    partial void OnSelectedCoinChanged(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("coin", n); }
    /// <summary>
    /// Menu directions also require D-Pad mode, so a value picked while D-Pad mode is off is kept
    /// in the page but never stored.
    /// </summary>
    partial void OnSelectedMenuUpChanged(string value) { if (!_isLoading && DpadButton && int.TryParse(value, out var n)) _configService.SaveDinputButton("up", n); }
    partial void OnSelectedMenuDownChanged(string value) { if (!_isLoading && DpadButton && int.TryParse(value, out var n)) _configService.SaveDinputButton("down", n); }
    partial void OnSelectedMenuLeftChanged(string value) { if (!_isLoading && DpadButton && int.TryParse(value, out var n)) _configService.SaveDinputButton("left", n); }
    partial void OnSelectedMenuRightChanged(string value) { if (!_isLoading && DpadButton && int.TryParse(value, out var n)) _configService.SaveDinputButton("right", n); }
    partial void OnSelectedStartChanged(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("start", n); }
    partial void OnSelectedViewChangeChanged(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("viewChange", n); }
    partial void OnSelectedShiftUpChanged(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("shiftUp", n); }
    partial void OnSelectedShiftDownChanged(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("shiftDown", n); }
    partial void OnSelectedTimeUpChanged(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("timeup", n); }
    partial void OnSelectedGear1Changed(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("gear1", n); }
    partial void OnSelectedGear2Changed(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("gear2", n); }
    partial void OnSelectedGear3Changed(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("gear3", n); }
    partial void OnSelectedGear4Changed(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("gear4", n); }
    partial void OnSelectedGear5Changed(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("gear5", n); }
    partial void OnSelectedGear6Changed(string value) { if (!_isLoading && int.TryParse(value, out var n)) _configService.SaveDinputButton("gear6", n); }

    /// <summary>
    /// Display names are converted before saving, so "X+" is stored as "XH".
    /// </summary>
    partial void OnSelectedAccelAxisChanged(string value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputAxis("accel", DisplayToConfigAxis(value));
        }
    }

    partial void OnSelectedBrakeAxisChanged(string value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputAxis("brake", DisplayToConfigAxis(value));
        }
    }

    /// <summary>
    /// The reverse flags are saved as booleans, and only outside loading.
    /// </summary>
    partial void OnReverseAccelAxisChanged(bool value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputAxisReverse("accel", value);
        }
    }

    partial void OnReverseBrakeAxisChanged(bool value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputAxisReverse("brake", value);
        }
    }

    partial void OnAccel90OptimizeChanged(bool value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputAccel90Optimize(value);
        }
    }

    /// <summary>
    /// Each force-feedback value is saved immediately on every change under its own key, whether it
    /// comes from the slider or a Reset... command.
    /// </summary>
    partial void OnConstantForceStrengthChanged(int value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputForceFeedback("constant", value);
        }
    }

    partial void OnCenterSpringStrengthChanged(int value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputForceFeedback("centerSpring", value);
        }
    }

    partial void OnDamperStrengthChanged(int value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputForceFeedback("damper", value);
        }
    }

    partial void OnRumbleStrengthChanged(int value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputForceFeedback("rumble", value);
        }
    }

    partial void OnRumbleDurationChanged(int value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputForceFeedback("rumbleDuration", value);
        }
    }

    partial void OnBaseDamperFractionChanged(int value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputForceFeedback("baseDamper", value);
        }
    }

    partial void OnDeadbandChanged(int value)
    {
        if (!_isLoading)
        {
            _configService.SaveDinputForceFeedback("deadband", value);
        }
    }
}
