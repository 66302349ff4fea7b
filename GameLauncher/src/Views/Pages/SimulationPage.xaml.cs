/*
 * Backs a settings page that reads each option from ConfigService on navigation and writes it back
 * as soon as the user changes it. Choices are held as localized display strings, mapped to config
 * keys through the key dictionaries, and mirrored into groups of radio-button booleans. Generated
 * change handlers do the saving, and guard flags stop them from writing while values are being
 * loaded or radios are being synced. The network part lists LAN adapters off the UI thread and
 * applies a preferred adapter when a dropdown choice is committed. Firewall state and the remote
 * card suffix are read, validated and persisted in the same way.
 */
using System.Collections.ObjectModel;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Services;
using Wpf.Ui.Abstractions.Controls;
using Clipboard = System.Windows.Clipboard;

namespace GameLauncher.Views.Pages;

[INotifyPropertyChanged]
public partial class SimulationPage : Page, INavigationAware
{
    private readonly ConfigService _configService;
    private readonly LocalizationService _localizationService;
    /// <summary>
    /// Set only for the duration of LoadSettings; change handlers check it so values just read from
    /// the config are not written straight back, and radio handlers ignore changes while it is set.
    /// </summary>
    private bool _isLoading;
    /// <summary>
    /// Mirrors ShouldLockRegionAsChinese from RefreshRegionForcedFromConfig; while true, region
    /// changes update the radios but are never saved.
    /// </summary>
    private bool _isRegionForced;
    private readonly LanNetworkService _lanNetworkService;
    private readonly WindowsFirewallService _firewallService;
    /// <summary>
    /// Raised around the assignment in LoadFirewallStatusAsync and around reverting a failed toggle,
    /// so that showing the current firewall state does not call SetFirewallStatus.
    /// </summary>
    private bool _suppressFirewallToggleFromLoad;
    /// <summary>
    /// IO4 is shown with this fixed text in every language rather than a localized string, so
    /// GetInputModeKey matches it before consulting the localization service.
    /// </summary>
    private const string InputModeIo4DisplayName = "IO4";
    /// <summary>
    /// AdapterId that was selected when the adapter dropdown opened; compared on close to tell a
    /// real change from re-picking the same adapter.
    /// </summary>
    private string? _lanAdapterComboSnapshotId;

    /// <summary>
    /// Maps config keys to localization resource keys; the reverse lookups resolve every value with
    /// GetString and compare it to the current display text.
    /// </summary>
    private readonly Dictionary<string, string> _cabinetPositionKeys = new()
    {
        { "Single", "SimulationCabinetPositionSingle" },
        { "Host1", "SimulationCabinetPositionHost1" },
        { "Client2", "SimulationCabinetPositionClient2" },
        { "Client3", "SimulationCabinetPositionClient3" },
        { "Client4", "SimulationCabinetPositionClient4" }
    };

    private readonly Dictionary<string, string> _regionKeys = new()
    {
        { "Japan", "SimulationRegionJapan" },
        { "International", "SimulationRegionInternational" }
    };

    private readonly Dictionary<string, string> _inputModeKeys = new()
    {
        { "Keyboard", "SimulationInputModeKeyboard" },
        { "Gamepad", "SimulationInputModeGamepad" },
        { "Wheel", "SimulationInputModeWheel" }
    };

    /// <summary>
    /// Holds localized display text, not the config key; the key is recovered with
    /// GetCabinetPositionKey when saving.
    /// </summary>
    [ObservableProperty]
    private string _selectedCabinetPosition = string.Empty;

    [ObservableProperty]
    private string _selectedRegion = string.Empty;

    [ObservableProperty]
    private bool _regionVersionRowVisible = true;

    [ObservableProperty]
    private bool _isAimeioReaderSectionVisible = true;

    [ObservableProperty]
    private string _selectedInputMode = string.Empty;

    /// <summary>0 Free，1–9 枚（与 config.json coinToCredit 一致）。</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CoinToCreditDisplayText))]
    private int _coinToCreditSliderValue = 1;

    /// <summary>
    /// For example, 0 gives "Free" and 3 gives "3"; it is refreshed through
    /// NotifyPropertyChangedFor on the slider field.
    /// </summary>
    public string CoinToCreditDisplayText =>
        CoinToCreditSliderValue == 0 ? "Free" : CoinToCreditSliderValue.ToString();

    public string InputModeIo4BoardCaption => InputModeIo4DisplayName;

    /// <summary>
    /// Disabled while a download started by UpdateHinataDllAsync is running.
    /// </summary>
    public bool HinataDllUpdateButtonEnabled => !IsHinataDllUpdating;

    /// <summary>Aime-ws-remote 卡号页（刷洗卡为 {此前缀} + 当前后缀）。</summary>
    public string RemoteSwipeHttpPrefix { get; } = "https://aime-ws.example/";

