/*
 * Backs the settings page and binds to itself as its own data context. The constructor fills a
 * fixed list of language codes, and the first navigation loads the version text, the saved or
 * detected language and the saved theme. Theme buttons run the generated ChangeTheme command,
 * which applies and saves a theme. Setting CurrentLanguage fires the generated change hook, which
 * saves and applies the language and relabels the list. The _isInitialized flag links the two
 * steps: loading runs once, and the hook stays silent while loading assigns the language.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GameLauncher.Services;
using Wpf.Ui.Abstractions.Controls;
using Wpf.Ui.Appearance;

namespace GameLauncher.Views.Pages
{
    /// <summary>
    /// Interaction logic for SettingsPage.xaml
    /// </summary>
    [INotifyPropertyChanged]
    public partial class SettingsPage : Page, INavigationAware
    {
        private readonly ConfigService _configService;
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// Stays false until InitializeViewModel finishes, so language assignments made during
        /// loading are not saved or applied by the change hook.
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// List entry that notifies when its display name changes; Code is the culture name that
        /// is saved and passed to the localization service.
        /// </summary>
        public class LanguageItem : ObservableObject
        {
            private string _displayName = string.Empty;

            public string Code { get; set; } = string.Empty;
            public string DisplayName
            {
                get => _displayName;
                set => SetProperty(ref _displayName, value);
            }
        }

        [ObservableProperty]
        private string _appVersion = string.Empty;

        [ObservableProperty]
        private ApplicationTheme _currentTheme = ApplicationTheme.Unknown;

        /// <summary>
        /// The generated change hook fires only when a new value differs from this one, so the
        /// detected or saved language is compared against it.
        /// </summary>
        [ObservableProperty]
        private string _currentLanguage = "zh-CN";

        [ObservableProperty]
        private ObservableCollection<LanguageItem> _availableLanguages = new();

        public SettingsPage(ConfigService configService, LocalizationService localizationService)
        {
            _configService = configService;
            _localizationService = localizationService;

            // Set before InitializeComponent so the XAML bindings resolve against this page's
            // generated properties when they load.
            DataContext = this;

            // 初始化语言列表
            InitializeLanguageList();

            InitializeComponent();
        }

        private void InitializeLanguageList()
        {
            // Cleared first so a repeated call cannot duplicate entries; these native names stand
            // until UpdateLanguageDisplayNames swaps in resource strings.
            AvailableLanguages.Clear();
            AvailableLanguages.Add(new LanguageItem { Code = "zh-CN", DisplayName = "简体中文" });
            AvailableLanguages.Add(new LanguageItem { Code = "zh-TW", DisplayName = "繁體中文" });
            AvailableLanguages.Add(new LanguageItem { Code = "ja-JP", DisplayName = "日本語" });
            AvailableLanguages.Add(new LanguageItem { Code = "en-US", DisplayName = "English" });
            AvailableLanguages.Add(new LanguageItem { Code = "es-ES", DisplayName = "Español" });
            AvailableLanguages.Add(new LanguageItem { Code = "fr-FR", DisplayName = "Français" });
            AvailableLanguages.Add(new LanguageItem { Code = "pt-BR", DisplayName = "Português" });
            AvailableLanguages.Add(new LanguageItem { Code = "ru-RU", DisplayName = "Русский" });
            AvailableLanguages.Add(new LanguageItem { Code = "de-DE", DisplayName = "Deutsch" });
            AvailableLanguages.Add(new LanguageItem { Code = "ko-KR", DisplayName = "한국어" });
            AvailableLanguages.Add(new LanguageItem { Code = "it-IT", DisplayName = "Italiano" });
            AvailableLanguages.Add(new LanguageItem { Code = "vi-VN", DisplayName = "Tiếng Việt" });
            AvailableLanguages.Add(new LanguageItem { Code = "th-TH", DisplayName = "ไทย" });
        }

        public Task OnNavigatedToAsync()
        {
            // Navigation may happen many times, but the saved settings are read only on the first
            // visit.
            if (!_isInitialized)
                InitializeViewModel();

            return Task.CompletedTask;
        }

        public Task OnNavigatedFromAsync()
        {
            return Task.CompletedTask;
        }

        private void InitializeViewModel()
        {
            CurrentTheme = ApplicationThemeManager.GetAppTheme();
            AppVersion = $"GameLauncher by Jordan Lee - V{GetAssemblyVersion()}";

            // 读取配置文件中的语言（优先级最高）
            string savedLanguage = _configService.ReadLanguage();

            // An empty saved value marks a first run; the detected language is shown but not
            // written back, because _isInitialized is still false and the hook returns early.
            if (string.IsNullOrEmpty(savedLanguage))
            {
                // 1. 如果配置文件为空，说明是第一次运行
                // 2. 获取系统语言信息
                string detectedLanguage = _localizationService.DetectSystemLanguage();
                CurrentLanguage = detectedLanguage;
                // 注意：这里不应该保存系统语言，应该让用户手动选择并保存
                // 否则第二次启动会认为用户已经选择了系统语言
            }
            else
            {
                // 使用配置文件中保存的语言
                CurrentLanguage = savedLanguage;
            }

            // 加载主题设置
            string savedTheme = _configService.ReadTheme();
            // Only the exact strings Light and Dark are recognized; any other saved value leaves
            // the theme reported by ApplicationThemeManager.
            if (!string.IsNullOrEmpty(savedTheme))
            {
                if (savedTheme == "Light")
                    CurrentTheme = ApplicationTheme.Light;
                else if (savedTheme == "Dark")
                    CurrentTheme = ApplicationTheme.Dark;
            }

            // 更新语言列表的显示名称（根据当前语言）
            UpdateLanguageDisplayNames();

            _isInitialized = true;
        }

        private static string GetAssemblyVersion()
        {
            var informationVersion = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>();
            if (informationVersion != null && !string.IsNullOrEmpty(informationVersion.InformationalVersion))
                return informationVersion.InformationalVersion;
            // Without the attribute the version text ends in a bare V.
            return string.Empty;
        }

        [RelayCommand]
        private void OnChangeTheme(string parameter)
        {
            ApplicationTheme theme;
            string themeString;

            // Any parameter other than theme_light selects Dark.
            if (parameter == "theme_light")
            {
                theme = ApplicationTheme.Light;
                themeString = "Light";
            }
            else
            {
                theme = ApplicationTheme.Dark;
                themeString = "Dark";
            }

            // Choosing the active theme again skips both reapplying it and rewriting the
            // configuration.
            if (CurrentTheme == theme)
                return;

            ApplicationThemeManager.Apply(theme);
            CurrentTheme = theme;

            // 保存主题到配置文件
            _configService.SaveTheme(themeString);
        }

        private void UpdateLanguageDisplayNames()
        {
            // Each key is built from the mapped name, for example ja-JP gives
            // SettingsLanguageJapanese.
            foreach (var lang in AvailableLanguages)
            {
                // 构建 XAML 资源键名
                string xamlKey = $"SettingsLanguage{GetLanguageKey(lang.Code)}";
                // 从 XAML 资源字典动态获取显示名称
                lang.DisplayName = _localizationService.GetString(xamlKey);
            }
        }

        private string GetLanguageKey(string code)
        {
            // An unknown code falls back to English, so it reuses the English label key instead of
            // failing.
            return code switch
            {
                "zh-CN" => "Chinese",
                "zh-TW" => "TraditionalChinese",
                "ja-JP" => "Japanese",
                "en-US" => "English",
                "es-ES" => "Spanish",
                "fr-FR" => "French",
                "pt-BR" => "Portuguese",
                "ru-RU" => "Russian",
                "de-DE" => "German",
                "ko-KR" => "Korean",
                "it-IT" => "Italian",
                "vi-VN" => "Vietnamese",
                "th-TH" => "Thai",
                _ => "English"
            };
        }

        /// <summary>
        /// 当 CurrentLanguage 改变时，自动保存到配置文件
        /// </summary>
        partial void OnCurrentLanguageChanged(string value)
        {
            // Order matters: the language is saved, then applied, and only then are the labels
            // reread, so the names are fetched after the switch.
            if (!_isInitialized || string.IsNullOrEmpty(value))
                return;

            // 保存到配置文件（持久化）
            _configService.SaveLanguage(value);

            // 应用到 LanguageManager（通知所有 UI 组件更新）
            _localizationService.SetLanguage(value);

            // 更新语言列表显示
            UpdateLanguageDisplayNames();
        }
    }
}
