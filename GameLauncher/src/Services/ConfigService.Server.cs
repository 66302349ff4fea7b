/*
 * Configures the card reader entry in the aimeio section. The reader counts as enabled when its
 * path key names the DLL, and its serverUrl is a fixed prefix plus a suffix of ASCII letters. The
 * same code downloads that DLL beside the config INI and builds the local radio songs folder path
 * from the executable's base directory.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using GameLauncher.Models;

namespace GameLauncher.Services
{
    public partial class ConfigService
    {
        /// <summary>
        /// 读取 Aimeio 配置 - [aimeio] path 为 hinata.dll 表示已启用
        /// </summary>
        public bool ReadAimeioReaderEnabled()
        {
            var path = ReadIniValue(ConfigPath, SectionAimeio, KeyPath);
            // Surrounding whitespace and letter case are ignored when matching the DLL name.
            return path.Trim().Equals("hinata.dll", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 从 [aimeio] serverUrl 中取出远程卡号后缀；前缀不符或后缀无效时返回空串。
        /// </summary>
        public string ReadAimeioRemoteCardSuffix()
        {
            string serverUrl = ReadIniValue(ConfigPath, SectionAimeio, KeyAimeioServerUrl).Trim();
            // Example: the prefix followed by "abcDEF" yields "abcDEF"; a different prefix, or a
            // suffix such as "abc123", yields an empty string.
            if (!serverUrl.StartsWith(AimeWsPrefix, StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            string suffix = serverUrl.Substring(AimeWsPrefix.Length).Trim();
            return IsValidAimeRemoteSuffix(suffix) ? suffix : string.Empty;
        }

        /// <summary>保存 Aimeio 配置到 segatools.ini。</summary>
        public void SaveAimeioReader(bool enabled, string remoteSuffix)
        {
            if (enabled)
            {
                // With an invalid suffix nothing is written at all, so the previous aimeio
                // settings stay as they were.
                if (!IsValidAimeRemoteSuffix(remoteSuffix))
                    return;
                WriteIniValue(ConfigPath, SectionAimeio, KeyPath, "hinata.dll");
                WriteIniValue(ConfigPath, SectionAimeio, KeyAimeioServerUrl, AimeWsPrefix + remoteSuffix);
                return;
            }

            // Disabling blanks path and removes serverUrl entirely, so no old URL is left behind.
            WriteIniValue(ConfigPath, SectionAimeio, KeyPath, string.Empty);
            DeleteIniValue(ConfigPath, SectionAimeio, KeyAimeioServerUrl);
        }

        /// <summary>最多 32 位字母。</summary>
        public static bool IsValidAimeRemoteSuffix(string? value)
        {
            if (string.IsNullOrEmpty(value) || value.Length > AimeRemoteSuffixMaxLength)
                return false;
            foreach (char c in value)
            {
                // Only ASCII letters pass; digits, accented letters and an empty or
                // over-32-character value are rejected.
                if (c is >= 'a' and <= 'z' or >= 'A' and <= 'Z')
                    continue;
                return false;
            }
            return true;
        }

        /// <summary>
        /// 从指定 URL 下载 hinata.dll 到 segatools.ini 所在目录。
        /// </summary>
        public async Task<bool> DownloadHinataDllAsync(string downloadUrl, CancellationToken cancellationToken = default)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(downloadUrl))
                    return false;
                var iniFullPath = Path.GetFullPath(ConfigPath);
                var dir = Path.GetDirectoryName(iniFullPath);
                if (string.IsNullOrEmpty(dir))
                    return false;
                // The DLL goes next to the config INI, resolved from the current directory, and
                // replaces any existing file.
                var destPath = Path.Combine(dir, "hinata.dll");
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromMinutes(2);
                // The whole file is buffered in memory before writing; a relative URL, a failed
                // status, the two-minute timeout or cancellation all end as false.
                var bytes = await client.GetByteArrayAsync(new Uri(downloadUrl), cancellationToken).ConfigureAwait(false);
                await File.WriteAllBytesAsync(destPath, bytes, cancellationToken).ConfigureAwait(false);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>读取 `GameProject/Binaries/Win64/ue4ss/Mods/LocalRadio/Songs` 目录路径。</summary>
        public string GetLocalRadioSongsDirectory()
        {
            // Unlike the INI paths, this is built from the executable's base directory; the folder
            // is neither created nor checked.
            var dir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (var segment in LocalRadioSongsRelativeSegments)
                dir = Path.Combine(dir, segment);

            return Path.GetFullPath(dir);
        }
    }
}
