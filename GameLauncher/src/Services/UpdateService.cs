using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace GameLauncher.Services;

public class UpdateInfo
{
    public string CurrentVersion { get; set; } = string.Empty;
    public string ServerVersion { get; set; } = string.Empty;
    public string UpdateUrl { get; set; } = string.Empty;
    public bool HasUpdate { get; set; }
}

/// <summary>游戏文件版本：无法连接服务器为 IsOffline，文件未登记为 IsUnknown，否则为 Version。</summary>
public class GameFileVersionResult
{
    public bool IsOffline { get; set; }
    public bool IsUnknown { get; set; }
    public string? Version { get; set; }
}

/// <summary>
/// 启动器自更新与游戏版本识别。
/// 更新包（update.bin 或下载的文件）是 zip：解压到 update_staging，再由 update.cmd 在本进程退出后
/// 覆盖到启动器目录并重新启动启动器。版本信息来自 DACApiService 的 init JSON（app.LauncherVersion /
/// app.LauncherUrl，game.versions 以 amfs/ICF1 的 MD5 对应游戏版本）。
/// </summary>
public class UpdateService
{
    public const string LocalUpdateFileName = "update.bin";
    public const string DownloadFileName = "update.download";
    public const string StagingDirectoryName = "update_staging";
    private const string UpdateScriptName = "update.cmd";
    private static readonly string GameVersionFilePath = Path.Combine("AMDaemon", "amfs", "ICF1");

    private readonly DACApiService _api;
    private readonly string _appDirectory;
    /// <summary>本次运行下载完成的更新包。</summary>
    private string? _downloadedFile;

    public UpdateService(DACApiService api) : this(api, AppContext.BaseDirectory)
    {
    }

    public UpdateService(DACApiService api, string appDirectory)
    {
        _api = api;
        _appDirectory = Path.GetFullPath(appDirectory);
    }

    /// <summary>最近一次 GetGameFileVersionAsync 的结果。</summary>
    public GameFileVersionResult? LastGameFileVersionResult { get; private set; }

    private string LocalUpdatePath => Path.Combine(_appDirectory, LocalUpdateFileName);

    public bool HasLocalUpdateFile() => File.Exists(LocalUpdatePath);

