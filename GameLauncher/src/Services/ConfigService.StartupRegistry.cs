/*
 * Brings the config INI in line with the registry before the game starts, and the order of steps
 * matters. Registry gaps are filled first, then marker files force the region, and the DNS aimedb
 * entry depends on the resulting region. After that, the keychip ID, input mode and force feedback
 * are written back from their registry values.
 */
using System;
using System.IO;

namespace GameLauncher.Services
{
    public partial class ConfigService
    {
        /// <summary>
        /// 启动前按注册表恢复并写入 INI（输入节默认值、区域、aimedb、Keychip、输入模式、力反馈）。
        /// </summary>
        public void ApplyStartupRegistryOverridesToIni(string? chinaHost = null)
        {
            // Seeding all three input sections first gives the later SaveInputMode a registry copy
            // of every section, including the ones its pruning deletes.
            EnsureSectionRegistryDefaults(SectionKeyboard, RegistryPrefixKeyboard, KeyboardDefaultValues);
            EnsureSectionRegistryDefaults(SectionXinput, RegistryPrefixXinput, XinputDefaultValues);
            EnsureSectionRegistryDefaults(SectionDinput, RegistryPrefixDinput, DinputDefaultValues);

            // The region pak takes precedence over config_zh.json; when both exist, only Japan is
            // forced.
            if (IsRegionForcePakPresent())
            {
                string targetRegion = "Japan";
                string currentRegion = ReadRegion();
                if (!string.Equals(currentRegion, targetRegion, StringComparison.Ordinal))
                {
                    SaveRegion(targetRegion);
                }
            }
            else if (IsConfigZhJsonPresent())
            {
                string currentRaw = ReadRawRegionValue();
                // The aime and dns enable flags are switched off only when the region is changed
                // to the Chinese code, not on every start.
                if (!string.Equals(currentRaw, ValueChinese, StringComparison.Ordinal))
                {
                    WriteIniValue(ConfigPath, SectionKeyChip, KeyRegion, ValueChinese);
                    WriteIniValue(ConfigPath, SectionAime, KeyEnable, ValueDisabled);
                    WriteIniValue(ConfigPath, SectionDns, KeyEnable, ValueDisabled);
                }
            }

            // Re-read after the step above, which may have changed it; with the Chinese code the
            // aimedb entry is left untouched, otherwise it is set from chinaHost or removed.
            string rawActual = ReadRawRegionValue();
            if (!string.Equals(rawActual, ValueChinese, StringComparison.Ordinal))
            {
                if (!string.IsNullOrWhiteSpace(chinaHost))
                {
                    WriteIniValue(ConfigPath, SectionDns, "aimedb", chinaHost);
                }
                else
                {
                    DeleteIniValue(ConfigPath, SectionDns, "aimedb");
                }
            }

            string keyChipId = ReadKeyChipId();
            // An empty ID leaves the INI id unchanged.
            if (!string.IsNullOrEmpty(keyChipId))
            {
                WriteIniValue(ConfigPath, SectionKeyChip, KeyId, keyChipId);
            }


            string inputMode = ReadInputMode();
            // Saving the mode that was just read rewrites io4, prunes unused sections and raises
            // InputModeChanged even though the mode is unchanged.
            SaveInputMode(inputMode);
            SyncInputSectionFromRegistryToIni(inputMode);

            bool ffbEnabled = ReadFfbEnabled();
            SaveFfbEnabled(ffbEnabled);
        }

        public bool IsRegionForcePakPresent()
        {
            try
            {
                // The relative path is resolved against the current directory; a path error reads
                // as absent.
                return File.Exists(Path.GetFullPath(RegionForcePakPath));
            }
            catch
            {
                return false;
            }
        }

        public bool IsConfigZhJsonPresent()
        {
            try
            {
                return File.Exists(Path.GetFullPath(ConfigZhJsonPath));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>读取是否使用 D-pad 作为按钮（仅存注册表）。</summary>
        public bool ReadDinputDpadButton()
        {
            // Kept only in the registry, with no INI copy.
            return ReadRegistryBoolValue(KeyDinputDpadButton, false);
        }

        /// <summary>保存 D-pad 按钮设置到对应的注册表键。</summary>
        public void SaveDinputDpadButton(bool value)
        {
            WriteRegistryBoolValue(KeyDinputDpadButton, value);
        }
    }
}
