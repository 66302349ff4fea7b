/*
 * Runs once at host startup and brings the launcher up in a fixed order: it cleans files, applies
 * the saved theme, runs the ini overrides without a host value, and then shows the main window on
 * HomePage before StartAsync returns. A background task that is not awaited then fetches the init
 * JSON and runs the ini overrides again with its ChinaHost value. That task next checks for a
 * local update package and then for a server update, and it opens the update window on the UI
 * thread. Every step swallows its own errors, so no failure stops startup.
 */
using GameLauncher.Views.Pages;
using GameLauncher.Views.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Wpf.Ui;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;
using System;


namespace GameLauncher.Services;

public class ApplicationHostService : IHostedService
{
    private readonly IServiceProvider _serviceProvider;
    /// <summary>
    /// Set only by HandleActivationAsync, and only when no MainWindow is open yet. Otherwise it
    /// stays null.
    /// </summary>
    private INavigationWindow _navigationWindow;

    public ApplicationHostService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        // 清理不需要的文件
        CleanupUnwantedFiles();

        // 应用保存的主题设置
        ApplySavedTheme();

        // 应用启动期间的 ini 覆写逻辑
        ApplyStartupIniOverrides();

        // The theme was already applied before this call. HandleActivationAsync applies it again
        // once the window exists, so the Mica backdrop takes effect.
        await HandleActivationAsync();

