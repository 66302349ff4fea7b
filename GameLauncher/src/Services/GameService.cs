using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace GameLauncher.Services;

/// <summary>
/// 启动、停止和检测游戏进程。游戏由 AMDaemon\start.bat 启动（工作目录为 AMDaemon），
/// 启动失败时抛出带本地化消息的异常。
/// </summary>
public class GameService
{
    private static readonly string StartScriptPath = Path.Combine("AMDaemon", "start.bat");
    /// <summary>游戏运行时的进程：AMDaemon 与 UE4 游戏本体。</summary>
    private static readonly string[] GameProcessNames = { "amdaemon", "GameProject-Win64-Shipping" };
    /// <summary>停止时一并结束的注入器进程。</summary>
    private static readonly string[] HelperProcessNames = { "inject" };

    private readonly ConfigService _configService;
    private readonly LocalizationService _localizationService;

    public GameService(ConfigService configService, LocalizationService localizationService)
    {
        _configService = configService;
        _localizationService = localizationService;
    }

    public bool IsGameRunning()
    {
        foreach (var name in GameProcessNames)
        {
            var processes = Process.GetProcessesByName(name);
            var running = processes.Length > 0;
            foreach (var p in processes)
                p.Dispose();
            if (running)
                return true;
        }
        return false;
    }

    /// <summary>
    /// 启动游戏。已在运行时返回 false；未登录（非机台模式）、IO4 非机台模式、方向盘模式未选底座、
    /// 游戏位于 E 盘、缺少启动脚本或进程无法启动时抛出异常。
    /// </summary>
    public bool StartGame(bool isCabinetMode, bool isLoggedIn)
    {
        if (IsGameRunning())
            return false;

        if (!isCabinetMode && !isLoggedIn)
            throw new Exception(_localizationService.GetString("MessageLoginRequired"));

        var inputMode = _configService.ReadInputMode();
        if (inputMode == "Io4Board" && !isCabinetMode)
            throw new Exception(_localizationService.GetString("MessageIo4CabinetModeOnly"));

        if (inputMode == "Wheel" && string.IsNullOrEmpty(_configService.ReadDinputDeviceName("wheel")))
            throw new Exception(_localizationService.GetString("MessageWheelBaseRequired"));

        // 游戏把 E: 盘作为自己的数据盘，不能放在 E 盘运行
        var gameRoot = Path.GetFullPath(".");
        if (string.Equals(Path.GetPathRoot(gameRoot), @"E:\", StringComparison.OrdinalIgnoreCase))
            throw new Exception(_localizationService.GetString("MessageGameNotSupportedOnDriveE"));

        var script = Path.GetFullPath(StartScriptPath);
        if (!File.Exists(script))
            throw new Exception(_localizationService.GetString("MessageFileNotFound"));

        try
        {
            using var process = Process.Start(new ProcessStartInfo(script)
            {
                WorkingDirectory = Path.GetDirectoryName(script)!,
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Minimized
            });
            if (process == null)
                throw new InvalidOperationException();
        }
        catch (Exception)
        {
            throw new Exception(_localizationService.GetString("MessageCannotStartProcess"));
        }

        return true;
    }

    /// <summary>结束游戏、AMDaemon 与注入器进程（含子进程）。</summary>
    public void StopGame()
    {
        foreach (var name in GameProcessNames.Concat(HelperProcessNames))
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    if (!process.HasExited)
                        process.Kill(entireProcessTree: true);
                }
            }
        }
    }
}
