/*
 * Wraps the launcher's registry key under HKEY_CURRENT_USER with string, integer and boolean
 * helpers that never throw: reads fall back to a default and failed writes are dropped. The
 * keyboard, xinput and dinput INI sections are kept in step with registry copies named by prefix
 * plus INI key. Sections the active input mode does not use are pruned, and blank lines before
 * those headers are repaired. Language, theme, remote card suffix and a versioned cabinet-mode
 * flag are stored here too, along with an account whose password is AES-encrypted and
 * Base64-encoded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace GameLauncher.Services
{
    public partial class ConfigService
    {
        /// <summary>
        /// Any value kind is returned through ToString, so a DWORD 1 comes back as "1"; a missing
        /// key or value, or any exception, yields defaultValue.
        /// </summary>
        private string ReadRegistryValue(string valueName, string defaultValue = "")
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        object? value = key.GetValue(valueName);
                        if (value != null)
                        {
                            return value.ToString() ?? defaultValue;
                        }
                    }
                }
            }
            catch
            {
                // Ignore registry reading errors and fallback to defaultValue
            }
            return defaultValue;
        }

        private void WriteRegistryValue(string valueName, string? value)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath, writable: true);
                if (key != null)
                {
                    // CreateSubKey creates the key when it is missing, and the value is always
                    // stored as REG_SZ; a null value makes SetValue throw, which the catch turns
                    // into a no-op.
                    key.SetValue(valueName, value!, RegistryValueKind.String);
                }
            }
            catch
            {
                // Ignore registry writing errors as they shouldn't block operations
            }
        }

        private int ReadRegistryIntValue(string valueName, int defaultValue = 0)
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        object? value = key.GetValue(valueName);
                        // Accepts both a DWORD and a numeric string, since either ToStrings to
                        // digits; anything else gives defaultValue.
                        if (value != null && int.TryParse(value.ToString(), out int intValue))
                        {
                            return intValue;
                        }
                    }
                }
            }
            catch
            {
                // Ignore registry reading errors and fallback to defaultValue
            }
            return defaultValue;
        }

        private void WriteRegistryIntValue(string valueName, int value)
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath, writable: true))
                {
                    if (key != null)
                    {
                        // Stored as a DWORD, so a setting first seeded as a string by the section
                        // sync changes kind after its first save; the string readers cope with
                        // either.
                        key.SetValue(valueName, value, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
                // Ignore registry writing errors as they shouldn't block operations
            }
        }

        private bool ReadRegistryBoolValue(string valueName, bool defaultValue = false)
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath))
                {
                    if (key != null)
                    {
                        object? value = key.GetValue(valueName);
                        if (value != null)
                        {
                            // DWORDs written by WriteRegistryBoolValue take this branch, and any
                            // non-zero value is true.
                            if (value is int intValue)
                            {
                                return intValue != 0;
                            }
                            // bool.TryParse accepts only "True" or "False" in any letter case, so
                            // a string value "1" is not recognised and the default is returned.
                            if (bool.TryParse(value.ToString(), out bool boolValue))
                            {
                                return boolValue;
                            }
                        }
                    }
                }
            }
            catch
            {
                // Ignore registry reading errors and fallback to defaultValue
            }
            return defaultValue;
        }

        private void WriteRegistryBoolValue(string valueName, bool value)
        {
            try
            {
                using (RegistryKey? key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath, writable: true))
                {
                    if (key != null)
                    {
                        // Stored as DWORD 1 or 0, which ReadRegistryValue turns into "1" or "0"
                        // for the string-based readers.
                        key.SetValue(valueName, value ? 1 : 0, RegistryValueKind.DWord);
                    }
                }
            }
            catch
            {
                // Ignore registry writing errors as they shouldn't block operations
            }
        }

        private void DeleteRegistryValue(string valueName)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath, writable: true);
                // A missing key gives null and a missing value is ignored, so deleting something
                // absent does nothing.
                key?.DeleteValue(valueName, throwOnMissingValue: false);
            }
            catch
            {
                // Ignore registry deletion errors as they shouldn't block operations
            }
        }

        private bool HasRegistryValue(string valueName)
        {
            try
            {
                using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
                // Presence only: an empty string counts as present, so SyncSectionRegistryAndIni
                // will copy it into the INI as an empty value.
                return key?.GetValue(valueName) != null;
            }
            catch
            {
                // Ignore registry reading errors
                return false;
            }
        }

        private static bool IsValidInputMode(string? mode)
        {
            // Exact, case-sensitive names; "keyboard" in lower case is not a valid mode.
            return mode is "Keyboard" or "Gamepad" or "Wheel" or "Io4Board";
        }

        private void SyncInputSectionFromRegistryToIni(string mode)
        {
            // Io4Board has no input section of its own, so nothing is synced for it.
            switch (mode)
            {
                case "Keyboard":
                    SyncSectionRegistryAndIni(SectionKeyboard, RegistryPrefixKeyboard, KeyboardDefaultValues);
                    break;
                case "Gamepad":
                    SyncSectionRegistryAndIni(SectionXinput, RegistryPrefixXinput, XinputDefaultValues);
                    break;
                case "Wheel":
                    SyncSectionRegistryAndIni(SectionDinput, RegistryPrefixDinput, DinputDefaultValues);
                    break;
            }
        }

        private void SyncSectionRegistryAndIni(string section, string registryPrefix, IReadOnlyDictionary<string, string> defaults)
        {
            // Only keys listed in the defaults table are touched. A present registry value
            // overwrites the INI key; otherwise the INI value, or the table default when it is
            // empty, is stored in the registry. Example: keyboard.keyUp absent and keyUp empty
            // gives a registry value of "0x26", which the next call copies into the INI.
            foreach (var (key, defaultValue) in defaults)
            {
                var registryName = registryPrefix + key;
                if (HasRegistryValue(registryName))
                {
                    string currentRegistry = ReadRegistryValue(registryName, defaultValue);
                    WriteIniValue(ConfigPath, section, key, currentRegistry);
                }
                else
                {
                    string currentIni = ReadIniValue(ConfigPath, section, key);
                    string normalized = string.IsNullOrEmpty(currentIni) ? defaultValue : currentIni;
                    WriteRegistryValue(registryName, normalized);
                }
            }
        }

        /// <summary>
        /// 注册表中缺失的键用 INI 当前值（为空时用默认值）补齐。
        /// </summary>
        private void EnsureSectionRegistryDefaults(string section, string registryPrefix, IReadOnlyDictionary<string, string> defaults)
        {
            foreach (var (key, defaultValue) in defaults)
            {
                var registryName = registryPrefix + key;
                // Existing registry values are never changed and the INI is never written, so this
                // only fills gaps before SaveInputMode runs the two-way sync.
                if (!HasRegistryValue(registryName))
                {
                    string currentIni = ReadIniValue(ConfigPath, section, key);
                    string normalized = string.IsNullOrEmpty(currentIni) ? defaultValue : currentIni;
                    WriteRegistryValue(registryName, normalized);
                }
            }
        }

        /// <summary>
        /// 删除与当前输入模式无关的输入节。
        /// </summary>
        private void PruneInputSectionsByMode(string mode)
        {
            // Deletes the other input sections, so the INI holds at most the active one; Io4Board
            // removes all three and an unknown mode deletes nothing.
            switch (mode)
            {
                case "Keyboard":
                    WritePrivateProfileString(SectionXinput, null, null, ConfigPath);
                    WritePrivateProfileString(SectionDinput, null, null, ConfigPath);
                    break;
                case "Gamepad":
                    WritePrivateProfileString(SectionKeyboard, null, null, ConfigPath);
                    WritePrivateProfileString(SectionDinput, null, null, ConfigPath);
                    break;
                case "Wheel":
                    WritePrivateProfileString(SectionKeyboard, null, null, ConfigPath);
                    WritePrivateProfileString(SectionXinput, null, null, ConfigPath);
                    break;
                case "Io4Board":
                    WritePrivateProfileString(SectionKeyboard, null, null, ConfigPath);
                    WritePrivateProfileString(SectionXinput, null, null, ConfigPath);
                    WritePrivateProfileString(SectionDinput, null, null, ConfigPath);
                    break;
            }
        }

        /// <summary>
        /// 在 io4/keyboard/xinput/dinput 节前统一保留一个空行。
        /// </summary>
        private static void EnsureBlankLineBeforeManagedSections(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                    return;

                string raw = File.ReadAllText(filePath);
                if (string.IsNullOrEmpty(raw))
                    return;

                // Line endings are unified to LF first, so the two patterns only handle one
                // newline form.
                string normalized = raw.Replace("\r\n", "\n").Replace("\r", "\n");
                // Collapses two or more newlines before a managed header into exactly one blank
                // line, e.g. "x\n\n\n\n[io4]" becomes "x\n\n[io4]".
                normalized = Regex.Replace(normalized, @"\n{2,}(\[(?:io4|keyboard|xinput|dinput)\])", "\n\n$1", RegexOptions.IgnoreCase);
                // Inserts a blank line where a managed header directly follows a non-empty line,
                // e.g. "enable=1\n[keyboard]" becomes "enable=1\n\n[keyboard]"; a header at the
                // very start of the file is left alone.
                normalized = Regex.Replace(normalized, @"([^\n])\n(\[(?:io4|keyboard|xinput|dinput)\])", "$1\n\n$2", RegexOptions.IgnoreCase);
                string rewritten = normalized.Replace("\n", "\r\n");

                // The file is rewritten, as CRLF text in UTF-8 without BOM, only when the text
                // actually changed.
                if (!string.Equals(raw, rewritten, StringComparison.Ordinal))
                {
                    File.WriteAllText(filePath, rewritten, new UTF8Encoding(false));
                }
            }
            catch
            {
                // 忽略修复异常
            }
        }

        /// <summary>
        /// 读取保存的语言设置
        /// </summary>
        public string ReadLanguage()
        {
            return ReadRegistryValue(KeyLanguage, string.Empty);
        }

        /// <summary>
        /// 保存语言设置到注册表
        /// </summary>
        public void SaveLanguage(string language)
        {
            // An empty language deletes the value, so ReadLanguage returns an empty string instead
            // of a stale choice; SaveTheme follows the same rule.
            if (string.IsNullOrEmpty(language))
            {
                DeleteRegistryValue(KeyLanguage);
                return;
            }
            WriteRegistryValue(KeyLanguage, language);
        }

        /// <summary>
        /// 读取保存的主题设置
        /// </summary>
        public string ReadTheme()
        {
            return ReadRegistryValue(KeyTheme, string.Empty);
        }

        /// <summary>
        /// 保存主题设置到注册表
        /// </summary>
        public void SaveTheme(string theme)
        {
            if (string.IsNullOrEmpty(theme))
            {
                DeleteRegistryValue(KeyTheme);
                return;
            }
            WriteRegistryValue(KeyTheme, theme);
        }

        /// <summary>
        /// 读取保存的远程卡号后缀（注册表）。
        /// </summary>
        public string ReadAimeRemoteCardSuffixRegistry()
        {
            // Whitespace is trimmed on read; the value is not revalidated.
            return ReadRegistryValue(KeyAimeRemoteCardSuffix, string.Empty).Trim();
        }

        public void SaveAimeRemoteCardSuffixRegistry(string? suffix)
        {
            // Invalid suffixes, including an empty one, are dropped silently, so this method
            // cannot clear a stored suffix.
            if (!IsValidAimeRemoteSuffix(suffix))
                return;
            WriteRegistryValue(KeyAimeRemoteCardSuffix, suffix);
        }

        /// <summary>
        /// 保存机台模式到注册表
        /// </summary>
        public void SaveCabinetMode(bool enabled)
        {
            string keyName = GetVersionedCabinetModeRegistryValueName();
            WriteRegistryBoolValue(keyName, enabled);
        }


        /// <summary>
        /// 读取机台模式
        /// </summary>
        public bool LoadCabinetMode()
        {
            string keyName = GetVersionedCabinetModeRegistryValueName();
            // The default -1 makes a missing value read as false, as does any value other than 1;
            // because the name embeds the ICF1 hash, a changed file also reads false until saved
            // again.
            return ReadRegistryIntValue(keyName, -1) == 1;
        }

        /// <summary>
        /// 机台模式注册表键名：CabinetMode.&lt;amfs/ICF1 的 MD5 版本号&gt;。
        /// </summary>
        private string GetVersionedCabinetModeRegistryValueName()
        {
            string version = GetAmfsIcf1Md5Version();
            return $"{KeyCabinetMode}.{version}";
        }

        /// <summary>
        /// 保存账户/密码到注册表（密码以 AES 加密存储）
        /// </summary>
        public void SaveCredential(string account, string password)
        {
            // The account is written even when empty; an empty password deletes the stored one, so
            // LoadCredential then returns null.
            WriteRegistryValue(KeyAccount, account);
            if (string.IsNullOrEmpty(password))
            {
                DeleteRegistryValue(KeyPassword);
            }
            else
            {
                WriteRegistryValue(KeyPassword, Encrypt(password));
            }
        }

        /// <summary>
        /// 从注册表加载账户/密码（密码已解密）
        /// </summary>
        public (string Account, string Password)? LoadCredential()
        {
            string account = ReadRegistryValue(KeyAccount, string.Empty);
            string encryptedPwd = ReadRegistryValue(KeyPassword, string.Empty);
            // Both parts are required; an account without a password gives null here, while
            // LoadSavedAccount still returns the account.
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(encryptedPwd))
                return null;

            try
            {
                // Corrupt Base64 or ciphertext throws during decryption and is reported as no
                // credential.
                return (account, Decrypt(encryptedPwd));
            }
            catch
            {
                // 解密失败视为无保存凭据
                return null;
            }
        }

        /// <summary>
        /// 读取保存的账户（未保存时返回 null）
        /// </summary>
        public string? LoadSavedAccount()
        {
            string account = ReadRegistryValue(KeyAccount, string.Empty);
            return string.IsNullOrEmpty(account) ? null : account;
        }

        /// <summary>清除保存的密码（保留账户），用于用户取消记住密码</summary>
        public void ClearCredential()
        {
            // 仅清除密码，保留账户记录
            DeleteRegistryValue(KeyPassword);
        }

        // AES 加密密钥（基于固定种子派生，保证不同机器可解密）
        private readonly byte[] _credentialKey;
        /// <summary>
        /// Filled once in the constructor; Encrypt and Decrypt share the same key and IV, so stored
        /// text only decrypts with the same derivation.
        /// </summary>
        private readonly byte[] _credentialIv;

        private string Encrypt(string plainText)
        {
            using var aes = Aes.Create();
            aes.Key = _credentialKey;
            aes.IV = _credentialIv;
            using var ms = new MemoryStream();
            // The CryptoStream is disposed before ms.ToArray, so the final padded block is flushed
            // into the buffer; reading the buffer inside this block would miss it.
            using (var cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                cs.Write(plainBytes, 0, plainBytes.Length);
            }
            // The ciphertext bytes become Base64 text so they fit a REG_SZ value.
            return Convert.ToBase64String(ms.ToArray());
        }

        private string Decrypt(string cipherText)
        {
            using var aes = Aes.Create();
            aes.Key = _credentialKey;
            aes.IV = _credentialIv;
            // Invalid Base64 throws FormatException, and a wrong key or damaged data throws while
            // reading; LoadCredential catches both.
            byte[] buffer = Convert.FromBase64String(cipherText);
            using var ms = new MemoryStream(buffer);
            using var cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read);
            using var sr = new StreamReader(cs, Encoding.UTF8);
            return sr.ReadToEnd();
        }
    }
}