    /// <summary>
    /// The services are injected. DataContext is set to the page itself before InitializeComponent
    /// so the XAML bindings resolve against these properties. The paste handler is attached
    /// afterwards because RemoteCardSuffixTextBox only exists once InitializeComponent has run.
    /// </summary>
    public SimulationPage(
        ConfigService configService,
        LocalizationService localizationService,
        LanNetworkService lanNetworkService,
        WindowsFirewallService firewallService)
    {
        _configService = configService;
        _localizationService = localizationService;
        _lanNetworkService = lanNetworkService;
        _firewallService = firewallService;

        _localizationService.LanguageChanged += OnLanguageChanged;

        DataContext = this;
        InitializeComponent();

        DataObject.AddPastingHandler(RemoteCardSuffixTextBox, RemoteCardSuffixTextBox_OnPaste);
    }

    [ObservableProperty]
    private bool _regionJapanRadio;

    [ObservableProperty]
    private bool _regionInternationalRadio;

    /// <summary>
    /// While true, the region radio change handlers return at once, so
    /// SyncRegionRadiosFromSelection can set the radios without writing SelectedRegion back.
    /// </summary>
    private bool _syncingRegionRadios;

    [ObservableProperty]
    private bool _cabinetPositionSingleRadio;

    [ObservableProperty]
    private bool _cabinetPositionHost1Radio;

    [ObservableProperty]
    private bool _cabinetPositionClient2Radio;

    [ObservableProperty]
    private bool _cabinetPositionClient3Radio;

    [ObservableProperty]
    private bool _cabinetPositionClient4Radio;

    /// <summary>
    /// Same guard as for the region radios, but for the cabinet position radios.
    /// </summary>
    private bool _syncingMachineRadios;

    [ObservableProperty]
    private bool _inputModeKeyboardRadio;

    [ObservableProperty]
    private bool _inputModeGamepadRadio;

    [ObservableProperty]
    private bool _inputModeWheelRadio;

    [ObservableProperty]
    private bool _inputModeIo4BoardRadio;

