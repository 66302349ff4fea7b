/*
 * Loads a notice page into the embedded browser and runs sign-in through the API service. A
 * successful sign-in fills two observable lists, machine serials and card codes, which the page's
 * list views bind to, and the selected entries are written into the main window's KeyChip and Aime
 * properties. SyncUIState works out which panels and boxes are visible from the main window's
 * IsLoggedIn and IsCabinetMode flags, and every state change calls it last. Cabinet mode is saved
 * through the config service; while it is on, automatic sign-in is skipped and saved credentials
 * are wiped. Events from the main window and the localization service fold the bottom bar, adopt
 * card codes assigned from elsewhere, and redraw localized text and the version label.
 */
using GameLauncher.Services;
using GameLauncher.Views.Windows;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Controls;

namespace GameLauncher.Views.Pages
{
    public partial class HomePage : System.Windows.Controls.Page, INavigationAware
    {
        private readonly DACApiService _dacApi;
        private readonly ConfigService _config;
        private readonly LocalizationService _local;
        private readonly UpdateService _updateService;
        /// <summary>
        /// Starts false to match the markup, where ExpandedAreaRow is zero high and ExpandedArea is
        /// collapsed; the toggle and the launch handler read it to decide which way to switch.
        /// </summary>
        private bool _isControlBarExpanded = false;
        /// <summary>
        /// Set only on a "banned" login answer; while true, LoginButton_Click refuses to call the
        /// server and its finally block leaves the button disabled until the delayed reset clears
        /// it.
        /// </summary>
        private bool _isLoginBanned;
        private GameFileVersionResult? _lastVersionResult;
        /// <summary>
        /// LoadWebPage navigates the browser here once, from the constructor.
        /// </summary>
        public string WebViewSource => "https://notice.example/DACLauncher/notice";
        /// <summary>
        /// The page keeps no copies of IsLoggedIn, IsCabinetMode, KeyChip or Aime; it reads and
        /// writes them on this window.
        /// </summary>
        public MainWindow MainVM { get; }

        /// <summary>
        /// Both navigation hooks do nothing, so all setup happens once in the constructor rather
        /// than on each visit to the page.
        /// </summary>
        public Task OnNavigatedToAsync() => Task.CompletedTask;

        public Task OnNavigatedFromAsync() => Task.CompletedTask;

        /// <summary>
        /// Item source of KeyChipListView; PerformLogin refills it, and logout and cabinet mode
        /// empty it.
        /// </summary>
        public ObservableCollection<string> KeyChipList { get; } = new ObservableCollection<string>();
        /// <summary>
        /// Holds the server's card codes followed by one localized "register new card" entry, which
        /// stays last while logged in; the property-change and language handlers rely on that
        /// position.
        /// </summary>
        public ObservableCollection<string> CardList { get; } = new ObservableCollection<string>();

        public HomePage(MainWindow mainWindow, DACApiService dacApi, ConfigService config, LocalizationService localizationService, UpdateService updateService)
        {
            MainVM = mainWindow;
            _dacApi = dacApi;
            _config = config;
            _local = localizationService;
            _updateService = updateService;
            // The data context is set before InitializeComponent so the markup's KeyChipList and
            // CardList bindings resolve against this page.
            DataContext = this;
            InitializeComponent();

            // 订阅启动完成事件，收起控制栏显示浏览器
            MainVM.LaunchGameCompleted += OnLaunchGameCompleted;
            // Watching Aime on the main window lets a card code assigned outside this page show up
            // in CardList.
            MainVM.PropertyChanged += OnMainVMPropertyChanged;
            _local.LanguageChanged += OnLanguageChanged;

            LoadWebPage();

            // 设置账号密码框不接受输入法输入
            InputMethod.SetIsInputMethodEnabled(AccountTextBox, false);
            InputMethod.SetIsInputMethodEnabled(AccountPasswordBox, false);

            // 配置文件存在时，隐藏卡号输入框
            if (_config.IsConfigZhJsonPresent())
            {
                CardLabelText.Visibility = Visibility.Collapsed;
                CardBox.Visibility = Visibility.Collapsed;
            }

            // 初始化状态
            MainVM.IsLoggedIn = false;

            // 尝试加载保存的账号
            var savedAccount = _config.LoadSavedAccount();
            // Only the account box is prefilled here; AutoLoginAsync loads the full credential
            // separately.
            if (savedAccount != null)
            {
                AccountTextBox.Text = savedAccount;
            }

            // 尝试加载之前保存的机台模式
            if (_config.LoadCabinetMode())
            {
                // IsCabinetMode is set before IsChecked, so the Checked handler sees the flag
                // already true and returns without showing the warning dialog.
                MainVM.IsCabinetMode = true;
                CabinetModeToggle.IsChecked = true;
            }
            else
            {
                // Started without awaiting; AutoLoginAsync catches its own exceptions, and it only
                // runs outside cabinet mode.
                _ = AutoLoginAsync();
            }

            // Runs with IsLoggedIn false, so the login panel shows until a successful auto-login
            // calls PerformLogin, which syncs again.
            SyncUIState();
            // The version check runs in both modes and does not wait for sign-in.
            _ = CheckGameVersionAsync();
        }

