/*
 * Looks up translated UI strings for en, ko and cn and stores the chosen language. T first checks
 * a built-in table of extra keys, then walks the dotted key through that language's JSON file
 * under Assets/i18n, which is parsed once and cached. A key that can't be found comes back as the
 * key itself. SaveLang writes the setting file, updates UiLang.Current and then raises
 * LanguageChanged, while LoadSavedLang supplies UiLang's starting value.
 */
using System.IO;
using System.Text.Json.Nodes;
using PellaVex.Services;

namespace PellaVex.Helpers;

/// <summary>JSON i18n (en / ko / cn) with UI language</summary>
public static class UiText
{
    /// <summary>
    /// Parsed JSON roots per language, compared case-insensitively; a language whose file is absent
    /// is never stored, so the existence check repeats on each lookup.
    /// </summary>
    private static readonly Dictionary<string, JsonNode?> Cache = new(StringComparer.OrdinalIgnoreCase);
    public const string LangFile = "system-option-ui-lang.txt";

    /// <summary>
    /// Raised after UiLang.Current has changed, with the new code; it is not raised when the saved
    /// language was already current.
    /// </summary>
    public static event Action<string>? LanguageChanged;

    public static string CurrentLang => UiLang.Current.Lang;

    public static string Tr(string key) => T(CurrentLang, key);

    public static string LoadSavedLang()
    {
        try
        {
            var path = AppPaths.GetFile(LangFile);
            if (File.Exists(path))
            {
                // Only the three known codes are accepted; any other content, a missing file or a
                // read error falls through to Korean.
                var v = (File.ReadAllText(path) ?? "").Trim();
                if (v is "en" or "ko" or "cn") return v;
            }
        }
        catch { }
        return "ko";
    }

    public static void SaveLang(string lang)
    {
        // Unknown codes are saved as English, unlike LoadSavedLang, which defaults to Korean.
        if (lang is not ("en" or "ko" or "cn")) lang = "en";
        AppPaths.EnsureDirectory();
        File.WriteAllText(AppPaths.GetFile(LangFile), lang);
        // The file is written even when the language is unchanged; the early return only
        // suppresses the change notifications.
        if (UiLang.Current.Lang == lang) return;
        UiLang.Current.Set(lang);
        LanguageChanged?.Invoke(lang);
    }

    public static string T(string lang, string key)
    {
        if (string.IsNullOrWhiteSpace(key)) return "";
        // Unknown language codes fall back to English.
        lang = lang is "en" or "ko" or "cn" ? lang : "en";
        // Extras take priority over the JSON, so an extra key resolves even when the language file
        // is missing.
        if (Extras.TryGetValue(lang, out var o) && o.TryGetValue(key, out var ov))
            return ov;
        var root = Load(lang);
        // A key such as "extra.payroll" with no Extras entry becomes root["extra"]["payroll"]; the
        // first missing segment returns the whole key unchanged.
        foreach (var part in key.Split('.'))
        {
            root = root?[part];
            if (root == null) return key;
        }
        return root.GetValue<string>() ?? key;
    }

    private static JsonNode? Load(string lang)
    {
        if (Cache.TryGetValue(lang, out var cached))
            return cached;
        var path = Path.Combine(AppContext.BaseDirectory, "Assets", "i18n", lang + ".json");
        if (!File.Exists(path))
            return null;
        var node = JsonNode.Parse(File.ReadAllText(path));
        // A file whose JSON is the literal null yields null and is not cached.
        if (node != null)
            Cache[lang] = node;
        return node;
    }

    /// <summary>
    /// Per-language entries checked before the JSON files, keyed by the full dotted key; each of
    /// the three languages defines the same 20 keys.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Extras = new(StringComparer.OrdinalIgnoreCase)
    {
        ["en"] = new()
        {
            ["extra.use-cashless"] = "Use Cashless",
            ["extra.payments"] = "PAYMENTS / ORDER FLOW",
            ["extra.print-qr"] = "PRINT / QR",
            ["extra.admin"] = "ADMIN / SECURITY",
            ["extra.display"] = "DISPLAY / OPERATION",
            ["extra.customer-display-image"] = "Customer display image",
            ["extra.customer-display-image-hint"] = "Shown on the 2nd display when there is no order",
            ["extra.window-mode"] = "POS window",
            ["extra.table-time-display"] = "└ Table Time Display",
            ["extra.table-time-display-time"] = "Order Time",
            ["extra.table-time-display-elapsed"] = "Elapsed",
            ["extra.full-mode"] = "Full",
            ["extra.windowed-mode"] = "Window",
            ["extra.screen-layout"] = "POS layout",
            ["extra.layout-classic"] = "Classic",
            ["extra.layout-fullscreen"] = "Full Screen",
            ["extra.layout-forced-hint"] = "Screens 1100px wide or less (1024×768) always use Full Screen",
            ["extra.features"] = "FEATURES",
            ["extra.payroll"] = "PAYROLL",
            ["extra.menu-item-swap"] = "Menu item swap (receipt)",
        },
        ["ko"] = new()
        {
            ["extra.use-cashless"] = "캐시리스 사용",
            ["extra.payments"] = "결제 / 주문 흐름",
            ["extra.print-qr"] = "프린트 / QR",
            ["extra.admin"] = "관리 / 보안",
            ["extra.display"] = "화면 / 운영",
            ["extra.customer-display-image"] = "고객 화면 이미지",
            ["extra.customer-display-image-hint"] = "주문이 없을 때 2번 화면에 표시",
            ["extra.window-mode"] = "POS 화면",
            ["extra.table-time-display"] = "└ 테이블 시간 표시",
            ["extra.table-time-display-time"] = "주문시각",
            ["extra.table-time-display-elapsed"] = "경과시간",
            ["extra.full-mode"] = "풀모드",
            ["extra.windowed-mode"] = "창모드",
            ["extra.screen-layout"] = "POS 화면 배치",
            ["extra.layout-classic"] = "클래식",
            ["extra.layout-fullscreen"] = "전체 화면",
            ["extra.layout-forced-hint"] = "가로 1100px 이하 화면(1024×768)은 항상 전체 화면으로 표시",
            ["extra.features"] = "기능",
            ["extra.payroll"] = "급여",
            ["extra.menu-item-swap"] = "영수증 메뉴 교환",
        },
        ["cn"] = new()
        {
            ["extra.use-cashless"] = "使用无现金",
            ["extra.payments"] = "付款 / 点单流程",
            ["extra.print-qr"] = "打印 / 二维码",
            ["extra.admin"] = "管理 / 安全",
            ["extra.display"] = "显示 / 运营",
            ["extra.customer-display-image"] = "客户屏幕图片",
            ["extra.customer-display-image-hint"] = "没有订单时显示在第二屏幕",
            ["extra.window-mode"] = "POS 窗口",
            ["extra.table-time-display"] = "└ 餐桌时间显示",
            ["extra.table-time-display-time"] = "下单时间",
            ["extra.table-time-display-elapsed"] = "已用时间",
            ["extra.full-mode"] = "全屏",
            ["extra.windowed-mode"] = "窗口",
            ["extra.screen-layout"] = "POS 布局",
            ["extra.layout-classic"] = "经典布局",
            ["extra.layout-fullscreen"] = "全屏布局",
            ["extra.layout-forced-hint"] = "宽度 1100px 以下（1024×768）始终使用全屏布局",
            ["extra.features"] = "功能",
            ["extra.payroll"] = "工资",
            ["extra.menu-item-swap"] = "收据菜单替换",
        },
    };
}
