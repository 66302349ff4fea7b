/*
 * Holds the shared constants, default tables and INI primitives used by every ConfigService
 * method. File paths are relative, so they depend on the current directory, and INI access goes
 * through the Win32 profile functions. The constructor derives the AES key and IV used for saved
 * passwords, and EnsureGameUserSettingsTemplateInitialized guards every write to the game's user
 * settings file.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32;
using GameLauncher.Models;

namespace GameLauncher.Services
{
    /// <summary>
    /// 配置服务 - 负责读取和写入游戏配置文件。
    /// </summary>
    public partial class ConfigService
    {
        // --- INI 相对路径 ---

        private const string RegistryKeyPath = @"Software\GameLauncher";
        private const string AMDaemonDir = "AMDaemon";
        /// <summary>
        /// Relative path; File and Path calls resolve it against the current directory.
        /// </summary>
        private const string ConfigPath = "AMDaemon\\segatools.ini";

        /// <summary>
        /// 区域包：存在时启动前强制写 [keychip] region=1，不受启动器「区域」下拉显示影响。
        /// </summary>
        private const string RegionForcePakPath = @"WindowsNoEditor\GameProject\Content\Paks\GameProject-WindowsNoEditor_9999_P.pak";
        /// <summary>
        /// Plain-text file holding the card number; it is read trimmed and written as given.
        /// </summary>
        private const string AimePath = @"AMDaemon\DEVICE\aime.txt";
        private const string GameUserSettingsPath = @"AMDaemon\Userdata\Saved\Config\WindowsNoEditor\GameUserSettings.ini";
        /// <summary>
        /// Section header as it appears in the engine's user settings file, slashes included.
        /// </summary>
        private const string SectionGameUserSettings = "/Script/Engine.GameUserSettings";
        private const string SectionScalabilityGroups = "ScalabilityGroups";

        // --- 节名 ---
        private const string SectionKeyChip = "keychip";
        private const string SectionSystem = "system";
        private const string SectionIo4 = "io4";
        private const string SectionIdacio = "idacio";
        private const string SectionAime = "aime";
        private const string SectionDns = "dns";
        private const string SectionKeyboard = "keyboard";
        private const string SectionXinput = "xinput";
        private const string SectionDinput = "dinput";
        private const string SectionAimeio = "aimeio";
        private const string KeyAimeioServerUrl = "serverUrl";
        /// <summary>
        /// Fixed start of the aimeio serverUrl; the remote card suffix is appended to it on save
        /// and cut after it on read.
        /// </summary>
        private const string AimeWsPrefix = "wss://aime-ws.example/";
        /// <summary>hinata.dll 下载地址（主）。</summary>
        public const string HinataDllDownloadUrlGitee = "https://files-a.example/hinata-pub/raw/master/hinata.dll";
        /// <summary>hinata.dll 下载地址（备选）。</summary>
        public const string HinataDllDownloadUrlGitHub = "https://files-b.example/hinata-neo-pub/raw/refs/heads/master/hinata.dll";

        // --- 键名常量 ---
        private const string KeyId = "id";
        private const string KeyLanguage = "Language";
        private const string KeyTheme = "Theme";
        private const string KeyAimeRemoteCardSuffix = "AimeRemoteCardSuffix";
        private const string KeyDinputDpadButton = "dpadButton";
        /// <summary>
        /// Base registry name; versioned entries append "." and the ICF1 hash, while the bare name
        /// is only read as an older fallback.
        /// </summary>
        private const string KeyKeyChipId = "KeyChipId";
        /// <summary>取不到 amfs/ICF1 时使用的版本号，用于版本化键名。</summary>
        private const string KeyChipVersionDefault = "default";
        private const string KeyAccount = "Account";
        private const string KeyPassword = "Password";
        private const string KeyCabinetMode = "CabinetMode";
        private const string KeyInputMode = "InputMode";
        private const string KeyFfbEnabled = "FfbEnabled";
        // 注册表前缀
        private const string RegistryPrefixKeyboard = "keyboard.";
        /// <summary>
        /// Registry names for input settings are these prefixes plus the INI key, e.g. "xinput." +
        /// "rumbleStrength".
        /// </summary>
        private const string RegistryPrefixXinput = "xinput.";
        private const string RegistryPrefixDinput = "dinput.";

        // 统一的ini键名和默认值
        private const string KeyRegion = "region";
        private const string KeyMode = "mode";
        private const string KeyDip1 = "dipsw1";
        private const string KeyDip3 = "dipsw3";
        private const string KeyDip4 = "dipsw4";
        private const string KeyDip5 = "dipsw5";
        private const string KeyRestrict = "restrict";
        private const string KeyPath = "path";
        private const string KeyEnable = "enable";
        private const string KeyFreeplay = "freeplay";
        private const string KeyScan = "scan";
        // keyboard 节键名
        private const string KeyTest = "keyTest";
        private const string KeyService = "keyService";
        private const string KeyCoin = "keyCoin";
        private const string KeyUp = "keyUp";
        private const string KeyDown = "keyDown";
        private const string KeyLeft = "keyLeft";
        private const string KeyRight = "keyRight";
        private const string KeyStart = "keyStart";
        private const string KeyViewChange = "keyViewChange";
        private const string KeySteeringLeft = "keySteeringLeft";
        private const string KeySteeringRight = "keySteeringRight";
        private const string KeyAccelerate = "keyAccelerate";
        private const string KeyBrake = "keyBrake";
        private const string KeyShiftUp = "keyShiftUp";
        private const string KeyShiftDown = "keyShiftDown";
        private const string KeyGear1 = "keyGear1";
        private const string KeyGear2 = "keyGear2";
        private const string KeyGear3 = "keyGear3";
        private const string KeyGear4 = "keyGear4";
        private const string KeyGear5 = "keyGear5";
        private const string KeyGear6 = "keyGear6";
        private const string KeySmoothingRate = "smoothingRate";
        private const string KeyEnableSmoothing = "enableSmoothing";
        private const string KeyAutoNeutral = "autoNeutral";
        // 默认值统一
        private const string DefaultTextUndefined = "undefined";
        /// <summary>
        /// "1" is shared by ValueEnabled and ValueJapan, so a region read compares against the same
        /// text as an enable flag.
        /// </summary>
        private const string ValueEnabled = "1";
        private const string ValueDisabled = "0";
        private const string ValueJapan = "1";
        /// <summary>
        /// Written only by the startup region override; ReadRegion maps it to China.
        /// </summary>
        private const string ValueChinese = "8";
        private const string ValueInternational = "4";
        private const string ValueKeyboard = "keyboard";
        private const string ValueXinput = "xinput";
        private const string ValueDinput = "dinput";
        /// <summary>
        /// Fallback for io4 restrict, kept as text because it doubles as the ReadIniValue default.
        /// </summary>
        private const string DefaultAngle = "128";

        private const string ConfigZhJsonPath = "AMDaemon\\config_zh.json";
        private const string ConfigHookJsonPath = "AMDaemon\\config_hook.json";
        /// <summary>
        /// Hashed with MD5 to version the keychip and cabinet-mode registry names.
        /// </summary>
        private const string AmfsIcf1Path = "AMDaemon\\amfs\\ICF1";
        /// <summary>
        /// Manifest resource name; if the resource is missing, the template step reports failure
        /// and the display saves are skipped.
        /// </summary>
        private const string GameUserSettingsTemplateResourceName = "GameLauncher.Resources.Templates.GameUserSettings.default.ini";
        /// <summary>
        /// Upper length bound checked by IsValidAimeRemoteSuffix.
        /// </summary>
        public const int AimeRemoteSuffixMaxLength = 32;
        /// <summary>
        /// Combined in order below the executable's base directory by GetLocalRadioSongsDirectory.
        /// </summary>
        private static readonly string[] LocalRadioSongsRelativeSegments =
        {
            "WindowsNoEditor",
            "GameProject",
            "Binaries",
            "Win64",
            "ue4ss",
            "Mods",
            "LocalRadio",
            "Songs"
        };
        /// <summary>
        /// Each key is both the [keyboard] INI key and, with the "keyboard." prefix, a registry
        /// name; values are the defaults used when the INI value is empty. The ordinal comparer
        /// makes the keys case-sensitive.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> KeyboardDefaultValues = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["keyTest"] = "0x70",
            ["keyService"] = "0x71",
            ["keyCoin"] = "0x72",
            ["keyUp"] = "0x26",
            ["keyDown"] = "0x28",
            ["keyLeft"] = "0x25",
            ["keyRight"] = "0x27",
            ["keyStart"] = "0x46",
            ["keyViewChange"] = "0x56",
            ["keySteeringLeft"] = "0x41",
            ["keySteeringRight"] = "0x44",
            ["keyAccelerate"] = "0x57",
            ["keyAccel90"] = "0x4D",
            ["keyBrake"] = "0x20",
            ["keyShiftUp"] = "0x45",
            ["keyShiftDown"] = "0x51",
            ["keyGear1"] = "0x31",
            ["keyGear2"] = "0x32",
            ["keyGear3"] = "0x33",
            ["keyGear4"] = "0x34",
            ["keyGear5"] = "0x35",
            ["keyGear6"] = "0x36",
            ["smoothingRate"] = "80",
            ["autoNeutral"] = "1",
            ["enableSmoothing"] = "1",
        };

        /// <summary>
        /// Gamepad defaults for [xinput]; buttons are stored by name and accel90 defaults to empty.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> XinputDefaultValues = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["test"] = "SELECT",
            ["service"] = "Y",
            ["coin"] = "X",
            ["scanCard"] = "START",
            ["timeup"] = "R3",
            ["start"] = "A",
            ["viewChange"] = "B",
            ["shiftUp"] = "R1",
            ["shiftDown"] = "L1",
            ["brake"] = "LT",
            ["accel"] = "RT",
            ["accel90"] = string.Empty,
            ["rumbleStrength"] = "20",
            ["rumbleDuration"] = "10",
            ["autoNeutral"] = "1",
            ["singleStickSteering"] = "1",
            ["enableSmoothing"] = "0",
            ["smoothingRate"] = "80",
            ["leftStickDeadzone"] = "7849",
            ["rightStickDeadzone"] = "8689",
        };

        /// <summary>
        /// Wheel defaults for [dinput]: device names empty, buttons as numbers and axes as letters.
        /// The force-feedback values match the fallbacks in ReadDinputForceFeedback.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, string> DinputDefaultValues = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["deviceName"] = string.Empty,
            ["pedalsName"] = string.Empty,
            ["shifterName"] = string.Empty,
            ["buttonboxName"] = string.Empty,
            ["seqShifter"] = "0",
            ["accel90Optimize"] = "0",
            ["brakeAxis"] = "U",
            ["accelAxis"] = "Y",
            ["test"] = "12",
            ["service"] = "11",
            ["coin"] = "4",
            ["scanCard"] = "24",
            ["start"] = "1",
            ["viewChange"] = "3",
            ["up"] = "0",
            ["down"] = "0",
            ["left"] = "0",
            ["right"] = "0",
            ["timeup"] = "3",
            ["shiftDown"] = "6",
            ["shiftUp"] = "5",
            ["gear1"] = "13",
            ["gear2"] = "14",
            ["gear3"] = "15",
            ["gear4"] = "16",
            ["gear5"] = "17",
            ["gear6"] = "18",
            ["reverseAccelAxis"] = "0",
            ["reverseBrakeAxis"] = "0",
            ["constantForceStrength"] = "5",
            ["centerSpringStrength"] = "40",
            ["damperStrength"] = "100",
            ["rumbleStrength"] = "20",
            ["rumbleDuration"] = "10",
            ["baseDamperFraction"] = "20",
            ["deadband"] = "20"
        };

        // --- INI 底层工具（仅在分部类之间共享） ---

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetPrivateProfileString(
            string lpAppName, string lpKeyName, string lpDefault,
            StringBuilder lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// A null key deletes the whole section and a null string deletes a single key, which
        /// PruneInputSectionsByMode, SaveInputMode and DeleteIniValue rely on.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WritePrivateProfileString(
            string lpAppName, string? lpKeyName, string? lpString, string lpFileName);

        /// <summary>
        /// Runs once per instance; both byte arrays stay fixed for the lifetime of the service.
        /// </summary>
        public ConfigService()
        {
            string seed = "<credential-key-seed>";
            using (var sha = SHA256.Create())
            {
                // SHA-256 output is 32 bytes, giving an AES-256 key.
                _credentialKey = sha.ComputeHash(Encoding.UTF8.GetBytes(seed));
                // A second hash over the seed plus "IV" is cut to its first 16 bytes, the AES
                // block size an IV must match.
                _credentialIv = sha.ComputeHash(Encoding.UTF8.GetBytes(seed + "IV"))[..16];
            }
        }

        /// <summary>
        /// Reads through a 256-character buffer, so longer values come back truncated. The
        /// "undefined" sentinel turns a missing key into an empty string, and a stored value of
        /// literally "undefined" is also returned as empty. A caller-supplied default, such as "1"
        /// in ReadInputMode, is returned unchanged for a missing key.
        /// </summary>
        public string ReadIniValue(string filePath, string section, string key, string defaultValue = DefaultTextUndefined)
        {
            var sb = new StringBuilder(256);
            GetPrivateProfileString(section, key, defaultValue, sb, sb.Capacity, filePath);
            string value = sb.ToString();
            return value == DefaultTextUndefined ? string.Empty : value;
        }

        /// <summary>
        /// 写 INI 前确保目录存在。
        /// </summary>
        public void WriteIniValue(string filePath, string section, string key, string value)
        {
            // The folder is created first, so a write into a missing directory has somewhere to
            // go; the Win32 return value is discarded, so a failed write is not reported.
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            WritePrivateProfileString(section, key, value, filePath);
        }

        public void DeleteIniValue(string filePath, string section, string key)
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // A null string removes the key; the directory step mirrors WriteIniValue even though
            // nothing is added.
            WritePrivateProfileString(section, key, null, filePath);
        }

        /// <summary>
        /// 输入模式("Keyboard"/"Gamepad"/"Wheel"/"Io4Board")变更事件，每次 SaveInputMode 后触发。
        /// </summary>
        public event EventHandler<string>? InputModeChanged;

        /// <summary>
        /// GameUserSettings.ini 存在但尚未初始化（无 Version）时，用内嵌默认模板覆盖写入（UTF-8 无 BOM、CRLF）。
        /// </summary>
        private bool EnsureGameUserSettingsTemplateInitialized()
        {
            // Returns false when the file is absent, so the display saves never create it.
            if (!File.Exists(GameUserSettingsPath))
                return false;

            // A non-blank Version key marks the file as initialized, and its existing content is
            // kept.
            if (!string.IsNullOrWhiteSpace(ReadIniValue(GameUserSettingsPath, SectionGameUserSettings, "Version")))
                return true;

            try
            {
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(GameUserSettingsTemplateResourceName);
                if (stream == null)
                    return false;

                // Reaching this point replaces the whole file with the embedded template,
                // discarding whatever keys it held.
                using var reader = new StreamReader(stream, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
                string text = reader.ReadToEnd();
                // Line endings are unified to CRLF and a final CRLF is ensured, e.g. "a\r\nb\rc"
                // becomes "a\r\nb\r\nc\r\n".
                text = text.Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "\r\n");
                if (!text.EndsWith("\r\n", StringComparison.Ordinal))
                    text += "\r\n";

                var utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
                File.WriteAllText(GameUserSettingsPath, text, utf8NoBom);
                return true;
            }
            catch
            {
                // Any read or write failure reports false, and the caller then skips its writes.
                return false;
            }
        }
    }
}
