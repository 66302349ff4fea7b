/*
 * Reads and writes the game's display settings in GameUserSettingsPath: resolution, fullscreen
 * mode and scalability levels. Each read parses INI text and substitutes a default for missing or
 * zero values. For resolution and fullscreen mode, a read also rewrites the paired confirmation
 * keys whenever they disagree with the live value. Every save first calls
 * EnsureGameUserSettingsTemplateInitialized. So nothing is written when the file does not exist,
 * and a file without a Version key is replaced by the embedded template before the keys go in.
 */
using System;
using System.Globalization;
using System.IO;

namespace GameLauncher.Services
{
    public partial class ConfigService
    {
        /// <summary>读取分辨率，各项不一致时统一回写。</summary>
        public (int Width, int Height) ReadResolution()
        {
            // 1. 校正实时屏幕设置
            var currentWidthStr = ReadIniValue(GameUserSettingsPath, SectionGameUserSettings, "DesiredScreenWidth");
            // A missing, non-numeric or explicit zero width parses to 0 and is then replaced, so
            // 1920 is also returned when the file is absent.
            int.TryParse(currentWidthStr, out int currentWidth);
            if (currentWidth == 0) currentWidth = 1920;

            var currentHeightStr = ReadIniValue(GameUserSettingsPath, SectionGameUserSettings, "DesiredScreenHeight");
            int.TryParse(currentHeightStr, out int currentHeight);
            if (currentHeight == 0) currentHeight = 1080;

            // 2. 校正本地用户选择
            var localResXStr = ReadIniValue(GameUserSettingsPath, SectionGameUserSettings, "ResolutionSizeX");
            // The six companion keys get no default: a missing one stays 0 and therefore counts as
            // a mismatch below.
            int.TryParse(localResXStr, out int localResX);
            var localResYStr = ReadIniValue(GameUserSettingsPath, SectionGameUserSettings, "ResolutionSizeY");
            int.TryParse(localResYStr, out int localResY);

            // 3. 校正已确认屏幕设置
            var lastConfirmedWidthStr = ReadIniValue(GameUserSettingsPath, SectionGameUserSettings, "LastUserConfirmedDesiredScreenWidth");
            int.TryParse(lastConfirmedWidthStr, out int lastConfirmedWidth);
            var lastConfirmedHeightStr = ReadIniValue(GameUserSettingsPath, SectionGameUserSettings, "LastUserConfirmedDesiredScreenHeight");
            int.TryParse(lastConfirmedHeightStr, out int lastConfirmedHeight);

            // 4. 校正已确认本地用户选择
            var lastConfirmedResXStr = ReadIniValue(GameUserSettingsPath, SectionGameUserSettings, "LastUserConfirmedResolutionSizeX");
            int.TryParse(lastConfirmedResXStr, out int lastConfirmedResX);
            var lastConfirmedResYStr = ReadIniValue(GameUserSettingsPath, SectionGameUserSettings, "LastUserConfirmedResolutionSizeY");
            int.TryParse(lastConfirmedResYStr, out int lastConfirmedResY);

            // 检查一致性
            bool widthConsistent = (currentWidth == localResX) && (currentWidth == lastConfirmedWidth) && (currentWidth == lastConfirmedResX);
            bool heightConsistent = (currentHeight == localResY) && (currentHeight == lastConfirmedHeight) && (currentHeight == lastConfirmedResY);

            if (!widthConsistent || !heightConsistent)
            {
                // The live values always win; when the file is missing this call writes nothing,
                // yet the defaults are still returned.
                SaveResolution(currentWidth, currentHeight);
            }

            return (currentWidth, currentHeight);
        }

