using System;
using System.Globalization;
using GameLauncher.Resources;

namespace GameLauncher.Services;

/// <summary>
/// 界面语言：从 Strings 资源按当前语言取字符串。启动时使用保存的语言，没有保存时使用系统语言。
/// </summary>
public class LocalizationService
{
    public LocalizationService(ConfigService configService)
    {
        var saved = configService.ReadLanguage();
        ApplyCulture(string.IsNullOrEmpty(saved) ? DetectSystemLanguage() : saved);
    }

    /// <summary>SetLanguage 之后触发，界面据此刷新文字。</summary>
    public event EventHandler? LanguageChanged;

    public CultureInfo CurrentCulture { get; private set; } = CultureInfo.InvariantCulture;

    /// <summary>取当前语言的字符串；资源中没有该键时返回键名。</summary>
    public string GetString(string key) =>
        Strings.ResourceManager.GetString(key, CurrentCulture) ?? key;

    /// <summary>把系统界面语言映射到支持的语言代码，不支持时为 en-US。</summary>
    public string DetectSystemLanguage()
    {
        var culture = CultureInfo.CurrentUICulture;
        if (culture.Name.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
        {
            // 繁体：zh-TW、zh-HK、zh-MO、zh-Hant
            return culture.Name is "zh-TW" or "zh-HK" or "zh-MO" || culture.Name.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
                ? "zh-TW"
                : "zh-CN";
        }

        return culture.TwoLetterISOLanguageName switch
        {
            "ja" => "ja-JP",
            "es" => "es-ES",
            "fr" => "fr-FR",
            "pt" => "pt-BR",
            "ru" => "ru-RU",
            "de" => "de-DE",
            "ko" => "ko-KR",
            "it" => "it-IT",
            "vi" => "vi-VN",
            "th" => "th-TH",
            _ => "en-US"
        };
    }

    public void SetLanguage(string cultureName)
    {
        ApplyCulture(cultureName);
        LanguageChanged?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyCulture(string cultureName)
    {
        CultureInfo culture;
        try
        {
            culture = CultureInfo.GetCultureInfo(cultureName);
        }
        catch (CultureNotFoundException)
        {
            culture = CultureInfo.GetCultureInfo("en-US");
        }

        CurrentCulture = culture;
        Strings.Culture = culture;
        CultureInfo.CurrentUICulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }
}
