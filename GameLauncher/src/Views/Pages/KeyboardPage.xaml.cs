/*
 * Lets the player assign keyboard keys to game actions and edit input-smoothing options, reading
 * and writing every value through ConfigService. Navigating to the page loads all settings into
 * bindable properties, and each stored key code is turned into readable text. Clicking a key's
 * button starts a capture mode, and the next allowed key press is saved as a hex virtual-key
 * string and shown on the page. Capture state lives in two fields that HandleKeyDown,
 * OnStartCaptureKey and CancelCapture all read and reset. An _isLoading flag keeps the option
 * change hooks from writing values back while they are being loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Wpf.Ui.Abstractions.Controls;
using GameLauncher.Services;

namespace GameLauncher.Views.Pages
{
    [INotifyPropertyChanged]
    public partial class KeyboardPage : Page, INavigationAware
    {
        /// <summary>
        /// Holds every read and write of key codes and smoothing options; this page keeps no copy
        /// of its own beyond the displayed text.
        /// </summary>
        private readonly ConfigService _configService;
        /// <summary>
        /// Supplies the localized placeholder texts "KeyboardNotSet" and "KeyboardPressKey" that
        /// can appear in place of a key name.
        /// </summary>
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// True only while LoadSettings runs, so that the generated change hooks skip saving values
        /// that were just read from the config.
        /// </summary>
        private bool _isLoading;

        /// <summary>
        /// Pairs a Windows virtual-key code with the text shown for it on the page.
        /// </summary>
        private record KeyInfo(int VK, string Display);

        /// <summary>
        /// Serves both as the list of keys a player may assign and as the lookup for display text;
        /// a key missing here can't be captured, and a stored code missing here is shown as raw
        /// hex.
        /// </summary>
        private static readonly List<KeyInfo> KeyMap = new()
        {
            new KeyInfo(32, "Space"),
            new KeyInfo(13, "Enter"),
            new KeyInfo(9, "Tab"),
            new KeyInfo(27, "Esc"),
            new KeyInfo(17, "Ctrl"),
            new KeyInfo(16, "Shift"),
            new KeyInfo(38, "↑"),
            new KeyInfo(40, "↓"),
            new KeyInfo(37, "←"),
            new KeyInfo(39, "→"),
            new KeyInfo(112, "F1"),
            new KeyInfo(113, "F2"),
            new KeyInfo(114, "F3"),
            new KeyInfo(115, "F4"),
            new KeyInfo(116, "F5"),
            new KeyInfo(117, "F6"),
            new KeyInfo(118, "F7"),
            new KeyInfo(119, "F8"),
            new KeyInfo(120, "F9"),
            new KeyInfo(121, "F10"),
            new KeyInfo(122, "F11"),
            new KeyInfo(123, "F12"),
            new KeyInfo(48, "0"),
            new KeyInfo(49, "1"),
            new KeyInfo(50, "2"),
            new KeyInfo(51, "3"),
            new KeyInfo(52, "4"),
            new KeyInfo(53, "5"),
            new KeyInfo(54, "6"),
            new KeyInfo(55, "7"),
            new KeyInfo(56, "8"),
            new KeyInfo(57, "9"),
            new KeyInfo(96, "NUM0"),
            new KeyInfo(97, "NUM1"),
            new KeyInfo(98, "NUM2"),
            new KeyInfo(99, "NUM3"),
            new KeyInfo(100, "NUM4"),
            new KeyInfo(101, "NUM5"),
            new KeyInfo(102, "NUM6"),
            new KeyInfo(103, "NUM7"),
            new KeyInfo(104, "NUM8"),
            new KeyInfo(105, "NUM9"),
            new KeyInfo(65, "A"),
            new KeyInfo(66, "B"),
            new KeyInfo(67, "C"),
            new KeyInfo(68, "D"),
            new KeyInfo(69, "E"),
            new KeyInfo(70, "F"),
            new KeyInfo(71, "G"),
            new KeyInfo(72, "H"),
            new KeyInfo(73, "I"),
            new KeyInfo(74, "J"),
            new KeyInfo(75, "K"),
            new KeyInfo(76, "L"),
            new KeyInfo(77, "M"),
            new KeyInfo(78, "N"),
            new KeyInfo(79, "O"),
            new KeyInfo(80, "P"),
            new KeyInfo(81, "Q"),
            new KeyInfo(82, "R"),
            new KeyInfo(83, "S"),
            new KeyInfo(84, "T"),
            new KeyInfo(85, "U"),
            new KeyInfo(86, "V"),
            new KeyInfo(87, "W"),
            new KeyInfo(88, "X"),
            new KeyInfo(89, "Y"),
            new KeyInfo(90, "Z")
        };

        // Capture mode state
        private bool _isCapturingKey;
        /// <summary>
        /// Holds the generated property name (for example "BrakeKey") of the action being captured,
        /// and is null when no capture is active.
        /// </summary>
        private string _capturingKeyName;

        // Observable properties
        [ObservableProperty]
        private string _scanKey = string.Empty;

        /// <summary>
        /// Each key property holds display text rather than a code, such as "Space", a raw "0x7C",
        /// or a localized placeholder; the stored hex code exists only in the config.
        /// </summary>
        [ObservableProperty]
        private string _testKey = string.Empty;

        [ObservableProperty]
        private string _serviceKey = string.Empty;

        [ObservableProperty]
        private string _coinKey = string.Empty;

        [ObservableProperty]
        private string _upKey = string.Empty;

        [ObservableProperty]
        private string _downKey = string.Empty;

        [ObservableProperty]
        private string _leftKey = string.Empty;

        [ObservableProperty]
        private string _rightKey = string.Empty;

        [ObservableProperty]
        private string _startKey = string.Empty;

        [ObservableProperty]
        private string _viewChangeKey = string.Empty;

        [ObservableProperty]
        private string _steeringLeftKey = string.Empty;

        [ObservableProperty]
        private string _steeringRightKey = string.Empty;

        [ObservableProperty]
        private string _accelerateKey = string.Empty;

        [ObservableProperty]
        private string _accel90Key = string.Empty;

        [ObservableProperty]
        private string _brakeKey = string.Empty;

        [ObservableProperty]
        private string _shiftUpKey = string.Empty;

        [ObservableProperty]
        private string _shiftDownKey = string.Empty;

        [ObservableProperty]
        private string _gear1Key = string.Empty;

        [ObservableProperty]
        private string _gear2Key = string.Empty;

        [ObservableProperty]
        private string _gear3Key = string.Empty;

        [ObservableProperty]
        private string _gear4Key = string.Empty;

        [ObservableProperty]
        private string _gear5Key = string.Empty;

        [ObservableProperty]
        private string _gear6Key = string.Empty;

        /// <summary>
        /// The start value of 80 matches the value that ResetSmoothingRate restores.
        /// </summary>
        [ObservableProperty]
        private int _smoothingRate = 80;

        [ObservableProperty]
        private bool _enableSmoothing;

        [ObservableProperty]
        private bool _autoNeutral;

        public KeyboardPage(ConfigService configService, LocalizationService localizationService)
        {
            _configService = configService;
            _localizationService = localizationService;
            // DataContext is set before InitializeComponent so that bindings built from the markup
            // resolve against this page's own generated properties.
            DataContext = this;
            InitializeComponent();
            // The key handler is attached on Loaded and removed on Unloaded, so a page that isn't
            // shown can't capture keys.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Add preview key down handler to capture any key press
            PreviewKeyDown += OnPreviewKeyDown;
            // Lets the page itself take keyboard focus, so key presses can reach it when no child
            // control has focus.
            Focusable = true;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Remove preview key down handler
            PreviewKeyDown -= OnPreviewKeyDown;
        }

        /// <summary>
        /// PreviewKeyDown tunnels from the page down to the focused child, so a captured key is
        /// seen, and marked handled, before a focused button can act on it.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            HandleKeyDown(e);
        }

        public Task OnNavigatedToAsync()
        {
            // Reloading on every navigation replaces any displayed text left over from an earlier
            // visit with the current config values; a capture still pending shows its prompt again.
            LoadSettings();
            if (_isCapturingKey && !string.IsNullOrEmpty(_capturingKeyName))
                SetKeyText(_capturingKeyName, _localizationService.GetString("KeyboardPressKey"));
            return Task.CompletedTask;
        }

        public Task OnNavigatedFromAsync()
        {
            // Leaving the page does nothing, so capture fields are not reset here.
            return Task.CompletedTask;
        }

        private void LoadSettings()
        {
            // Each assignment below raises the generated change hook; the flag set here stops the
            // smoothing and auto-neutral hooks from saving the values back.
            _isLoading = true;
            try
            {
                // The scan key uses its own read and save methods, while every other action goes
                // through ReadKeyboardKey with a "key…" config name.
                ScanKey = GetKeyDisplayText(_configService.ReadScanKey());
                TestKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyTest"));
                ServiceKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyService"));
                CoinKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyCoin"));
                UpKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyUp"));
                DownKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyDown"));
                LeftKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyLeft"));
                RightKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyRight"));
                StartKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyStart"));
                ViewChangeKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyViewChange"));
                SteeringLeftKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keySteeringLeft"));
                SteeringRightKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keySteeringRight"));
                AccelerateKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyAccelerate"));
                Accel90Key = GetKeyDisplayText(_configService.ReadKeyboardKey("keyAccel90"));
                BrakeKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyBrake"));
                ShiftUpKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyShiftUp"));
                ShiftDownKey = GetKeyDisplayText(_configService.ReadKeyboardKey("keyShiftDown"));
                Gear1Key = GetKeyDisplayText(_configService.ReadKeyboardKey("keyGear1"));
                Gear2Key = GetKeyDisplayText(_configService.ReadKeyboardKey("keyGear2"));
                Gear3Key = GetKeyDisplayText(_configService.ReadKeyboardKey("keyGear3"));
                Gear4Key = GetKeyDisplayText(_configService.ReadKeyboardKey("keyGear4"));
                Gear5Key = GetKeyDisplayText(_configService.ReadKeyboardKey("keyGear5"));
                Gear6Key = GetKeyDisplayText(_configService.ReadKeyboardKey("keyGear6"));
                SmoothingRate = _configService.ReadSmoothingRate();
                EnableSmoothing = _configService.ReadEnableSmoothing();
                AutoNeutral = _configService.ReadAutoNeutral();
            }
            finally
            {
                // Cleared in finally, so a failing config read can't leave the change hooks muted
                // for good.
                _isLoading = false;
            }
        }

        /// <summary>
        /// Example: "0x20" parses to 32 and shows "Space"; "0x7C" parses to 124, which KeyMap
        /// lacks, so it shows "0x7C"; null or empty gives the localized "KeyboardNotSet"; any text
        /// without the "0x" prefix, or with a failed hex parse, is returned unchanged.
        /// </summary>
        private string GetKeyDisplayText(string vkHex)
        {
            if (string.IsNullOrEmpty(vkHex))
            {
                return _localizationService.GetString("KeyboardNotSet");
            }

            // VK code in hex string, e.g., "0x20"
            if (vkHex.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                if (int.TryParse(vkHex.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out int vk))
                {
                    return GetKeyDisplayByVK(vk);
                }
            }

            return vkHex;
        }

        private string GetKeyDisplayByVK(int vk)
        {
            // Unknown codes fall back to the same "0x" format that VKToVkHex writes, so stored
            // codes and fallback text look alike.
            return KeyMap.FirstOrDefault(k => k.VK == vk)?.Display ?? $"0x{vk:X2}";
        }

        /// <summary>
        /// X2 pads to at least two uppercase hex digits: 9 becomes "0x09" and 112 becomes "0x70", a
        /// form that GetKeyDisplayText parses back.
        /// </summary>
        private string VKToVkHex(int vk)
        {
            return $"0x{vk:X2}";
        }

        /// <summary>
        /// 开始捕获按键，设置为 KeyboardPressKey 状态等待按键
        /// </summary>
        [RelayCommand]
        private void OnStartCaptureKey(string keyName)
        {
            // The same button clicked again while it is capturing acts as a toggle: CancelCapture
            // reloads the stored value and leaves capture mode.
            if (_isCapturingKey && _capturingKeyName == keyName)
            {
                // 已经在捕获该按键，取消捕获
                CancelCapture();
                return;
            }

            // 如果有其他按键正在捕获，先取消
            if (_isCapturingKey)
            {
                // Only one action may capture at a time, so a pending capture is cancelled first,
                // which also restores its displayed text from the config.
                CancelCapture();
            }

            _isCapturingKey = true;
            _capturingKeyName = keyName;

            // 设置为等待按键状态
            SetKeyText(keyName, _localizationService.GetString("KeyboardPressKey"));
        }

        /// <summary>
        /// 检查按键是否在允许清单内
        /// </summary>
        private bool IsKeyAllowed(int vk)
        {
            // Linear search over about seventy entries; called once per key press during capture.
            return KeyMap.Any(k => k.VK == vk);
        }

        /// <summary>
        /// 处理键盘按下事件（需要在页面 PreviewKeyDown 中调用）
        /// </summary>
        public void HandleKeyDown(KeyEventArgs e)
        {
            // Key presses are ignored unless a capture is active, so ordinary typing on the page
            // is never stored.
            if (!_isCapturingKey || string.IsNullOrEmpty(_capturingKeyName))
            {
                return;
            }

            // With Alt held, or for F10, WPF reports Key.System and puts the real key in
            // SystemKey; without this step such presses would map to the wrong code.
            Key key = e.Key == Key.System ? e.SystemKey : e.Key;
            // KeyInterop.VirtualKeyFromKey turns the WPF Key into a Win32 virtual-key code, and it
            // returns 0 for keys that have no such code.
            int vk = KeyInterop.VirtualKeyFromKey(key);

            // Left/right modifier keys map to the generic Ctrl and Shift codes
            if (vk == 162 || vk == 163)
            {
                vk = 17;
            }
            else if (vk == 160 || vk == 161)
            {
                vk = 16;
            }

            // A zero code is left unhandled and capture stays active, so the event passes on as
            // usual.
            if (vk == 0)
            {
                return;
            }

            // Check if key is in allowed list
            if (!IsKeyAllowed(vk))
            {
                // Ignore keys not in allowed list
                e.Handled = true;
                // Keys outside KeyMap are swallowed but capture stays active, so the player can
                // simply press an allowed key next.
                return;
            }

            // The config stores the hex string while the page shows the KeyMap text, so both are
            // derived from the same code; for example 87 becomes "0x57" and "W".
            string vkHex = VKToVkHex(vk);
            string displayText = GetKeyDisplayByVK(vk);

            // 保存到配置
            if (_capturingKeyName == "ScanKey")
            {
                // Config is written before the displayed text is updated; if the save throws,
                // capture stays active and the "KeyboardPressKey" text remains.
                _configService.SaveScanKey(vkHex);
                ScanKey = displayText;
            }
            else if (_capturingKeyName == "TestKey")
            {
                _configService.SaveKeyboardKey("keyTest", vkHex);
                TestKey = displayText;
            }
            else if (_capturingKeyName == "ServiceKey")
            {
                _configService.SaveKeyboardKey("keyService", vkHex);
                ServiceKey = displayText;
            }
            else if (_capturingKeyName == "CoinKey")
            {
                _configService.SaveKeyboardKey("keyCoin", vkHex);
                CoinKey = displayText;
            }
            else if (_capturingKeyName == "UpKey")
            {
                _configService.SaveKeyboardKey("keyUp", vkHex);
                UpKey = displayText;
            }
            else if (_capturingKeyName == "DownKey")
            {
                _configService.SaveKeyboardKey("keyDown", vkHex);
                DownKey = displayText;
            }
            else if (_capturingKeyName == "LeftKey")
            {
                _configService.SaveKeyboardKey("keyLeft", vkHex);
                LeftKey = displayText;
            }
            else if (_capturingKeyName == "RightKey")
            {
                _configService.SaveKeyboardKey("keyRight", vkHex);
                RightKey = displayText;
            }
            else if (_capturingKeyName == "StartKey")
            {
                _configService.SaveKeyboardKey("keyStart", vkHex);
                StartKey = displayText;
            }
            else if (_capturingKeyName == "ViewChangeKey")
            {
                _configService.SaveKeyboardKey("keyViewChange", vkHex);
                ViewChangeKey = displayText;
            }
            else if (_capturingKeyName == "SteeringLeftKey")
            {
                _configService.SaveKeyboardKey("keySteeringLeft", vkHex);
                SteeringLeftKey = displayText;
            }
            else if (_capturingKeyName == "SteeringRightKey")
            {
                _configService.SaveKeyboardKey("keySteeringRight", vkHex);
                SteeringRightKey = displayText;
            }
            else if (_capturingKeyName == "AccelerateKey")
            {
                _configService.SaveKeyboardKey("keyAccelerate", vkHex);
                AccelerateKey = displayText;
            }
            else if (_capturingKeyName == "Accel90Key")
            {
                _configService.SaveKeyboardKey("keyAccel90", vkHex);
                Accel90Key = displayText;
            }
            else if (_capturingKeyName == "BrakeKey")
            {
                _configService.SaveKeyboardKey("keyBrake", vkHex);
                BrakeKey = displayText;
            }
            else if (_capturingKeyName == "ShiftUpKey")
            {
                _configService.SaveKeyboardKey("keyShiftUp", vkHex);
                ShiftUpKey = displayText;
            }
            else if (_capturingKeyName == "ShiftDownKey")
            {
                _configService.SaveKeyboardKey("keyShiftDown", vkHex);
                ShiftDownKey = displayText;
            }
            else if (_capturingKeyName == "Gear1Key")
            {
                _configService.SaveKeyboardKey("keyGear1", vkHex);
                Gear1Key = displayText;
            }
            else if (_capturingKeyName == "Gear2Key")
            {
                _configService.SaveKeyboardKey("keyGear2", vkHex);
                Gear2Key = displayText;
            }
            else if (_capturingKeyName == "Gear3Key")
            {
                _configService.SaveKeyboardKey("keyGear3", vkHex);
                Gear3Key = displayText;
            }
            else if (_capturingKeyName == "Gear4Key")
            {
                _configService.SaveKeyboardKey("keyGear4", vkHex);
                Gear4Key = displayText;
            }
            else if (_capturingKeyName == "Gear5Key")
            {
                _configService.SaveKeyboardKey("keyGear5", vkHex);
                Gear5Key = displayText;
            }
            else if (_capturingKeyName == "Gear6Key")
            {
                _configService.SaveKeyboardKey("keyGear6", vkHex);
                Gear6Key = displayText;
            }

            // Capture ends here whichever branch ran, and the event is marked handled so the key
            // doesn't also act on a focused control.
            _isCapturingKey = false;
            _capturingKeyName = null;
            e.Handled = true;
        }

        /// <summary>
        /// 取消按键捕获
        /// </summary>
        public void CancelCapture()
        {
            // Without an active capture this does nothing, so extra calls are harmless.
            if (_isCapturingKey && !string.IsNullOrEmpty(_capturingKeyName))
            {
                // Reloading every setting is how the waiting text is replaced by the stored value;
                // _isLoading keeps this reload from saving the options again.
                LoadSettings();
                _isCapturingKey = false;
                _capturingKeyName = null;
            }
        }

        /// <summary>
        /// keyName must match a generated property name exactly; any other string changes nothing.
        /// </summary>
        private void SetKeyText(string keyName, string text)
        {
            switch (keyName)
            {
                case "ScanKey": ScanKey = text; break;
                case "TestKey": TestKey = text; break;
                case "ServiceKey": ServiceKey = text; break;
                case "CoinKey": CoinKey = text; break;
                case "UpKey": UpKey = text; break;
                case "DownKey": DownKey = text; break;
                case "LeftKey": LeftKey = text; break;
                case "RightKey": RightKey = text; break;
                case "StartKey": StartKey = text; break;
                case "ViewChangeKey": ViewChangeKey = text; break;
                case "SteeringLeftKey": SteeringLeftKey = text; break;
                case "SteeringRightKey": SteeringRightKey = text; break;
                case "AccelerateKey": AccelerateKey = text; break;
                case "Accel90Key": Accel90Key = text; break;
                case "BrakeKey": BrakeKey = text; break;
                case "ShiftUpKey": ShiftUpKey = text; break;
                case "ShiftDownKey": ShiftDownKey = text; break;
                case "Gear1Key": Gear1Key = text; break;
                case "Gear2Key": Gear2Key = text; break;
                case "Gear3Key": Gear3Key = text; break;
                case "Gear4Key": Gear4Key = text; break;
                case "Gear5Key": Gear5Key = text; break;
                case "Gear6Key": Gear6Key = text; break;
            }
        }

        /// <summary>
        /// The generated setter calls this only when the value really changes, so each user edit
        /// saves once, and values set during LoadSettings are skipped.
        /// </summary>
        partial void OnSmoothingRateChanged(int value)
        {
            if (!_isLoading)
            {
                _configService.SaveSmoothingRate(value);
            }
        }

        /// <summary>
        /// The generated command is named ResetSmoothingRateCommand; if the rate is already 80, the
        /// setter sees no change and nothing is saved.
        /// </summary>
        [RelayCommand]
        private void OnResetSmoothingRate()
        {
            SmoothingRate = 80;
        }

        /// <summary>
        /// Saves the checkbox state right away, unless LoadSettings is running.
        /// </summary>
        partial void OnEnableSmoothingChanged(bool value)
        {
            if (!_isLoading)
            {
                _configService.SaveEnableSmoothing(value);
            }
        }

        /// <summary>
        /// Follows the same save-on-change rule as the smoothing options, with the same _isLoading
        /// guard.
        /// </summary>
        partial void OnAutoNeutralChanged(bool value)
        {
            if (!_isLoading)
            {
                _configService.SaveAutoNeutral(value);
            }
        }
    }
}