        // 自动检查更新（后台静默检查）
        _ = Task.Run(async () =>
        {
            // Nothing awaits this task, so the 2-second delay only holds back the network and
            // update work. The window is already shown by now.
            await Task.Delay(2000); // 延迟2秒后开始检查，让界面先加载

            string? chinaHostFromApi = null;
            try
            {
                // 先预加载 API JSON 数据（等待数据加载完成后再检查更新）
                var dACApiService = _serviceProvider.GetService<DACApiService>();
                if (dACApiService != null)
                {
                    var json = await dACApiService.FetchInitAsync();
                    if (!string.IsNullOrEmpty(json))
                    {
                        // If the root has no "app" property, GetProperty throws. The same happens
                        // if ChinaHost is not a string, because GetString throws. The empty catch
                        // absorbs both, chinaHostFromApi stays null, and the ini override below
                        // then runs with null, just as at startup.
                        using var doc = System.Text.Json.JsonDocument.Parse(json);
                        // 提取 app.ChinaHost
                        var appElem = doc.RootElement.GetProperty("app");
                        chinaHostFromApi = appElem.TryGetProperty("ChinaHost", out var chElem) ? chElem.GetString() : null;
                    }
                }
            }
            catch { }

            // 使用专用方法进行同样的开机 ini 覆写 —— 统一调用以确保所有修改都在开机时执行（包括 ChinaHost）
            try { _serviceProvider.GetService<ConfigService>()?.ApplyStartupRegistryOverridesToIni(chinaHostFromApi); } catch { }

            // The local check runs first. Its dialog blocks this task until it is closed. The
            // server check then returns early if the local package file still exists, so a second
            // window does not follow.
            try
            {
                await CheckForLocalUpdateAsync();
                await CheckForServerUpdateAsync();
            }
            catch
            {
                // 静默处理错误，不影响应用正常启动
            }
        });
    }

    /// <summary>
    /// 应用程序启动时执行 ini 覆写
    /// </summary>
    private void ApplyStartupIniOverrides()
    {
        try
        {
            // Passes null because the remote ChinaHost is not known yet. The background task in
            // StartAsync repeats this call with the fetched value.
            _serviceProvider.GetService<ConfigService>()?.ApplyStartupRegistryOverridesToIni(null);
        }
        catch
        {
            // 静默处理错误，不影响应用正常启动
        }
    }

    /// <summary>
    /// 应用程序启动时清理不需要的文件
    /// </summary>
    private void CleanupUnwantedFiles()
    {
        try
        {
            var fileCleanupService = _serviceProvider.GetService<FileCleanupService>();
            if (fileCleanupService != null)
            {
                fileCleanupService.CleanupUnwantedFiles();
            }
        }
        catch
        {
            // 静默处理错误，不影响应用正常启动
        }
    }

    /// <summary>
    /// 应用保存的主题设置
    /// </summary>
    private void ApplySavedTheme()
    {
        try
        {
            var configService = _serviceProvider.GetService<ConfigService>();
            // Without a ConfigService nothing is applied, not even the system theme.
            if (configService == null) return;
            
            var savedTheme = configService.ReadTheme();
            
            // A saved value other than "Light" or "Dark" leaves the current theme as it is. Only a
            // null or empty value switches to following the system.
            if (!string.IsNullOrEmpty(savedTheme))
            {
                // 根据保存的主题设置应用主题
                if (savedTheme == "Light")
                {
                    ApplicationThemeManager.Apply(ApplicationTheme.Light, Wpf.Ui.Controls.WindowBackdropType.Mica);
                }
                else if (savedTheme == "Dark")
                {
                    ApplicationThemeManager.Apply(ApplicationTheme.Dark, Wpf.Ui.Controls.WindowBackdropType.Mica);
                }
            }
            else
            {
                // 没有保存设置时，初始化为跟随系统
                ApplicationThemeManager.ApplySystemTheme();
            }
        }
        catch
        {
            // 静默处理错误，不影响应用正常启动
        }
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // Nothing is released here, and the background update task is not cancelled on stop.
        await Task.CompletedTask;
    }

    /// <summary>
    /// 检查本地升级包，若存在则显示升级窗口
    /// </summary>
    private Task CheckForLocalUpdateAsync()
    {
        try
        {
            var updateService = _serviceProvider.GetService<UpdateService>();
            if (updateService == null) return Task.CompletedTask;

            // The package's own version is not read here, so both versions are set to the current
            // one. HasUpdate is forced to true, and UpdateUrl is left empty because a local
            // install needs no download.
            if (updateService.HasLocalUpdateFile())
            {
                // 获取当前版本
                var currentVersion = updateService.GetCurrentVersion();
                
                // 创建本地更新信息对象
                var localUpdateInfo = new UpdateInfo
                {
                    CurrentVersion = currentVersion,
                    ServerVersion = currentVersion,
                    UpdateUrl = string.Empty,
                    HasUpdate = true
                };

                // 在 UI 线程中显示升级窗口（Owner 设为主窗口）
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        var updateWindow = _serviceProvider.GetService<UpdateWindow>();
                        if (updateWindow != null)
                        {
                            updateWindow.InitializeForLocalUpdate(localUpdateInfo);
                            updateWindow.Owner = Application.Current.MainWindow; // 设置主窗口为 Owner
                            updateWindow.Topmost = true; // 置顶显示
                            // Dispatcher.Invoke runs synchronously, and ShowDialog blocks until
                            // the window closes. So StartAsync's background task waits here before
                            // CheckForServerUpdateAsync starts.
                            updateWindow.ShowDialog(); // 显示升级窗口
                        }
                    }
                    catch (Exception innerEx)
                    {
                        // ignore
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // 静默失败，不影响正常启动
        }

        // All the work above is synchronous, so the method hands back an already completed task.
        return Task.CompletedTask;
    }

    /// <summary>
    /// 检查服务器更新，若有新版本则显示正常升级窗口
    /// </summary>
    private async Task CheckForServerUpdateAsync()
    {
        try
        {
            var updateService = _serviceProvider.GetService<UpdateService>();
            if (updateService == null) return;

            // 如果有本地升级包，就不需要检查服务器更新了
            if (updateService.HasLocalUpdateFile())
            {
                return;
            }

            // A null result or HasUpdate false shows nothing.
            var updateInfo = await updateService.CheckForUpdateAsync();

            if (updateInfo != null && updateInfo.HasUpdate)
            {
                // 在 UI 线程中显示升级窗口（Owner 设为主窗口）
                Application.Current.Dispatcher.Invoke(() =>
                {
                    try
                    {
                        var updateWindow = _serviceProvider.GetService<UpdateWindow>();
                        if (updateWindow != null && updateInfo != null)
                        {
                            // Initialize is used here instead of InitializeForLocalUpdate, so the
                            // window gets the server's version and URL.
                            updateWindow.Initialize(updateInfo);
                            updateWindow.Owner = Application.Current.MainWindow; // 设置主窗口为 Owner
                            updateWindow.Topmost = true; // 置顶显示
                            updateWindow.ShowDialog(); // 自动更新时显示窗口
                        }
                    }
                    catch (Exception innerEx)
                    {
                        // ignore
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // 静默失败，不影响正常启动
        }
    }

    private async Task HandleActivationAsync()
    {
        // Guards against a second MainWindow if activation runs while one is already open.
        if (!Application.Current.Windows.OfType<MainWindow>().Any())
        {
            _navigationWindow = (
                _serviceProvider.GetService(typeof(INavigationWindow)) as INavigationWindow
            )!;
            _navigationWindow!.ShowWindow();
            
            // 窗口显示后再次应用主题，确保 WindowBackdrop 设置生效
            ApplySavedTheme();
            
            // Navigation happens after the window is shown and themed, so HomePage is the first
            // page displayed.
            _navigationWindow.Navigate(typeof(HomePage));
        }

        await Task.CompletedTask;
    }
}