    public string GetCurrentVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;
        return version == null ? "0.0.0" : $"{version.Major}.{version.Minor}.{Math.Max(version.Build, 0)}";
    }

    /// <summary>
    /// 检查服务器上的启动器版本。forceCheck 为 false 时优先使用已缓存的 init JSON。
    /// 取不到或内容不完整时返回 null。
    /// </summary>
    public async Task<UpdateInfo?> CheckForUpdateAsync(bool forceCheck = false)
    {
        var json = forceCheck ? await _api.FetchInitAsync().ConfigureAwait(false)
                              : _api.LastInitJson ?? await _api.FetchInitAsync().ConfigureAwait(false);
        if (json == null)
            return null;

        string? serverVersion;
        string? url;
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("app", out var app) || app.ValueKind != JsonValueKind.Object)
                return null;
            serverVersion = app.TryGetProperty("LauncherVersion", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            url = app.TryGetProperty("LauncherUrl", out var u) && u.ValueKind == JsonValueKind.String ? u.GetString() : null;
        }
        catch (JsonException)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(serverVersion))
            return null;

        var current = GetCurrentVersion();
        return new UpdateInfo
        {
            CurrentVersion = current,
            ServerVersion = serverVersion,
            UpdateUrl = url ?? string.Empty,
            HasUpdate = !string.IsNullOrEmpty(url) && CompareVersions(serverVersion, current) > 0
        };
    }

    /// <summary>按数字段比较版本号，缺少的段视为 0（"1.2" 与 "1.2.0" 相同）。</summary>
    private static int CompareVersions(string a, string b)
    {
        static int[] Parse(string s) => s.Trim().TrimStart('v', 'V').Split('.')
            .Select(part => int.TryParse(part, out var n) ? n : 0).ToArray();

        var x = Parse(a);
        var y = Parse(b);
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var cmp = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (cmp != 0)
                return cmp;
        }
        return 0;
    }

    /// <summary>下载更新包到启动器目录，进度以百分比报告。失败返回 false，取消时抛出 OperationCanceledException。</summary>
    public async Task<bool> DownloadUpdateAsync(string url, IProgress<double> progress, CancellationToken ct)
    {
        var target = Path.Combine(_appDirectory, DownloadFileName);
        try
        {
            using var http = new HttpClient { Timeout = System.Threading.Timeout.InfiniteTimeSpan };
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return false;

            var total = response.Content.Headers.ContentLength;
            await using (var input = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var output = File.Create(target))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    received += read;
                    if (total > 0)
                        progress.Report(received * 100.0 / total.Value);
                }
            }

            progress.Report(100);
            _downloadedFile = target;
            return true;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            TryDelete(target);
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or UnauthorizedAccessException)
        {
            TryDelete(target);
            return false;
        }
    }

    /// <summary>
    /// 解压更新包（指定文件、本次下载的文件或本地 update.bin）并启动覆盖脚本。
    /// 成功后由调用方调用 ExitApplication。
    /// </summary>
    public async Task<bool> ApplyUpdateAsync(IProgress<double> progress, CancellationToken ct, string? selectedFilePath)
    {
        string? package = !string.IsNullOrWhiteSpace(selectedFilePath) ? selectedFilePath
            : _downloadedFile != null && File.Exists(_downloadedFile) ? _downloadedFile
            : HasLocalUpdateFile() ? LocalUpdatePath
            : null;
        if (package == null || !File.Exists(package))
            return false;

        var staging = Path.Combine(_appDirectory, StagingDirectoryName);
        try
        {
            return await Task.Run(() =>
            {
                if (Directory.Exists(staging))
                    Directory.Delete(staging, recursive: true);
                Directory.CreateDirectory(staging);
                var stagingRoot = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;

                using (var zip = ZipFile.OpenRead(package))
                {
                    var entries = zip.Entries;
                    for (var i = 0; i < entries.Count; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        var entry = entries[i];
                        var dest = Path.GetFullPath(Path.Combine(staging, entry.FullName));
                        if (!dest.StartsWith(stagingRoot, StringComparison.OrdinalIgnoreCase))
                            return false; // 条目路径越出解压目录，视为损坏的包
                        if (entry.FullName.EndsWith('/') || entry.FullName.EndsWith('\\'))
                        {
                            Directory.CreateDirectory(dest);
                        }
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                            entry.ExtractToFile(dest, overwrite: true);
                        }
                        progress.Report((i + 1) * 100.0 / entries.Count);
                    }
                }

                if (!StartReplaceScript(staging))
                    return false;

                // 下载的包和本地 update.bin 用完即删，避免下次启动再次提示
                if (string.Equals(package, _downloadedFile, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(package, LocalUpdatePath, StringComparison.OrdinalIgnoreCase))
                    TryDelete(package);
                return true;
            }, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>写出 update.cmd：等本进程退出后把解压目录复制到启动器目录，再启动启动器。</summary>
    private bool StartReplaceScript(string staging)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        var pid = Environment.ProcessId;
        var appDir = _appDirectory.TrimEnd(Path.DirectorySeparatorChar);
        var exe = Environment.ProcessPath ?? string.Empty;
        var script = Path.Combine(_appDirectory, UpdateScriptName);
        var text = new StringBuilder()
            .AppendLine("@echo off")
            .AppendLine("chcp 65001 >nul")
            .AppendLine(":wait")
            .AppendLine($"tasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul")
            .AppendLine("if not errorlevel 1 (")
            .AppendLine("  timeout /t 1 /nobreak >nul")
            .AppendLine("  goto wait")
            .AppendLine(")")
            .AppendLine($"xcopy \"{staging}\\*\" \"{appDir}\" /E /Y /I /Q >nul")
            .AppendLine($"rmdir /S /Q \"{staging}\"")
            .AppendLine($"start \"\" \"{exe}\"")
            .AppendLine("del \"%~f0\"")
            .ToString();
        File.WriteAllText(script, text, Encoding.Default);

        Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = _appDirectory
        });
        return true;
    }

    /// <summary>退出启动器，让 update.cmd 覆盖文件。</summary>
    public void ExitApplication()
    {
        Environment.Exit(0);
    }

    /// <summary>以 amfs/ICF1 的 MD5 在 init JSON 的 game.versions 中查游戏版本。</summary>
    public async Task<GameFileVersionResult> GetGameFileVersionAsync()
    {
        var json = _api.LastInitJson ?? await _api.FetchInitAsync().ConfigureAwait(false);
        GameFileVersionResult result;
        if (json == null)
        {
            result = new GameFileVersionResult { IsOffline = true };
        }
        else
        {
            var md5 = await Task.Run(() => ComputeMd5(GameVersionFilePath)).ConfigureAwait(false);
            string? version = null;
            try
            {
                using var doc = JsonDocument.Parse(json);
                if (md5 != null
                    && doc.RootElement.TryGetProperty("game", out var game)
                    && game.ValueKind == JsonValueKind.Object
                    && game.TryGetProperty("versions", out var versions)
                    && versions.ValueKind == JsonValueKind.Object)
                {
                    foreach (var item in versions.EnumerateObject())
                    {
                        if (string.Equals(item.Name, md5, StringComparison.OrdinalIgnoreCase) && item.Value.ValueKind == JsonValueKind.String)
                            version = item.Value.GetString();
                    }
                }
            }
            catch (JsonException)
            {
            }

            result = string.IsNullOrEmpty(version)
                ? new GameFileVersionResult { IsUnknown = true }
                : new GameFileVersionResult { Version = version };
        }

        LastGameFileVersionResult = result;
        return result;
    }

    private static string? ComputeMd5(string path)
    {
        try
        {
            if (!File.Exists(path))
                return null;
            using var stream = File.OpenRead(path);
            return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }
}