        /// <summary>
        /// 启动时自动使用保存的凭据登录。
        /// </summary>
        private async Task AutoLoginAsync()
        {
            var cred = _config.LoadCredential();
            if (cred == null) return;

            var (account, password) = cred.Value;
            // Logout stores the account with an empty password, so after a logout this returns
            // without contacting the server.
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(password)) return;

            try
            {
                var result = await _dacApi.LoginAsync(account, password);
                if (result.Status == "success")
                {
                    // PerformLogin runs on the page's dispatcher thread, which owns the controls
                    // and bound collections it changes.
                    Dispatcher.Invoke(() => PerformLogin(result));
                }
                else if (result.Status == "auth_banned")
                {
                    // Only an account ban wipes the stored credential; every other status,
                    // "banned" included, leaves it for the next startup.
                    _config.ClearCredential();
                }
            }
            catch
            {
                // 失败时静默忽略
            }
        }

        /// <summary>
        /// MainWindow 的 Aime 属性改变时，将新卡号加入卡号列表并选中
        /// </summary>
        private void OnMainVMPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(MainWindow.Aime))
                return;

            var scannedCard = MainVM.Aime;
            // Empty values, the placeholder text and codes already listed are ignored, so
            // PerformLogin's and the list handler's own writes to Aime never add duplicates.
            if (string.IsNullOrEmpty(scannedCard) || scannedCard == _local.GetString("HomeRegisterNewCard") || CardList.Contains(scannedCard))
                return;

            var insertIndex = 0;
            var lastIndex = CardList.Count - 1;
            // With [A, B, placeholder], lastIndex is 2 and a new code C gives [A, B, C,
            // placeholder] with index 2 selected; an empty list, as after logout, takes the else
            // branch and inserts at 0.
            if (lastIndex >= 0 && CardList[lastIndex] == _local.GetString("HomeRegisterNewCard"))
            {
                CardList.Insert(lastIndex, scannedCard);
                insertIndex = lastIndex;
            }
            else
            {
                CardList.Insert(0, scannedCard);
                insertIndex = 0;
            }

            // The selection is queued on the dispatcher so it runs after this change notification
            // returns; it raises CardListView_SelectionChanged, which writes the same code back to
            // Aime.
            Dispatcher.InvokeAsync(() => CardListView.SelectedIndex = insertIndex);
        }

        private void OnLanguageChanged(object? sender, EventArgs e)
        {
            // 更新"注册新卡号"列表项
            if (MainVM.IsLoggedIn && CardList.Count > 0)
            {
                // Overwrites the last entry in place, relying on the placeholder always being last
                // while logged in.
                var lastIndex = CardList.Count - 1;
                CardList[lastIndex] = _local.GetString("HomeRegisterNewCard");
            }
            // The version label is built from localized strings, so a fresh check redraws it in
            // the new language.
            _ = CheckGameVersionAsync();
        }

        private void LoadWebPage()
        {
            try
            {
                if (!string.IsNullOrEmpty(WebViewSource))
                    WebBrowser.Navigate(new Uri(WebViewSource));
            }
            catch
            {
                // 加载失败不中断启动
            }
        }

        /// <summary>
        /// 展开/收起底部控制栏（手动切换）
        /// </summary>
        private void ToggleControlBar_Click(object sender, RoutedEventArgs e)
        {
            if (_isControlBarExpanded)
                CollapseControlBar();
            else
                ExpandControlBar();
        }

        /// <summary>
        /// 展开底部控制栏
        /// </summary>
        private void ExpandControlBar()
        {
            _isControlBarExpanded = true;
            // With the browser row at zero and the bar row set to star, the control area takes the
            // whole page height, and the inner expanded row fills whatever the auto row leaves.
            BrowserRow.Height = new GridLength(0);
            ControlBarRow.Height = new GridLength(1, GridUnitType.Star);
            ExpandedAreaRow.Height = new GridLength(1, GridUnitType.Star);
            ExpandedArea.Visibility = Visibility.Visible;
            ControlBarBorder.Margin = new Thickness(0);
            ToggleControlBarButton.Icon = new SymbolIcon(SymbolRegular.ChevronDown24);
        }

        /// <summary>
        /// 收起底部控制栏
        /// </summary>
        private void CollapseControlBar()
        {
            _isControlBarExpanded = false;
            BrowserRow.Height = new GridLength(1, GridUnitType.Star);
            ControlBarRow.Height = GridLength.Auto;
            ExpandedAreaRow.Height = new GridLength(0);
            ExpandedArea.Visibility = Visibility.Collapsed;
            // These values match the markup's starting layout, so collapsing returns the page to
            // how it first appears.
            ControlBarBorder.Margin = new Thickness(0, 24, 0, 0);
            ToggleControlBarButton.Icon = new SymbolIcon(SymbolRegular.ChevronUp24);
        }

        /// <summary>
        /// 监听游戏启动完成事件
        /// </summary>
        private void OnLaunchGameCompleted(object? sender, bool success)
        {
            // Whichever thread raises the event, the layout change runs on the page's dispatcher.
            Dispatcher.Invoke(() =>
            {
                // A successful launch folds the bar to show the browser, and a failed one opens it
                // so the controls are in view; the flag checks skip a layout pass that would
                // change nothing.
                if (success)
                {
                    if (_isControlBarExpanded)
                        CollapseControlBar();
                }
                else
                {
                    if (!_isControlBarExpanded)
                        ExpandControlBar();
                }
            });
        }

        // ---------- 登录 ----------

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            var account = AccountTextBox.Text;
            var password = AccountPasswordBox.Password;
            // Whitespace-only input is rejected here, while AutoLoginAsync only rejects empty
            // values.
            if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(password))
            {
                ShowLoginStatus(_local.GetString("HomeEnterAccountAndPassword"), true);
                return;
            }

            // Field validation comes first, so empty fields show the input message even during a
            // lockout.
            if (_isLoginBanned)
            {
                ShowLoginStatus(_local.GetString("HomeTooManyAttempts"), true);
                return;
            }

            // Disabling before the await keeps a second click or Enter from sending another
            // request; the finally block re-enables the button.
            SetLoginEnabled(false);

            try
            {
                var result = await _dacApi.LoginAsync(account, password);

                switch (result.Status)
                {
                    case "success":
                        // The credential is saved only on success, and before PerformLogin empties
                        // the password box.
                        _config.SaveCredential(account, password);
                        PerformLogin(result);
                        break;
                    case "error":
                    case "auth_failed":
                        var msg = _local.GetString("HomeInvalidCredentials");
                        // If Remaining is 2, the invalid-credentials text is followed by the
                        // remaining-attempts template filled with 2.
                        if (result.Remaining.HasValue)
                            msg += string.Format(_local.GetString("HomeRemainingAttempts"), result.Remaining.Value);
                        ShowLoginStatus(msg, true);
                        break;
                    case "banned":
                        _isLoginBanned = true;
                        ShowLoginStatus(_local.GetString("HomeTooManyAttempts"), true);
                        // The lockout lasts five minutes from this answer; the continuation
                        // returns to the dispatcher to reset the flag, re-enable the button and
                        // hide the message.
                        _ = Task.Delay(TimeSpan.FromMinutes(5)).ContinueWith(_ =>
                        {
                            Dispatcher.Invoke(() =>
                            {
                                _isLoginBanned = false;
                                SetLoginEnabled(true);
                                ClearLoginStatus();
                            });
                        });
                        // The finally block still runs, but with the flag set it leaves the button
                        // disabled.
                        return;
                    case "auth_banned":
                        ShowLoginStatus(_local.GetString("HomeAccountBanned"), true);
                        break;
                    case "network_error":
                        ShowLoginStatus(_local.GetString("HomeNetworkError"), true);
                        break;
                    case "timeout":
                        ShowLoginStatus(_local.GetString("HomeConnectionTimeout"), true);
                        break;
                    default:
                        ShowLoginStatus(_local.GetString("HomeServerError"), true);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Exceptions thrown by LoginAsync show their message inside the localized
                // template.
                ShowLoginStatus(string.Format(_local.GetString("HomeRequestException"), ex.Message), true);
            }
            finally
            {
                if (!_isLoginBanned)
                    SetLoginEnabled(true);
            }
        }

        private void PerformLogin(LoginResult result)
        {
            MainVM.IsLoggedIn = true;

            KeyChipList.Clear();
            foreach (var chip in result.MachineSerials)
                KeyChipList.Add(chip);

            CardList.Clear();
            foreach (var card in result.CardAccessCodes)
                CardList.Add(card);
            CardList.Add(_local.GetString("HomeRegisterNewCard"));

            // 选中当前 KeyChip 对应项，若无有效选中则默认选第一个
            if (result.MachineSerials.Count > 0)
            {
                // With serials [S1, S2] and KeyChip S2, idx is 1 and S2 stays selected; an unknown
                // KeyChip gives -1, so index 0 is chosen and KeyChip becomes S1.
                var idx = result.MachineSerials.IndexOf(MainVM.KeyChip);
                var selIdx = idx >= 0 ? idx : 0;
                MainVM.KeyChip = result.MachineSerials[selIdx];
                KeyChipListView.SelectedIndex = selIdx;
            }

            // The placeholder was just added, so this branch always runs.
            if (CardList.Count > 0)
            {
                var currentCardIdx = -1;
                if (!string.IsNullOrEmpty(MainVM.Aime))
                    currentCardIdx = result.CardAccessCodes.IndexOf(MainVM.Aime);

                var selIdx = currentCardIdx >= 0 ? currentCardIdx : 0;
                // With no card codes, CardList is only the placeholder: selIdx 0 is not below a
                // count of 0, so Aime is cleared and the placeholder is selected.
                if (selIdx < result.CardAccessCodes.Count)
                    MainVM.Aime = result.CardAccessCodes[selIdx];
                else
                    MainVM.Aime = string.Empty;
                CardListView.SelectedIndex = selIdx;
            }

            SyncUIState();
            // The password stays only in the saved credential, not in the box.
            AccountPasswordBox.Password = string.Empty;
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            MainVM.IsLoggedIn = false;
            KeyChipList.Clear();
            CardList.Clear();
            MainVM.KeyChip = string.Empty;
            MainVM.Aime = string.Empty;
            KeyChipBox.Password = string.Empty;
            CardBox.Password = string.Empty;
            // Together with the empty password stored below, this makes the next startup's
            // AutoLoginAsync stop at its empty-value check.
            AccountPasswordBox.Password = string.Empty;

            // 保留账号，清空密码
            if (!string.IsNullOrWhiteSpace(AccountTextBox.Text))
                _config.SaveCredential(AccountTextBox.Text, string.Empty);
            else
                _config.ClearCredential();

            SyncUIState();
        }

        // ---------- UI 辅助 ----------

        private void ShowLoginStatus(string message, bool isError)
        {
            LoginStatusText.Text = message;
            LoginStatusText.Foreground = isError
                ? new SolidColorBrush(Color.FromRgb(0xE8, 0x11, 0x23))
                : new SolidColorBrush(Color.FromRgb(0xCC, 0xCC, 0xCC));
            LoginStatusText.Visibility = Visibility.Visible;
        }

        private void ClearLoginStatus()
        {
            LoginStatusText.Visibility = Visibility.Collapsed;
        }

        private void SetLoginEnabled(bool enabled)
        {
            LoginButton.IsEnabled = enabled;
            // The caption is read from localization on each call, so it uses the language current
            // at that moment.
            LoginButton.Content = enabled ? _local.GetString("HomeLogin") : _local.GetString("HomeLoggingIn");
        }
        
        // ---------- 机台模式 ----------

        private void CabinetModeToggle_Checked(object sender, RoutedEventArgs e)
        {
            if (MainVM.IsCabinetMode) return; // 代码再赋值不触发
            // This is a modal OK/Cancel dialog, and any answer other than OK backs out.
            var result = System.Windows.MessageBox.Show(
                _local.GetString("HomeCabinetModeWarning"),
                _local.GetString("MessageWarning"),
                System.Windows.MessageBoxButton.OKCancel,
                System.Windows.MessageBoxImage.Warning);

            if (result != System.Windows.MessageBoxResult.OK)
            {
                // Unchecking is posted rather than done inline so it runs after this Checked event
                // finishes; the Unchecked handler then finds IsCabinetMode still false and
                // returns.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() => CabinetModeToggle.IsChecked = false));
                return;
            }

            SetCabinetMode(true);
        }

        private void CabinetModeToggle_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!MainVM.IsCabinetMode) return; // 代码再赋值不触发
            SetCabinetMode(false);
        }

        private void SetCabinetMode(bool enabled)
        {
            MainVM.IsCabinetMode = enabled;
            // Saved so the constructor can restore the mode on the next start.
            _config.SaveCabinetMode(enabled);

            if (enabled)
            {
                // Entering cabinet mode signs out and wipes the credential; leaving it does not
                // sign back in, and SyncUIState brings the login panel back.
                _config.ClearCredential();
                MainVM.IsLoggedIn = false;
                KeyChipList.Clear();
                CardList.Clear();
                AccountPasswordBox.Password = string.Empty;
            }

            SyncUIState();
        }

        /// <summary>
        /// 根据 IsLoggedIn / IsCabinetMode 状态同步 UI 显示
        /// </summary>
        private void SyncUIState()
        {
            // Cabinet mode takes priority over IsLoggedIn: both panels are hidden and the manual
            // KeyChip and card boxes are the only input.
            if (MainVM.IsCabinetMode)
            {
                LoginPanel.Visibility = Visibility.Collapsed;
                LoggedInPanel.Visibility = Visibility.Collapsed;
                KeyChipBox.IsEnabled = true;
                CardBox.IsEnabled = true;
                KeyChipBox.PlaceholderText = string.Empty;
                CardBox.PlaceholderText = string.Empty;
            }
            else if (MainVM.IsLoggedIn)
            {
                LoginPanel.Visibility = Visibility.Collapsed;
                LoggedInPanel.Visibility = Visibility.Visible;
                KeyChipBox.IsEnabled = false; // ListView 控制
                CardBox.IsEnabled = false;   // ListView 控制
                KeyChipBox.PlaceholderText = string.Empty;
                CardBox.PlaceholderText = string.Empty;
            }
            else
            {
                LoginPanel.Visibility = Visibility.Visible;
                LoggedInPanel.Visibility = Visibility.Collapsed;
                KeyChipBox.IsEnabled = false;
                CardBox.IsEnabled = false;
                KeyChipBox.PlaceholderText = _local.GetString("HomePleaseLoginFirst");
                CardBox.PlaceholderText = _local.GetString("HomePleaseLoginFirst");
            }

            // Every sync hides the status line, so a message shown before a sync does not survive
            // it.
            ClearLoginStatus();

            // 进入机台模式时自动收起底部区域
            if (MainVM.IsCabinetMode && _isControlBarExpanded)
                CollapseControlBar();
        }

        private void AccountBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                AccountPasswordBox.Focus();
        }

        private void AccountPasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter reuses the click handler, so the same validation, lockout and disabling apply.
            if (e.Key == Key.Enter && (LoginButton.IsEnabled || _isLoginBanned))
                LoginButton_Click(sender, e);
        }

        private void KeyChipListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // When a selection is cleared, for example as the list empties, SelectedItem is null
            // and KeyChip is left as it is.
            if (KeyChipListView.SelectedItem is string selected)
            {
                MainVM.KeyChip = selected;
            }
        }

        private void CardListView_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (CardListView.SelectedItem is string selected)
            {
                // Picking the placeholder clears Aime; the text comparison keeps working after a
                // language switch because OnLanguageChanged rewrites that entry.
                MainVM.Aime = (selected == _local.GetString("HomeRegisterNewCard")) ? string.Empty : selected;
            }
        }

        // ---------- 版本 ----------

        private async Task CheckGameVersionAsync()
        {
            try
            {
                // Runs at startup and after each language change; any failure hides the label
                // instead of showing stale text.
                var result = await _updateService.GetGameFileVersionAsync();
                _lastVersionResult = result;
                Dispatcher.Invoke(() => UpdateVersionDisplay(result));
            }
            catch
            {
                Dispatcher.Invoke(() => VersionInfoText.Visibility = Visibility.Collapsed);
            }
        }

        private void UpdateVersionDisplay(GameFileVersionResult result)
        {
            // Offline is tested before unknown, and both before an actual version; if none
            // applies, the label is hidden.
            if (result.IsOffline)
            {
                VersionInfoText.Text = _local.GetString("HomeVersionOffline");
                VersionInfoText.Foreground = new SolidColorBrush(Color.FromRgb(0xE8, 0xA0, 0x00));
                VersionInfoText.Visibility = Visibility.Visible;
            }
            else if (result.IsUnknown)
            {
                VersionInfoText.Text = _local.GetString("HomeVersionLabel") + " Unknown";
                // A resource reference ties the colour to the theme brush, so it follows theme
                // changes, unlike the fixed brush in the offline case.
                VersionInfoText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                VersionInfoText.Visibility = Visibility.Visible;
            }
            else if (!string.IsNullOrEmpty(result.Version))
            {
                VersionInfoText.Text = _local.GetString("HomeVersionLabel") + " " + result.Version;
                VersionInfoText.SetResourceReference(TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
                VersionInfoText.Visibility = Visibility.Visible;
            }
            else
            {
                VersionInfoText.Visibility = Visibility.Collapsed;
            }
        }
    }
}