        /// <summary>
        /// Writes one width/height pair into all four key pairs, so the next ReadResolution finds
        /// them consistent.
        /// </summary>
        public void SaveResolution(int width, int height)
        {
            if (!EnsureGameUserSettingsTemplateInitialized())
                return;

            string w = width.ToString();
            string h = height.ToString();

            WriteIniValue(GameUserSettingsPath, SectionGameUserSettings, "DesiredScreenWidth", w);
            WriteIniValue(GameUserSettingsPath, SectionGameUserSettings, "DesiredScreenHeight", h);
            
            WriteIniValue(GameUserSettingsPath, SectionGameUserSettings, "LastUserConfirmedDesiredScreenWidth", w);
            WriteIniValue(GameUserSettingsPath, SectionGameUserSettings, "LastUserConfirmedDesiredScreenHeight", h);
            
            WriteIniValue(GameUserSettingsPath, SectionGameUserSettings, "ResolutionSizeX", w);
            WriteIniValue(GameUserSettingsPath, SectionGameUserSettings, "ResolutionSizeY", h);
            
            WriteIniValue(GameUserSettingsPath, SectionGameUserSettings, "LastUserConfirmedResolutionSizeX", w);
            WriteIniValue(GameUserSettingsPath, SectionGameUserSettings, "LastUserConfirmedResolutionSizeY", h);
        }

        /// <summary>读取全屏模式，与 LastConfirmedFullscreenMode 不一致时统一回写。</summary>
        public int ReadFullscreenMode()
        {
            var modeIni = ReadIniValue(GameUserSettingsPath, SectionGameUserSettings, "FullscreenMode");

            int.TryParse(modeIni, out int fsMode);
            // Only a truly empty value defaults to 1; an explicit "0" or an unparseable non-empty
            // string stays 0.
            if (fsMode == 0 && string.IsNullOrEmpty(modeIni))
            {
                fsMode = 1;
            }

            // Read current FullscreenMode and its LastConfirmed sub-key
            var lastConfirmedIni = ReadIniValue(GameUserSettingsPath, SectionGameUserSettings, "LastConfirmedFullscreenMode");

            int.TryParse(lastConfirmedIni, out int lastConfirmed);
            // A missing LastConfirmedFullscreenMode parses to 0, so a file with neither key ends
            // with both set to 1, provided the template step succeeds.
            if (fsMode != lastConfirmed)
            {
                SaveFullscreenMode(fsMode);
            }

            return fsMode;
        }

        public void SaveFullscreenMode(int value)
        {
            if (!EnsureGameUserSettingsTemplateInitialized())
                return;

            var valStr = value.ToString();
            WriteIniValue(GameUserSettingsPath, SectionGameUserSettings, "FullscreenMode", valStr);
            WriteIniValue(GameUserSettingsPath, SectionGameUserSettings, "LastConfirmedFullscreenMode", valStr);
        }

        public int ReadScalabilityQuality(string qualityName)
        {
            var key = "sg." + qualityName;
            var valStr = ReadIniValue(GameUserSettingsPath, SectionScalabilityGroups, key);

            // Values are stored as floats such as "100.000000"; Math.Round uses banker's rounding,
            // so "2.5" gives 2 and "3.5" gives 4.
            if (float.TryParse(valStr, NumberStyles.Float, CultureInfo.InvariantCulture, out float fVal))
            {
                return (int)Math.Round(fVal);
            }

            // Fallback when the key is missing or not a number; the name match here is
            // case-sensitive.
            return qualityName switch
            {
                "ResolutionQuality" => 100, // Typical default resolution quality
                _ => 3,
            };
        }

        public void SaveScalabilityQuality(string qualityName, int value)
        {
            if (!EnsureGameUserSettingsTemplateInitialized())
                return;

            var key = "sg." + qualityName;
            // Only ResolutionQuality is written with six decimals (100 becomes "100.000000");
            // other groups are written as plain integers.
            var iniVal = key.Equals("sg.ResolutionQuality", StringComparison.OrdinalIgnoreCase)
                ? value.ToString("0.000000", CultureInfo.InvariantCulture)
                : value.ToString();
            WriteIniValue(GameUserSettingsPath, SectionScalabilityGroups, key, iniVal);
        }

        /// <summary>
        /// 检查 GameUserSettings.ini 文件是否存在。
        /// </summary>
        public bool GameUserSettingsFileExists()
        {
            // The relative path is resolved against the process's current directory, not the
            // launcher's folder.
            return File.Exists(GameUserSettingsPath);
        }
    }
}