    /// <summary>
    /// Same guard as for the region radios, but for the input mode radios.
    /// </summary>
    private bool _syncingInputRadios;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HinataDllUpdateButtonEnabled))]
    private bool _isHinataDllUpdating;

    [ObservableProperty]
    private bool _firewallEnabled;

    [ObservableProperty]
    private ObservableCollection<LanAdapterOption> _adapters = new();

    [ObservableProperty]
    private LanAdapterOption? _selectedAdapter;

    [ObservableProperty]
    private string _effectiveIpText = "-";

    /// <summary>
    /// True from the start of ApplyPreferredAdapterAsync until its reload finishes; while set,
    /// further dropdown commits are ignored.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInteractionEnabled))]
    private bool _isApplyingPreferredAdapter;

    /// <summary>
    /// True while LoadAdaptersAsync runs; RefreshAdapters and dropdown commits return early while
    /// it is set.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsInteractionEnabled))]
    private bool _isLoadingAdapters;

    [ObservableProperty]
    private string _remoteCardSuffix = string.Empty;

    [ObservableProperty]
    private bool _aimeioReaderEnabled;

    /// <summary>
    /// The initial value of 128 matches the reset value and the non-wheel default; wheel mode uses
    /// 98.
    /// </summary>
    [ObservableProperty]
    private int _angle = 128;

    [ObservableProperty]
    private bool _ffbEnabled;

    public bool IsInteractionEnabled => !IsApplyingPreferredAdapter && !IsLoadingAdapters;

    /// <summary>
    /// Both inputs have change handlers that raise this property, because it has no generated
    /// notification of its own.
    /// </summary>
    public bool AimeioReaderCardVisible =>
        AimeioReaderEnabled && IsAimeioReaderSectionVisible;

    /// <summary>
    /// Maps the current display strings back to config keys, re-resolves them with GetString and
    /// then resyncs the radios, the slider and the adapter list. All the key lookups run before any
    /// selection property is reassigned.
    /// </summary>
    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        var selectedAdapterId = SelectedAdapter?.AdapterId;
        var cabinetKey = GetCabinetPositionKey(SelectedCabinetPosition);
        var regionKey = GetRegionKey(SelectedRegion);
        var inputKey = GetInputModeKey(SelectedInputMode);

        // Refreshes the region lock and the reader section visibility, because both come from the
        // config rather than from the language.
        RefreshRegionForcedFromConfig();

        if (cabinetKey is not null)
            SelectedCabinetPosition = _localizationService.GetString(_cabinetPositionKeys[cabinetKey]);
        ApplyRegionSelectionFromKey(regionKey);
        SyncRegionRadiosFromSelection();
        if (inputKey is not null)
        {
            // IO4 keeps its fixed name, while every other mode is re-localized from
            // _inputModeKeys.
            SelectedInputMode = inputKey == "Io4Board"
                ? InputModeIo4DisplayName
                : _localizationService.GetString(_inputModeKeys[inputKey]);
        }
        SyncMachineRadiosFromSelection();
        SyncInputRadiosFromSelection();
        ApplyCoinToCreditSliderFromConfig();
        // Started without awaiting; the reload keeps the previously selected adapter if its id is
        // still listed, otherwise it selects the first adapter.
        _ = LoadAdaptersAsync(selectedAdapterId);
    }

    /// <summary>
    /// Reverse lookup from display text to config key. When nothing matches, FirstOrDefault returns
    /// a default KeyValuePair whose Key is null, so an empty or unknown string yields null.
    /// </summary>
    private string? GetCabinetPositionKey(string displayValue)
    {
        return _cabinetPositionKeys.FirstOrDefault(
            kvp => _localizationService.GetString(kvp.Value) == displayValue).Key;
    }

    private string? GetRegionKey(string displayValue)
    {
        return _regionKeys.FirstOrDefault(
            kvp => _localizationService.GetString(kvp.Value) == displayValue).Key;
    }

    private void ApplyRegionSelectionFromKey(string? regionKey)
    {
        if (string.IsNullOrEmpty(regionKey))
            return;
        SelectedRegion = _localizationService.GetString(_regionKeys[regionKey]);
    }

    /// <summary>
    /// IO4 is checked first because it has no entry in _inputModeKeys; otherwise this works like
    /// the other reverse lookups.
    /// </summary>
    private string? GetInputModeKey(string displayValue)
    {
        if (string.Equals(displayValue, InputModeIo4DisplayName, StringComparison.Ordinal))
            return "Io4Board";
        return _inputModeKeys.FirstOrDefault(
            kvp => _localizationService.GetString(kvp.Value) == displayValue).Key;
    }

    /// <summary>将 config.json 中的 Free/币数同步到滑杆（展示文案有 Free 时须用此方法刷新）。</summary>
    private void ApplyCoinToCreditSliderFromConfig()
    {
        if (_configService.ReadFreeplayEnabled())
        {
            CoinToCreditSliderValue = 0;
            return;
        }

        CoinToCreditSliderValue = Math.Clamp(_configService.ReadCoinToCredit(), 1, 9);
    }

    /// <summary>IO4 时无比例旋钮。</summary>
    public bool InputRatioEnabled
    {
        // True when no input mode is set yet; otherwise false only for IO4.
        // OnSelectedInputModeChanged raises this property because it has no generated
        // notification.
        get
        {
            if (string.IsNullOrEmpty(SelectedInputMode))
                return true;
            return GetInputModeKey(SelectedInputMode) != "Io4Board";
        }
    }

    /// <summary>键盘或 IO4 时不可选振动。</summary>
    public bool FfbToggleEnabled
    {
        // True when no input mode is set yet; otherwise false for Keyboard and IO4.
        // SetFfbOffAndPersist, EnableFfbIfNeeded and OnFfbEnabledChanged all depend on it.
        get
        {
            if (string.IsNullOrEmpty(SelectedInputMode))
                return true;
            var key = GetInputModeKey(SelectedInputMode);
            return key is not ("Keyboard" or "Io4Board");
        }
    }

    /// <summary>
    /// Settings load synchronously first. The firewall and adapter loads then run together, and
    /// each catches its own failures, so neither stops the other.
    /// </summary>
    public async Task OnNavigatedToAsync()
    {
        LoadSettings();
        await Task.WhenAll(
            LoadFirewallStatusAsync(),
            LoadAdaptersAsync());
    }

    public Task OnNavigatedFromAsync()
    {
        return Task.CompletedTask;
    }

    /// <summary>
    /// Reads every option into the view properties while _isLoading blocks saving. Unknown stored
    /// values fall back to defaults, and the radio groups are synced last, once all selections are
    /// set.
    /// </summary>
    private void LoadSettings()
    {
        _isLoading = true;
        try
        {
            var savedPosition = _configService.ReadCabinetPosition();
            // An unknown or missing position falls back to "Single".
            if (!_cabinetPositionKeys.ContainsKey(savedPosition))
                savedPosition = "Single";
            SelectedCabinetPosition = _localizationService.GetString(_cabinetPositionKeys[savedPosition]);

            var savedRegion = _configService.ReadRegion();
            if (!_regionKeys.ContainsKey(savedRegion))
                savedRegion = "International";
            // The region lock and reader visibility flags are refreshed before the region
            // selection is applied; an unknown region falls back to "International".
            RefreshRegionForcedFromConfig();
            ApplyRegionSelectionFromKey(savedRegion);

            var savedInputMode = _configService.ReadInputMode();
            // Any unknown input mode falls back to IO4.
            if (savedInputMode != "Io4Board" && !_inputModeKeys.ContainsKey(savedInputMode))
                savedInputMode = "Io4Board";
            SelectedInputMode = savedInputMode == "Io4Board"
                ? InputModeIo4DisplayName
                : _localizationService.GetString(_inputModeKeys[savedInputMode]);

            ApplyCoinToCreditSliderFromConfig();
            Angle = _configService.ReadAngle();
            FfbEnabled = _configService.ReadFfbEnabled();
            // In Keyboard or IO4 mode this forces FFB off and saves that state, even though a
            // stored true value was just read.
            ApplyFfbOffForKeyboardOrIo4IfNeeded();

            var aimeioSaved = _configService.ReadAimeioReaderEnabled();
            var fromRegistry = _configService.ReadAimeRemoteCardSuffixRegistry();
            var fromJson = _configService.ReadAimeioRemoteCardSuffix();
            // Resolves the suffix in order: a valid JSON value wins and is copied to the registry
            // when it differs; otherwise a valid registry value is used; otherwise a new random
            // suffix is generated and stored in the registry.
            string effective;
            if (ConfigService.IsValidAimeRemoteSuffix(fromJson))
            {
                if (fromJson != fromRegistry)
                    _configService.SaveAimeRemoteCardSuffixRegistry(fromJson);
                effective = fromJson;
            }
            else if (ConfigService.IsValidAimeRemoteSuffix(fromRegistry))
            {
                effective = fromRegistry;
            }
            else
            {
                effective = GenerateRandomAimeSuffix();
                _configService.SaveAimeRemoteCardSuffixRegistry(effective);
            }

            RemoteCardSuffix = effective;
            AimeioReaderEnabled = aimeioSaved;
            // Rewrites the reader config with the resolved suffix, since that suffix may have come
            // from the registry or from generation rather than from the JSON.
            if (aimeioSaved)
                _configService.SaveAimeioReader(true, effective);
            OnPropertyChanged(nameof(InputRatioEnabled));
            OnPropertyChanged(nameof(FfbToggleEnabled));
            SyncMachineRadiosFromSelection();
            SyncInputRadiosFromSelection();
            SyncRegionRadiosFromSelection();
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Sets each radio from the reverse-looked-up key; an unmatched display string leaves every
    /// radio false. The try/finally makes sure the guard flag is cleared even if the lookup throws.
    /// </summary>
    private void SyncRegionRadiosFromSelection()
    {
        _syncingRegionRadios = true;
        try
        {
            var key = GetRegionKey(SelectedRegion);
            RegionJapanRadio = key == "Japan";
            RegionInternationalRadio = key == "International";
        }
        finally
        {
            _syncingRegionRadios = false;
        }
    }

    /// <summary>
    /// Sets the cabinet position radios from the reverse-looked-up key under the same guard pattern
    /// as the region radios.
    /// </summary>
    private void SyncMachineRadiosFromSelection()
    {
        _syncingMachineRadios = true;
        try
        {
            var key = GetCabinetPositionKey(SelectedCabinetPosition);
            CabinetPositionSingleRadio = key == "Single";
            CabinetPositionHost1Radio = key == "Host1";
            CabinetPositionClient2Radio = key == "Client2";
            CabinetPositionClient3Radio = key == "Client3";
            CabinetPositionClient4Radio = key == "Client4";
        }
        finally
        {
            _syncingMachineRadios = false;
        }
    }

    /// <summary>
    /// Sets the input mode radios from the reverse-looked-up key, including IO4, under the same
    /// guard pattern as the region radios.
    /// </summary>
    private void SyncInputRadiosFromSelection()
    {
        _syncingInputRadios = true;
        try
        {
            var key = GetInputModeKey(SelectedInputMode);
            InputModeIo4BoardRadio = key == "Io4Board";
            InputModeKeyboardRadio = key == "Keyboard";
            InputModeGamepadRadio = key == "Gamepad";
            InputModeWheelRadio = key == "Wheel";
        }
        finally
        {
            _syncingInputRadios = false;
        }
    }

    /// <summary>
    /// When the config locks the region, the region row is hidden and region saves are skipped. The
    /// reader section is hidden whenever IsConfigZhJsonPresent reports true.
    /// </summary>
    private void RefreshRegionForcedFromConfig()
    {
        var locked = _configService.ShouldLockRegionAsChinese();
        _isRegionForced = locked;
        RegionVersionRowVisible = !locked;
        IsAimeioReaderSectionVisible = !_configService.IsConfigZhJsonPresent();
    }

    [RelayCommand]
    private void ResetCoinToCredit()
    {
        CoinToCreditSliderValue = 1;
        _configService.SaveFreeplayEnabled(false);
        _configService.SaveCoinToCredit(1);
    }

    /// <summary>
    /// Does nothing if FFB is already off; otherwise it turns FFB off and saves false explicitly,
    /// since OnFfbEnabledChanged skips saving while the toggle is disabled.
    /// </summary>
    private void SetFfbOffAndPersist()
    {
        if (!FfbEnabled)
            return;
        FfbEnabled = false;
        _configService.SaveFfbEnabled(false);
    }

    /// <summary>
    /// Only changes the UI value; the save happens in OnFfbEnabledChanged, because FfbToggleEnabled
    /// is true whenever this gets past its guard.
    /// </summary>
    private void EnableFfbIfNeeded()
    {
        if (!FfbToggleEnabled || FfbEnabled)
            return;
        FfbEnabled = true;
    }

    /// <summary>当前输入为键盘或 IO4 时，将 FFB 保存为关（不改变已为关的 UI 状态）。</summary>
    private void ApplyFfbOffForKeyboardOrIo4IfNeeded()
    {
        if (!FfbToggleEnabled && FfbEnabled)
            _configService.SaveFfbEnabled(false);
        if (!FfbToggleEnabled)
            FfbEnabled = false;
    }

    [RelayCommand]
    private void OnResetAngle()
    {
        Angle = 128;
        _configService.SaveAngle(Angle);
    }

    /// <summary>
    /// Builds 16 characters, each drawn with the cryptographic RNG from the 52 ASCII letters (an
    /// index from 0 to 51). The result therefore passes the letter filter in
    /// OnRemoteCardSuffixChanged unchanged.
    /// </summary>
    private static string GenerateRandomAimeSuffix()
    {
        const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
        Span<char> span = stackalloc char[16];
        for (var i = 0; i < 16; i++)
            span[i] = chars[RandomNumberGenerator.GetInt32(chars.Length)];
        return new string(span);
    }

    [RelayCommand]
    private async Task UpdateHinataDllAsync(string? downloadUrl)
    {
        if (IsHinataDllUpdating)
            return;
        if (string.IsNullOrWhiteSpace(downloadUrl))
            return;

        IsHinataDllUpdating = true;
        bool ok;
        try
        {
            ok = await _configService.DownloadHinataDllAsync(downloadUrl);
        }
        finally
        {
            IsHinataDllUpdating = false;
        }

        var caption = _localizationService.GetString("ApplicationTitle");
        MessageBox.Show(
            ok
                ? _localizationService.GetString("SimulationHinataDllUpdateOk")
                : _localizationService.GetString("SimulationHinataDllUpdateFailed"),
            caption,
            MessageBoxButton.OK,
            ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    [RelayCommand]
    private void RefreshRemoteCardSuffix()
    {
        if (!AimeioReaderEnabled)
            return;
        RemoteCardSuffix = GenerateRandomAimeSuffix();
    }

    [RelayCommand]
    private void CopyRemotePortalUrl()
    {
        if (!ConfigService.IsValidAimeRemoteSuffix(RemoteCardSuffix))
            return;
        try
        {
            Clipboard.SetText(RemoteSwipeHttpPrefix + RemoteCardSuffix);
        }
        catch
        {
            // 剪贴板可能被其它程序占用
        }
    }

    /// <summary>
    /// The status is awaited before the suppress flag is raised, so the flag covers only the
    /// assignment. Any failure leaves the toggle at its current value.
    /// </summary>
    private async Task LoadFirewallStatusAsync()
    {
        try
        {
            var isEnabled = await _firewallService.GetFirewallStatusAsync();
            _suppressFirewallToggleFromLoad = true;
            try
            {
                FirewallEnabled = isEnabled;
            }
            finally
            {
                _suppressFirewallToggleFromLoad = false;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Shows a single placeholder entry, lists the adapters on the thread pool and rebuilds the
    /// collection after the await. On failure the list is emptied and no adapter is selected.
    /// IsLoadingAdapters is always reset in finally.
    /// </summary>
    private async Task LoadAdaptersAsync(string? selectedAdapterId = null)
    {
        IsLoadingAdapters = true;
        SetLoadingAdapterOption();

        try
        {
            var all = await Task.Run(() => _lanNetworkService.GetUsableLanAdapters());
            ReloadAdapters(all, selectedAdapterId);
        }
        catch (Exception)
        {
            Adapters.Clear();
            SelectedAdapter = null;
            EffectiveIpText = "-";
        }
        finally
        {
            IsLoadingAdapters = false;
        }
    }

    /// <summary>
    /// 下拉（及 MouseUp 收尾）结束后再提交绑定。WPF 在「关闭下拉」时常用 KeyboardFocus 回退到最后一项而非用户点击项，
    /// 故不能采用 DropDownClosed 上的 async-void 再 await Task.Run，会与首项误判竞态。
    /// </summary>
    public void ApplyPreferredAdapterAfterUserDropdownCommit(
        LanAdapterOption adapter,
        string? adapterIdSnapshotWhenOpened)
    {
        // Skipped while a load or an apply is in progress. The placeholder entry has an empty
        // AdapterId and is excluded here, and picking the adapter that was already selected when
        // the dropdown opened (compared case-insensitively) does nothing.
        if (IsLoadingAdapters || IsApplyingPreferredAdapter)
            return;
        if (string.IsNullOrWhiteSpace(adapter.AdapterId))
            return;
        if (string.Equals(
                adapter.AdapterId,
                adapterIdSnapshotWhenOpened,
                StringComparison.OrdinalIgnoreCase))
            return;

        // Started without awaiting so the close handler returns immediately;
        // ApplyPreferredAdapterAsync guards itself against overlapping runs.
        _ = ApplyPreferredAdapterAsync(adapter);
    }

    /// <summary>
    /// Rebuilds the options from the service list and selects the adapter whose id matches
    /// case-insensitively, falling back to the first one. An empty list gives no selection and "-"
    /// as the IP text.
    /// </summary>
    private void ReloadAdapters(
        IReadOnlyList<LanNetworkService.LanAdapterInfo> all,
        string? preferredAdapterId = null)
    {
        Adapters.Clear();
        foreach (var item in all)
        {
            Adapters.Add(new LanAdapterOption
            {
                AdapterId = item.AdapterId,
                Name = item.Name,
                IpAddress = item.IpAddress,
                HopMetric = item.HopMetric,
                InterfaceIndex = item.InterfaceIndex,
                DisplayName = FormatAdapterDisplay(item.Name)
            });
        }

        LanAdapterOption? target = null;
        if (!string.IsNullOrWhiteSpace(preferredAdapterId))
        {
            target = Adapters.FirstOrDefault(x => string.Equals(x.AdapterId, preferredAdapterId, StringComparison.OrdinalIgnoreCase));
        }

        SelectedAdapter = target ?? Adapters.FirstOrDefault();
        EffectiveIpText = SelectedAdapter?.IpAddress ?? "-";
    }

    /// <summary>
    /// Returns the name unchanged.
    /// </summary>
    private static string FormatAdapterDisplay(string name)
    {
        // Keep Windows adapter names localized to the active OS language.
        return name;
    }

    /// <summary>
    /// The placeholder uses an empty AdapterId so a dropdown commit ignores it, and int.MaxValue as
    /// its HopMetric.
    /// </summary>
    private void SetLoadingAdapterOption()
    {
        var loading = new LanAdapterOption
        {
            AdapterId = string.Empty,
            Name = "-",
            IpAddress = "-",
            HopMetric = int.MaxValue,
            InterfaceIndex = 0,
            DisplayName = "-"
        };

        Adapters.Clear();
        Adapters.Add(loading);
        SelectedAdapter = loading;
        EffectiveIpText = "-";
    }

    /// <summary>
    /// Applies the adapter by interface index off the UI thread. When the apply reports a change,
    /// the reload keeps that adapter selected; otherwise the first adapter is selected. The busy
    /// flag stays set through the reload and is cleared in finally.
    /// </summary>
    private async Task ApplyPreferredAdapterAsync(LanAdapterOption adapter, bool reloadAfterApply = true)
    {
        if (IsApplyingPreferredAdapter)
            return;

        IsApplyingPreferredAdapter = true;
        try
        {
            var changed = await Task.Run(() => _lanNetworkService.TryApplyPreferredAdapter(adapter.InterfaceIndex));
            if (reloadAfterApply)
            {
                await LoadAdaptersAsync(changed ? adapter.AdapterId : null);
            }
        }
        finally
        {
            IsApplyingPreferredAdapter = false;
        }
    }

    [RelayCommand]
    private void RefreshAdapters()
    {
        if (IsLoadingAdapters)
            return;
        var selectedAdapterId = SelectedAdapter?.AdapterId;
        _ = LoadAdaptersAsync(selectedAdapterId);
    }

    private void LanAdapterCombo_OnDropDownOpened(object? sender, EventArgs e)
    {
        // Records the adapter id at open time; it is compared with the selection when the dropdown
        // closes.
        _lanAdapterComboSnapshotId = SelectedAdapter?.AdapterId;
    }

    private void LanAdapterCombo_OnDropDownClosed(object? sender, EventArgs e)
    {
        // Proceeds only when the sender is a ComboBox whose selected item is a LanAdapterOption.
        if (sender is not ComboBox { SelectedItem: LanAdapterOption adapter })
            return;
        ApplyPreferredAdapterAfterUserDropdownCommit(adapter, _lanAdapterComboSnapshotId);
    }

    /// <summary>
    /// A click anywhere outside the focused TextBox pushes its text to the bound property and moves
    /// focus away. Because this is the tunneling preview event, it runs before the clicked element
    /// handles the mouse down.
    /// </summary>
    private void RootGrid_PreviewMouseDown(object? sender, MouseButtonEventArgs e)
    {
        if (Keyboard.FocusedElement is not TextBox tb)
            return;

        if (e.OriginalSource is not DependencyObject src)
            return;

        if (IsWithinTextBox(tb, src))
            return;

        CommitTextBoxTextBinding(tb);
        MoveKeyboardFocusToPageSurface();
    }

    /// <summary>
    /// Walks up the visual tree from the click source and returns true if it reaches the TextBox.
    /// </summary>
    private static bool IsWithinTextBox(TextBox tb, DependencyObject src)
    {
        while (src != null)
        {
            if (src == tb)
                return true;
            src = System.Windows.Media.VisualTreeHelper.GetParent(src);
        }

        return false;
    }

    /// <summary>
    /// Enter commits the suffix and leaves the box; marking the event handled stops further
    /// processing of the key.
    /// </summary>
    private void RemoteCardSuffixTextBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
            return;

        CommitTextBoxTextBinding(RemoteCardSuffixTextBox);
        MoveKeyboardFocusToPageSurface();
        e.Handled = true;
    }

    /// <summary>
    /// Does nothing when Text has no binding.
    /// </summary>
    private static void CommitTextBoxTextBinding(TextBox tb)
    {
        BindingExpression? be = BindingOperations.GetBindingExpression(tb, TextBox.TextProperty);
        be?.UpdateSource();
    }

    /// <summary>
    /// Focus returns false when the grid cannot take focus; in that case keyboard focus is cleared
    /// instead.
    /// </summary>
    private void MoveKeyboardFocusToPageSurface()
    {
        if (!RootGrid.Focus())
            Keyboard.ClearFocus();
    }

    /// <summary>
    /// Rejects the whole text input if any character is not an ASCII letter; for example, "a1" is
    /// dropped entirely rather than inserting "a".
    /// </summary>
    private void RemoteCardSuffixTextBox_PreviewTextInput(object? sender, TextCompositionEventArgs e)
    {
        var t = e.Text;
        for (var i = 0; i < t.Length; i++)
        {
            if (!IsEnglishLetter(t[i]))
            {
                e.Handled = true;
                break;
            }
        }
    }

    /// <summary>
    /// Pasted Unicode text is reduced to its letters, so "ab1c" pastes as "abc". Text that cannot
    /// be read, or that has no letters (such as "123"), cancels the paste.
    /// </summary>
    private void RemoteCardSuffixTextBox_OnPaste(object? sender, DataObjectPastingEventArgs e)
    {
        if (!e.DataObject.GetDataPresent(DataFormats.UnicodeText))
            return;
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string raw)
        {
            e.CancelCommand();
            return;
        }

        var filtered = FilterToEnglishLetters(raw);
        if (filtered.Length == 0)
        {
            e.CancelCommand();
            return;
        }

        e.DataObject = new DataObject(DataFormats.UnicodeText, filtered);
    }

    /// <summary>
    /// Matches only ASCII a-z and A-Z, so accented letters such as 'é' are rejected.
    /// </summary>
    private static bool IsEnglishLetter(char c) =>
        c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    private static string FilterToEnglishLetters(string text)
    {
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (IsEnglishLetter(c))
                sb.Append(c);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Radios are synced on every change, including during load, but the key is saved only outside
    /// load and only when the display text maps to a known key.
    /// </summary>
    partial void OnSelectedCabinetPositionChanged(string value)
    {
        SyncMachineRadiosFromSelection();
        if (_isLoading || string.IsNullOrEmpty(value))
            return;
        var key = GetCabinetPositionKey(value);
        if (key is not null)
            _configService.SaveCabinetPosition(key);
    }

    /// <summary>
    /// No save happens while the region is forced or loading. After saving, the slider is re-read
    /// from the config, because it shows the stored free play and coin values.
    /// </summary>
    partial void OnSelectedRegionChanged(string value)
    {
        SyncRegionRadiosFromSelection();
        if (_isRegionForced || _isLoading || string.IsNullOrEmpty(value))
            return;
        var key = GetRegionKey(value);
        if (key is not null)
        {
            _configService.SaveRegion(key);
            Thread.Sleep(10);
            ApplyCoinToCreditSliderFromConfig();
        }
    }

    /// <summary>
    /// Keeps the combined card visibility in step with this flag.
    /// </summary>
    partial void OnIsAimeioReaderSectionVisibleChanged(bool value)
    {
        OnPropertyChanged(nameof(AimeioReaderCardVisible));
    }

    /// <summary>
    /// Raises the dependent enable flags first. Outside load, a known key is saved. Every mode
    /// except IO4 resets the angle, and the FFB default is applied: off and saved for Keyboard or
    /// IO4, on for Gamepad or Wheel.
    /// </summary>
    partial void OnSelectedInputModeChanged(string value)
    {
        SyncInputRadiosFromSelection();
        OnPropertyChanged(nameof(InputRatioEnabled));
        OnPropertyChanged(nameof(FfbToggleEnabled));
        if (_isLoading || string.IsNullOrEmpty(value))
            return;
        var key = GetInputModeKey(value);
        if (key is not null)
        {
            _configService.SaveInputMode(key);
            Thread.Sleep(10);
            if (key != "Io4Board")
            {
                // Wheel gets 98 and Keyboard or Gamepad get 128; the value is saved directly as
                // well as through OnAngleChanged.
                var defaultAngle = key == "Wheel" ? 98 : 128;
                Angle = defaultAngle;
                _configService.SaveAngle(defaultAngle);
            }

            // 键盘或 IO4 强制关振动；手柄/方向盘默认开振动。
            if (key is "Keyboard" or "Io4Board")
            {
                SetFfbOffAndPersist();
            }
            else if (key is "Gamepad" or "Wheel")
            {
                EnableFfbIfNeeded();
            }
        }
    }

    /// <summary>
    /// An out-of-range value is clamped and reassigned, which re-enters this handler with the
    /// clamped value; for example, -1 becomes 0 and saves free play. A value of 0 turns on free
    /// play and leaves the stored coin count as it is; 5 turns free play off and saves 5.
    /// </summary>
    partial void OnCoinToCreditSliderValueChanged(int value)
    {
        if (_isLoading)
            return;

        var clamped = Math.Clamp(value, 0, 9);
        if (clamped != value)
        {
            CoinToCreditSliderValue = clamped;
            return;
        }

        if (clamped == 0)
        {
            _configService.SaveFreeplayEnabled(true);
            return;
        }

        _configService.SaveFreeplayEnabled(false);
        _configService.SaveCoinToCredit(clamped);
    }

    /// <summary>
    /// Only the radio being switched on acts; the false change from the sibling radio is ignored.
    /// The radio sets SelectedRegion, whose handler does the saving.
    /// </summary>
    partial void OnRegionJapanRadioChanged(bool value)
    {
        if (_syncingRegionRadios || _isLoading || !value)
            return;
        SelectedRegion = _localizationService.GetString(_regionKeys["Japan"]);
    }

    partial void OnRegionInternationalRadioChanged(bool value)
    {
        if (_syncingRegionRadios || _isLoading || !value)
            return;
        SelectedRegion = _localizationService.GetString(_regionKeys["International"]);
    }

    /// <summary>
    /// Same pattern as the region radios: a radio being checked sets the localized position, and
    /// OnSelectedCabinetPositionChanged saves it.
    /// </summary>
    partial void OnCabinetPositionSingleRadioChanged(bool value)
    {
        if (_syncingMachineRadios || _isLoading || !value)
            return;
        SelectedCabinetPosition = _localizationService.GetString(_cabinetPositionKeys["Single"]);
    }

    partial void OnCabinetPositionHost1RadioChanged(bool value)
    {
        if (_syncingMachineRadios || _isLoading || !value)
            return;
        SelectedCabinetPosition = _localizationService.GetString(_cabinetPositionKeys["Host1"]);
    }

    partial void OnCabinetPositionClient2RadioChanged(bool value)
    {
        if (_syncingMachineRadios || _isLoading || !value)
            return;
        SelectedCabinetPosition = _localizationService.GetString(_cabinetPositionKeys["Client2"]);
    }

    partial void OnCabinetPositionClient3RadioChanged(bool value)
    {
        if (_syncingMachineRadios || _isLoading || !value)
            return;
        SelectedCabinetPosition = _localizationService.GetString(_cabinetPositionKeys["Client3"]);
    }

    partial void OnCabinetPositionClient4RadioChanged(bool value)
    {
        if (_syncingMachineRadios || _isLoading || !value)
            return;
        SelectedCabinetPosition = _localizationService.GetString(_cabinetPositionKeys["Client4"]);
    }

    /// <summary>
    /// Same pattern for the input mode radios; OnSelectedInputModeChanged applies the angle and FFB
    /// defaults.
    /// </summary>
    partial void OnInputModeKeyboardRadioChanged(bool value)
    {
        if (_syncingInputRadios || _isLoading || !value)
            return;
        SelectedInputMode = _localizationService.GetString(_inputModeKeys["Keyboard"]);
    }

    partial void OnInputModeGamepadRadioChanged(bool value)
    {
        if (_syncingInputRadios || _isLoading || !value)
            return;
        SelectedInputMode = _localizationService.GetString(_inputModeKeys["Gamepad"]);
    }

    partial void OnInputModeWheelRadioChanged(bool value)
    {
        if (_syncingInputRadios || _isLoading || !value)
            return;
        SelectedInputMode = _localizationService.GetString(_inputModeKeys["Wheel"]);
    }

    /// <summary>
    /// IO4 is set with its fixed display name rather than a localized string.
    /// </summary>
    partial void OnInputModeIo4BoardRadioChanged(bool value)
    {
        if (_syncingInputRadios || _isLoading || !value)
            return;
        SelectedInputMode = InputModeIo4DisplayName;
    }

    /// <summary>
    /// Applies the toggle to the firewall and flips the toggle back when SetFirewallStatus reports
    /// failure or throws.
    /// </summary>
    partial void OnFirewallEnabledChanged(bool value)
    {
        if (_suppressFirewallToggleFromLoad)
            return;
        try
        {
            var success = _firewallService.SetFirewallStatus(value);
            if (!success)
                RevertFirewallToggle(!value);
        }
        catch
        {
            RevertFirewallToggle(!value);
        }
    }

    private void RevertFirewallToggle(bool previous)
    {
        _suppressFirewallToggleFromLoad = true;
        try
        {
            FirewallEnabled = previous;
        }
        finally
        {
            _suppressFirewallToggleFromLoad = false;
        }
    }

    /// <summary>
    /// When turning on, a valid suffix is ensured first, taken from the registry or newly generated
    /// and stored, and then the reader config is saved. Turning off saves the disabled state with
    /// the current suffix.
    /// </summary>
    partial void OnAimeioReaderEnabledChanged(bool value)
    {
        OnPropertyChanged(nameof(AimeioReaderCardVisible));
        if (_isLoading)
            return;
        if (value)
        {
            if (!ConfigService.IsValidAimeRemoteSuffix(RemoteCardSuffix))
            {
                var fromReg = _configService.ReadAimeRemoteCardSuffixRegistry();
                if (ConfigService.IsValidAimeRemoteSuffix(fromReg))
                {
                    RemoteCardSuffix = fromReg;
                }
                else
                {
                    var gen = GenerateRandomAimeSuffix();
                    _configService.SaveAimeRemoteCardSuffixRegistry(gen);
                    RemoteCardSuffix = gen;
                }
            }

            _configService.SaveAimeioReader(true, RemoteCardSuffix);
        }
        else
        {
            _configService.SaveAimeioReader(false, RemoteCardSuffix);
        }
    }

    partial void OnRemoteCardSuffixChanged(string value)
    {
        // Filtering runs even during load. Reassigning re-enters this handler with the filtered
        // text, so "ab-c" becomes "abc" and the save then happens in that second call.
        var filtered = FilterToEnglishLetters(value);
        if (filtered != value)
        {
            RemoteCardSuffix = filtered;
            return;
        }

        if (_isLoading)
            return;
        // Only suffixes that pass IsValidAimeRemoteSuffix are saved. The registry copy is always
        // updated, while the reader config is updated only when the reader is enabled.
        if (ConfigService.IsValidAimeRemoteSuffix(filtered))
        {
            _configService.SaveAimeRemoteCardSuffixRegistry(filtered);
            if (AimeioReaderEnabled)
                _configService.SaveAimeioReader(true, filtered);
        }
    }

    partial void OnAngleChanged(int value)
    {
        // Every change outside load is saved.
        if (!_isLoading)
            _configService.SaveAngle(value);
    }

    partial void OnFfbEnabledChanged(bool value)
    {
        // Not saved while the toggle is disabled; the Keyboard and IO4 paths save false
        // themselves.
        if (!_isLoading && FfbToggleEnabled)
            _configService.SaveFfbEnabled(value);
    }
}
