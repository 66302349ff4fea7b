/*
 * 机台启动器入口：建立通用主机并注册服务、页面和窗口；主机启动时由 ApplicationHostService
 * 显示主窗口并导航到主页。界面文字按当前语言放入应用资源，XAML 以 DynamicResource 引用，
 * 切换语言时随之更新。
 */
using System.Collections;
using System.Globalization;
using System.Windows;
using GameLauncher.Resources;
using GameLauncher.Services;
using GameLauncher.Views.Pages;
using GameLauncher.Views.Windows;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Wpf.Ui;
using Wpf.Ui.Abstractions;

namespace GameLauncher;

public partial class App : Application
{
    /// <summary>
    /// Built in a static initializer, so Services works in Main before any App exists; the content
    /// root is the executable's folder, so configuration is read from there rather than from the
    /// working directory.
    /// </summary>
    private static readonly IHost _host = Host.CreateDefaultBuilder()
        .UseContentRoot(AppContext.BaseDirectory)
        .ConfigureServices((context, services) =>
        {
            services.AddHostedService<ApplicationHostService>();

            services.AddSingleton<INavigationViewPageProvider, PageProvider>();
            services.AddSingleton<INavigationService, NavigationService>();
            services.AddSingleton<ISnackbarService, SnackbarService>();

            services.AddSingleton<ConfigService>();
            services.AddSingleton<LocalizationService>();
            // The factory runs on first resolution; only a missing DacApi:BaseUrl key (null) falls
            // back to the default, while an empty value is passed through as is.
            services.AddSingleton(_ => new DACApiService(context.Configuration["DacApi:BaseUrl"] ?? DACApiService.DefaultBaseUrl));
            services.AddSingleton<UpdateService>();
            services.AddSingleton<GameService>();
            services.AddSingleton<FileCleanupService>();
            services.AddSingleton<LanNetworkService>();
            services.AddSingleton<WindowsFirewallService>();

            // HomePage 注入的 MainWindow 必须是主机显示的同一个窗口
            services.AddSingleton<MainWindow>();
            // A factory returning the MainWindow singleton, so both service types share one window
            // instance.
            services.AddSingleton<INavigationWindow>(sp => sp.GetRequiredService<MainWindow>());
            // Transient: every resolution creates a new UpdateWindow.
            services.AddTransient<UpdateWindow>();

            services.AddSingleton<HomePage>();
            services.AddSingleton<SimulationPage>();
            services.AddSingleton<GraphicsPage>();
            services.AddSingleton<KeyboardPage>();
            services.AddSingleton<GamepadPage>();
            services.AddSingleton<SteeringWheelPage>();
            services.AddSingleton<SettingsPage>();
        })
        .Build();

    public static IServiceProvider Services => _host.Services;

    [STAThread]
    public static void Main()
    {
        // A named mutex in the Local namespace makes the check per user session; the using keeps
        // it held until Run returns.
        using var mutex = new Mutex(true, @"Local\GameLauncher.Cabinet", out var isFirstInstance);
        if (!isFirstInstance)
        {
            // The host is built but not started here; only LocalizationService is resolved, so the
            // message appears in the current language.
            var localization = Services.GetRequiredService<LocalizationService>();
            MessageBox.Show(localization.GetString("MessageApplicationAlreadyRunning"), localization.GetString("ApplicationTitle"));
            return;
        }

        new App().Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        var localization = Services.GetRequiredService<LocalizationService>();
        // Strings are set before the host starts, so the window shown at startup already finds its
        // resources; Dispatcher.Invoke runs later updates on the UI thread.
        ApplyStrings(localization);
        localization.LanguageChanged += (_, _) => Dispatcher.Invoke(() => ApplyStrings(localization));

        await _host.StartAsync();
    }

    protected override async void OnExit(ExitEventArgs e)
    {
        await _host.StopAsync();
        _host.Dispose();
        base.OnExit(e);
    }

    /// <summary>把所有界面字符串（当前语言）放入应用资源。</summary>
    private void ApplyStrings(LocalizationService localization)
    {
        // The invariant-culture set serves only as the list of keys; if none is found, no strings
        // are applied.
        var keys = Strings.ResourceManager.GetResourceSet(CultureInfo.InvariantCulture, true, true);
        if (keys == null)
            return;
        foreach (DictionaryEntry entry in keys)
        {
            var key = (string)entry.Key;
            // Values come from LocalizationService in the current language; replacing the entry
            // refreshes DynamicResource references.
            Resources[key] = localization.GetString(key);
        }
    }

    /// <summary>导航页面由容器提供。</summary>
    private sealed class PageProvider(IServiceProvider services) : INavigationViewPageProvider
    {
        /// <summary>
        /// Returns null for a page type not registered in the container.
        /// </summary>
        public object? GetPage(Type pageType) => services.GetService(pageType);
    }
}
