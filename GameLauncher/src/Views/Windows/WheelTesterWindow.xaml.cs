/*
 * Lists DirectInput game controllers, keeps one connected and shows its live axis, POV and button
 * values as text, with the window acting as its own binding source. The device list is built
 * first, and any change of the selected name goes through ConnectDevice, which always disposes the
 * previous device state before making a new one. A 50 ms DispatcherTimer then reads that shared
 * _deviceState on the UI thread and rewrites AxisInfo and ButtonInfo. A null _deviceState is the
 * single signal for "nothing connected", so polling, connect failures and selection changes all
 * agree on it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Helpers;
using GameLauncher.Services;
using Wpf.Ui.Controls;
using DirectInputHelper = GameLauncher.Helpers.DirectInputHelper;

namespace GameLauncher.Views.Windows
{
    /// <summary>
    /// Wheel Tester window
    /// </summary>
    [INotifyPropertyChanged]
    public partial class WheelTesterWindow : FluentWindow
    {
        private readonly LocalizationService _localizationService;
        private DispatcherTimer? _pollTimer;
        /// <summary>
        /// Null whenever no connection is open; ConnectDevice resets it to null on every failure
        /// path so PollDevice never reads a half-connected device.
        /// </summary>
        private DirectInputDeviceState? _deviceState;

        [ObservableProperty]
        private ObservableCollection<string> _deviceOptions = new();

        [ObservableProperty]
        private string _selectedDevice = string.Empty;

        [ObservableProperty]
        private string _statusText = string.Empty;

        [ObservableProperty]
        private Brush _statusColor = Brushes.Gray;

        [ObservableProperty]
        private string _axisInfo = string.Empty;

        [ObservableProperty]
        private string _buttonInfo = string.Empty;

        /// <summary>
        /// Holds the last name handled by OnSelectedDeviceChanged, so assigning the same name again
        /// does not reconnect.
        /// </summary>
        private string _lastSelectedDevice = string.Empty;

        /// <summary>
        /// RefreshDeviceOptions may set SelectedDevice to the first listed device, which fires
        /// OnSelectedDeviceChanged and connects before polling starts.
        /// </summary>
        public WheelTesterWindow(LocalizationService localizationService)
        {
            _localizationService = localizationService;

            // Set DataContext
            DataContext = this;

            // Initialize components
            InitializeComponent();

            // Subscribe to language changes
            _localizationService.LanguageChanged += OnLanguageChanged;

            // Initialize devices
            RefreshDeviceOptions();

            // Start polling timer
            StartPolling();

            // Stop polling, release the device and leave the language event when the window closes
            Closed += (s, e) =>
            {
                _localizationService.LanguageChanged -= OnLanguageChanged;
                _pollTimer?.Stop();
                _deviceState?.Dispose();
                _deviceState = null;
            };
        }

        /// <summary>
        /// Only the title is re-read; status text already shown stays in the old language until the
        /// next connect or error rewrites it.
        /// </summary>
        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            Title = _localizationService.GetString("WheelTesterTitle");
        }

        [RelayCommand]
        private void RefreshDevices()
        {
            // RefreshDeviceOptions reconnects only if the selected name changed, so the explicit
            // ConnectDevice gives the same name a fresh connection too.
            RefreshDeviceOptions();
            ConnectDevice();
        }

        /// <summary>
        /// The toolkit calls this hook after the SelectedDevice setter stores a new value.
        /// </summary>
        partial void OnSelectedDeviceChanged(string value)
        {
            if (value != _lastSelectedDevice)
            {
                _lastSelectedDevice = value;
                ConnectDevice();
            }
        }

        /// <summary>
        /// Result is reported only through StatusText and StatusColor: gray for no selection, green
        /// on success, red on failure or exception.
        /// </summary>
        private void ConnectDevice()
        {
            _deviceState?.Dispose();
            _deviceState = null;

            if (string.IsNullOrEmpty(SelectedDevice))
            {
                AxisInfo = string.Empty;
                ButtonInfo = string.Empty;
                StatusText = _localizationService.GetString("WheelTesterNoDeviceSelected");
                StatusColor = Brushes.Gray;
                return;
            }

            try
            {
                // Create and initialize device state
                _deviceState = new DirectInputDeviceState();

                // Get window handle
                IntPtr windowHandle = IntPtr.Zero;
                // Handle search falls back in order: process main window, then
                // Application.MainWindow, then the first open WPF window; if all are zero, Zero is
                // still passed to Connect.
                System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
                windowHandle = currentProcess.MainWindowHandle;
                if (windowHandle == IntPtr.Zero && Application.Current.MainWindow != null)
                {
                    windowHandle = new System.Windows.Interop.WindowInteropHelper(Application.Current.MainWindow).Handle;
                }
                if (windowHandle == IntPtr.Zero)
                {
                    Window? wpfWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault();
                    if (wpfWindow != null)
                    {
                        windowHandle = new System.Windows.Interop.WindowInteropHelper(wpfWindow).Handle;
                    }
                }

                // On false, the state is disposed and nulled so PollDevice skips it until the next
                // connect.
                if (_deviceState.Connect(SelectedDevice, windowHandle))
                {
                    StatusText = string.Format(_localizationService.GetString("WheelTesterConnected"), SelectedDevice);
                    StatusColor = Brushes.Green;
                }
                else
                {
                    StatusText = string.Format(_localizationService.GetString("WheelTesterFailedToConnect"), SelectedDevice);
                    StatusColor = Brushes.Red;
                    _deviceState?.Dispose();
                    _deviceState = null;
                }
            }
            catch (Exception ex)
            {
                // Covers exceptions from creating the state or connecting; the message is
                // formatted into the localized template.
                StatusText = string.Format(_localizationService.GetString("WheelTesterErrorConnecting"), ex.Message);
                StatusColor = Brushes.Red;
                _deviceState?.Dispose();
                _deviceState = null;
            }
        }

        private void RefreshDeviceOptions()
        {
            try
            {
                // The selection is saved before the list is rebuilt so it can be restored
                // afterwards.
                String currentSelection = SelectedDevice;

                DeviceOptions.Clear();
                // The empty first entry stands for "no device", so index 1 is always the first
                // real device when Count > 1.
                DeviceOptions.Add("");

                List<string> devices = DirectInputHelper.EnumerateDevices();
                foreach (string device in devices)
                {
                    // Skips blank names, names excluded by the helper and duplicates, so each
                    // device appears once.
                    if (!string.IsNullOrWhiteSpace(device) && !DirectInputHelper.IsExcludedFromWheelPedalsShifterSelectors(device))
                    {
                        if (!DeviceOptions.Contains(device))
                        {
                            DeviceOptions.Add(device);
                        }
                    }
                }

                // Example: previous selection "A" still present keeps "A"; if it is gone and the
                // list is ["", "B", "C"], "B" is chosen; with only "" the selection is left
                // unchanged.
                if (!string.IsNullOrEmpty(currentSelection) && DeviceOptions.Contains(currentSelection))
                {
                    SelectedDevice = currentSelection;
                }
                else if (DeviceOptions.Count > 1)
                {
                    SelectedDevice = DeviceOptions[1];
                }
            }
            catch (Exception ex)
            {
                StatusText = string.Format(_localizationService.GetString("WheelTesterErrorRefreshing"), ex.Message);
                StatusColor = Brushes.Red;
            }
        }

        /// <summary>
        /// 50 ms gives 20 ticks per second; DispatcherTimer raises Tick on the UI thread, so
        /// PollDevice can set bound properties directly.
        /// </summary>
        private void StartPolling()
        {
            _pollTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50) // Poll at 20Hz
            };
            _pollTimer.Tick += (s, e) => PollDevice();
            _pollTimer.Start();
        }

        private void PollDevice()
        {
            // With a selection but no state (failed connect), the last shown values and red status
            // are kept untouched.
            if (_deviceState == null || string.IsNullOrEmpty(SelectedDevice))
            {
                // Clear axis info if no device
                if (string.IsNullOrEmpty(SelectedDevice))
                {
                    AxisInfo = string.Empty;
                    ButtonInfo = string.Empty;
                }
                return;
            }

            try
            {
                // A false Poll skips this tick and leaves the previous text on screen.
                if (_deviceState != null && _deviceState.Poll())
                {
                    var state = _deviceState.GetState();
                    if (state.HasValue)
                    {
                        UpdateAxisInfo(state.Value);
                        UpdateButtonInfo(state.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                // The state is kept, so the next tick tries again and rewrites this status while
                // the error persists.
                StatusText = string.Format(_localizationService.GetString("WheelTesterErrorPolling"), ex.Message);
                StatusColor = Brushes.Red;
            }
        }

        private void UpdateAxisInfo(DeviceState state)
        {
            var sb = new StringBuilder();
            // Each line is value, tab, label; the sliders are labelled U and V.
            sb.AppendLine($"{state.X}\tX");
            sb.AppendLine($"{state.Y}\tY");
            sb.AppendLine($"{state.Z}\tZ");
            sb.AppendLine($"{state.RX}\tRX");
            sb.AppendLine($"{state.RY}\tRY");
            sb.AppendLine($"{state.RZ}\tRZ");
            sb.AppendLine($"{state.Slider0}\tU");
            sb.AppendLine($"{state.Slider1}\tV");

            // A POV of -1 (centered) is shown as 0; otherwise hundredths of a degree become whole
            // degrees, e.g. 9000 → 90 and 27000 → 270, so centered and 0° look the same.
            int pov0Display = state.POV0 != -1 ? state.POV0 / 100 : 0;
            int pov1Display = state.POV1 != -1 ? state.POV1 / 100 : 0;
            int pov2Display = state.POV2 != -1 ? state.POV2 / 100 : 0;
            int pov3Display = state.POV3 != -1 ? state.POV3 / 100 : 0;

            sb.AppendLine($"{pov0Display}\tPOV0");
            sb.AppendLine($"{pov1Display}\tPOV1");
            sb.AppendLine($"{pov2Display}\tPOV2");
            sb.AppendLine($"{pov3Display}\tPOV3");

            AxisInfo = sb.ToString();
        }

        /// <summary>
        /// Lists at most 128 buttons with 1-based labels, e.g. a pressed Buttons[0] gives "Button
        /// #1:\t1"; null Buttons yields empty text.
        /// </summary>
        private void UpdateButtonInfo(DeviceState state)
        {
            var sb = new StringBuilder();
            if (state.Buttons != null)
            {
                int maxButtons = Math.Min(state.Buttons.Length, 128);
                for (int i = 0; i < maxButtons; i++)
                {
                    int value = state.Buttons[i] ? 1 : 0;
                    sb.AppendLine($"Button #{i + 1}:\t{value}");
                }
            }
            ButtonInfo = sb.ToString();
        }

        ~WheelTesterWindow()
        {
            // Dispose device state
            _deviceState?.Dispose();
        }
    }
}
