/*
 * Holds the application's current language code in one shared static field and turns it into
 * localized text through a lazily created ResourceManager. Initialize takes the code from an
 * argument, from the language file under local application data (copying a legacy file first if
 * only that exists), or from the operating system's installed UI culture. SetLanguage validates
 * the code, falls back to "en", and installs the matching resource culture for the calling thread
 * and for new threads. Every localized property and helper, including the nested groups, calls
 * GetString on each read, so text follows whichever language is active at that moment.
 * SetUserLanguage also saves the choice to disk.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Threading;

namespace MapPhotoExplorer;

/// <summary>
/// ローカリゼーションヘルパークラス
/// 言語の切り替えを行い、設定ファイルからの読み込みにも対応
/// </summary>
public static class LocalizationHelper
{
    // ────────────────────────────────────────────────────────
    // 静的フィールド
    // ────────────────────────────────────────────────────────

    private static string _currentLanguage = "en";

    /// <summary>18 言語をカバーする ResourceManager のシングルトン</summary>
    private static readonly Lazy<ResourceManager> _lazyResourceManager =
        new Lazy<ResourceManager>(() =>
            new ResourceManager("MapPhotoExplorer.Properties.Resources",
                                typeof(LocalizationHelper).Assembly)
        );

    /// <summary>
    /// Reading .Value builds the ResourceManager on first use only. Lazy's default mode lets one
    /// thread create it while other threads wait. The base name must match the embedded resource
    /// name, or lookups fail and GetString falls back to returning the key.
    /// </summary>
    private static ResourceManager Res => _lazyResourceManager.Value;

    /// <summary>指定キーの文字列を現在の UI カルチャで取得する。キーが存在しない場合はキー自体を返す。</summary>
    private static string GetString(string key)
    {
        // The catch covers lookup failures such as a missing resource set, so a bad key or a
        // broken resource setup shows the key text instead of throwing into UI code.
        try
        {
            // Looks up in the calling thread's UI culture, not in the stored language code, so a
            // thread that started before the last SetLanguage call can get text from the older
            // culture. A null result for an unknown key becomes the key itself, e.g. "UIHelp".
            return Res.GetString(key, Thread.CurrentThread.CurrentUICulture) ?? key;
        }
        catch
        {
            // Returning the key keeps the result non-null for the string.Format callers below. A
            // missing template such as "ErrorCopyError" then formats to itself, and the inserted
            // argument is dropped.
            return key;
        }
    }

    /// <summary>設定ファイルの保存先パス</summary>
    public static readonly string LanguageSettingFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "LormeRia", "MapPhotoExplorer", "language.txt"
    );

    /// <summary>旧設定ファイルのパス</summary>
    private static readonly string LegacyLanguageSettingFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "GpsPhotoViewer", "language.txt"
    );

    /// <summary>サポートする言語コード（18 言語）</summary>
    public static readonly HashSet<string> SupportedLanguages = new HashSet<string>
    {
        "ja", "en", "de", "fr", "es", "pt", "it", "ko", "nl", "pl",
        "sv", "nb", "da", "fi", "cs", "tr", "zh-cn", "zh-tw"
    };

    /// <summary>言語コード → resx カルチャ名のマッピング（英語はデフォルトresxを使用）</summary>
    private static readonly Dictionary<string, string> ResxCultureMap = new Dictionary<string, string>
    {
        ["ja"] = "ja-JP",
        ["en"] = "",       // デフォルト resx（Resources.resx）を使用
        ["de"] = "de",
        ["fr"] = "fr",
        ["es"] = "es",
        ["pt"] = "pt",
        ["it"] = "it",
        ["ko"] = "ko",
        ["nl"] = "nl",
        ["pl"] = "pl",
        ["sv"] = "sv",
        ["nb"] = "nb-NO",
        ["da"] = "da",
        ["fi"] = "fi",
        ["cs"] = "cs",
        ["tr"] = "tr",
        ["zh-cn"] = "zh-CN",
        ["zh-tw"] = "zh-TW"
    };

    /// <summary>
    /// 言語 → 国コードのマッピング（フラグボタン用）
    /// key: サポート言語コード, value: ISO 3166-1 alpha-2 国コード（小文字）
    /// </summary>
    public static readonly Dictionary<string, string> LanguageToCountryCode = new Dictionary<string, string>
    {
        ["ja"]    = "jp",  // 日本
        ["en"]    = "us",  // アメリカ
        ["de"]    = "de",  // ドイツ
        ["fr"]    = "fr",  // フランス
        ["es"]    = "es",  // スペイン
        ["pt"]    = "pt",  // ポルトガル
        ["it"]    = "it",  // イタリア
        ["ko"]    = "kr",  // 韓国
        ["nl"]    = "nl",  // オランダ
        ["pl"]    = "pl",  // ポーランド
        ["sv"]    = "se",  // スウェーデン
        ["nb"]    = "no",  // ノルウェー
        ["da"]    = "dk",  // デンマーク
        ["fi"]    = "fi",  // フィンランド
        ["cs"]    = "cz",  // チェコ
        ["tr"]    = "tr",  // トルコ
        ["zh-cn"] = "cn",  // 中国（簡体字）
        ["zh-tw"] = "tw",  // 台湾（繁体字）
    };

    /// <summary>言語コード → 母国語名（言語メニュー項目表示用）</summary>
    public static readonly Dictionary<string, string> NativeLanguageNames = new Dictionary<string, string>
    {
        ["ja"]    = "日本語",
        ["en"]    = "English",
        ["de"]    = "Deutsch",
        ["fr"]    = "Français",
        ["es"]    = "Español",
        ["pt"]    = "Português",
        ["it"]    = "Italiano",
        ["ko"]    = "한국어",
        ["nl"]    = "Nederlands",
        ["pl"]    = "Polski",
        ["sv"]    = "Svenska",
        ["nb"]    = "Norsk bokmål",
        ["da"]    = "Dansk",
        ["fi"]    = "Suomi",
        ["cs"]    = "Čeština",
        ["tr"]    = "Türkçe",
        ["zh-cn"] = "简体中文",
        ["zh-tw"] = "繁體中文",
    };

    // ────────────────────────────────────────────────────────
    // 現在言語プロパティ
    // ────────────────────────────────────────────────────────

    /// <summary>現在の言語コード（ja / en / de / ...）</summary>
    public static string CurrentLanguage => _currentLanguage;

    /// <summary>日本語かどうか</summary>
    public static bool IsJapanese => _currentLanguage == "ja";

    /// <summary>
    /// 日本語・英語の二択で文字列を返す簡易ヘルパー
    /// 日本語以外（17 言語）はすべて英語テキストにフォールバックする。
    /// resx を使わない動的テキスト（ステータスバーメッセージ・ダイアログ等）向け。
    /// </summary>
    public static string JpEn(string japanese, string english)
        => IsJapanese ? japanese : english;

    /// <summary>中国語かどうか（簡体字・繁体字の両方）</summary>
    public static bool IsChinese => _currentLanguage == "zh-cn" || _currentLanguage == "zh-tw";

    // ────────────────────────────────────────────────────────
    // 言語コード正規化
    // ────────────────────────────────────────────────────────

    /// <summary>旧バージョンの言語コードを新しいコードに変換する（後方互換性）</summary>
    public static string MigrateOldCode(string code) => code switch
    {
        "Japanese" => "ja",
        "English"  => "en",
        ""         => "",
        // 英語の地域コード → en へ正規化
        "en-us" or "en-gb" or "en-au" or "en-ca" => "en",
        // ポルトガルの地域コード → pt へ正規化
        "pt-br" or "pt-pt" => "pt",
        // 中国語の地域コード → zh-cn へ正規化
        "zh-hk" or "zh-sg" => "zh-cn",
        "zh" => "zh-cn",
        _    => code
    };

    // ────────────────────────────────────────────────────────
    // 初期化
    // ────────────────────────────────────────────────────────

    /// <summary>
    /// アプリケーション起動時に呼び出す初期化メソッド。
    /// 設定ファイルが存在する場合はそれを優先し、なければシステム言語を自動検出する。
    /// </summary>
    public static void Initialize(string? languageSetting = null)
    {
        // Initialize saves nothing; only SetUserLanguage writes the file, so a detected or
        // passed-in language lasts only for this run unless the user picks one.
        string languageCode;

        // A null or empty argument means "use the stored or detected language". When
        // LoadLanguageSetting succeeds, it has already placed a supported code in
        // _currentLanguage, and that value is read back here.
        if (string.IsNullOrEmpty(languageSetting))
        {
            // LoadLanguageSetting() が true を返した場合は LoadLanguageSetting() 内で
            // _currentLanguage が確定済み。重複を避けて直接フィールドを使う。
            languageCode = LoadLanguageSetting()
                ? _currentLanguage
                : DetectSystemLanguage();
        }
        else
        {
            // 旧形式のコードが渡された場合も正規化する
            languageCode = MigrateOldCode(languageSetting);
        }

        // SetLanguage runs on every path, so even a stored code gets its UI culture installed, and
        // an unsupported argument such as "ru" is replaced with "en" there.
        SetLanguage(languageCode);
    }

    // ────────────────────────────────────────────────────────
    // 言語設定の読み書き
    // ────────────────────────────────────────────────────────

    /// <summary>
    /// 設定ファイルから言語コードを読み込む。成功時は true。
    /// 読み込み成功時は _currentLanguage にも設定する（呼び出し元は _currentLanguage を参照すること）。
    /// </summary>
    public static bool LoadLanguageSetting()
    {
        // Any IO or access failure while migrating or reading is logged and reported as false.
        // _currentLanguage is left unchanged, so the caller falls back to detecting the system
        // language.
        try
        {
            // Runs first so that a setting saved only in the legacy location is copied to the
            // current path and read below in this same call.
            MigrateLegacyLanguageFileIfNeeded();

            // A missing file is not an error; the method returns false so the caller detects the
            // system language.
            if (File.Exists(LanguageSettingFile))
            {
                // Trim strips surrounding whitespace or a trailing newline left by hand editing.
                // SaveLanguageSetting itself writes the bare code.
                string savedLanguage = File.ReadAllText(LanguageSettingFile).Trim();
                // A file that is empty after trimming counts as no setting.
                if (!string.IsNullOrEmpty(savedLanguage))
                {
                    // Old stored values are normalized before the check, e.g. "Japanese" becomes
                    // "ja" and "pt-br" becomes "pt". The match is case-sensitive, so "JA" is
                    // passed through unchanged and then fails the supported check.
                    string migrated = MigrateOldCode(savedLanguage);
                    // An unknown code falls through to false without touching _currentLanguage.
                    if (SupportedLanguages.Contains(migrated))
                    {
                        // Only the field is set here, not the UI culture; callers still have to
                        // call SetLanguage, as Initialize does.
                        _currentLanguage = migrated;
                        // True tells Initialize to use _currentLanguage as already set.
                        return true;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Error loading language setting: {ex.Message}", ex);
        }

        // Reached for a missing file, empty content, an unsupported code or any caught exception.
        return false;
    }

    /// <summary>
    /// Copies the legacy roaming-profile language file to the current local path. Nothing happens
    /// when the new file already exists or the legacy file is absent, and the legacy file is left
    /// in place.
    /// </summary>
    private static void MigrateLegacyLanguageFileIfNeeded()
    {
        try
        {
            // An existing new file always wins, even if the legacy file holds a different code, so
            // a migrated or newly saved choice is never replaced.
            if (File.Exists(LanguageSettingFile))
            {
                return;
            }

            if (!File.Exists(LegacyLanguageSettingFile))
            {
                return;
            }

            // The target folder chain is created before copying because File.Copy does not create
            // directories.
            string? directory = Path.GetDirectoryName(LanguageSettingFile);
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // With overwrite false, a destination file that appears between the existence check
            // and the copy causes an IOException. That exception is logged below instead of the
            // file being replaced.
            File.Copy(LegacyLanguageSettingFile, LanguageSettingFile, overwrite: false);
        }
        catch (Exception ex)
        {
            // A migration failure is only logged; LoadLanguageSetting then finds no new file and
            // returns false.
            AppLogger.Warn($"Error migrating legacy language setting: {ex.Message}", ex);
        }
    }

    /// <summary>現在の言語設定を設定ファイルに保存する</summary>
    public static void SaveLanguageSetting()
    {
        // Write failures are logged and swallowed, so the in-memory language still changes for
        // this session even when it cannot be persisted.
        try
        {
            var directory = Path.GetDirectoryName(LanguageSettingFile);
            // Directory.CreateDirectory also creates any missing parent folders, so the whole
            // chain under local application data is built in one call.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory!);
            }

            // Writes the bare code, such as "de", with no newline and overwrites any previous
            // content. This is the format LoadLanguageSetting reads back.
            File.WriteAllText(LanguageSettingFile, _currentLanguage);
        }
        catch (Exception ex)
        {
            AppLogger.Warn($"Error saving language setting: {ex.Message}", ex);
        }
    }

    // ────────────────────────────────────────────────────────
    // 言語切替
    // ────────────────────────────────────────────────────────

    /// <summary>現在の言語を設定し、UICulture を更新する</summary>
    public static void SetLanguage(string code)
    {
        // The set lookup is exact and case-sensitive, so only the 18 lowercase codes pass; "zh-CN"
        // or "ru" become "en".
        if (!SupportedLanguages.Contains(code))
        {
            // サポートしない言語コードは英語にフォールバック
            code = "en";
        }

        // IsJapanese, IsChinese, JpEn and FormatDateTime read this field directly rather than the
        // thread culture, so they switch as soon as it is assigned.
        _currentLanguage = code;

        // "en" maps to an empty name, so the invariant culture is used and the ResourceManager
        // serves the neutral Resources.resx strings. Other codes map to specific names, e.g. "nb"
        // to "nb-NO" and "ja" to "ja-JP".
        string cultureName = ResxCultureMap.GetValueOrDefault(code, "");
        var culture = string.IsNullOrEmpty(cultureName)
            ? CultureInfo.InvariantCulture
            : new CultureInfo(cultureName);

        // Affects only the calling thread, normally the UI thread. GetString reads this value for
        // every lookup.
        Thread.CurrentThread.CurrentUICulture = culture;
        // Sets the default for threads created afterwards; threads already running keep their own
        // UI culture. CurrentCulture, which drives date and number formatting, is not changed
        // here.
        CultureInfo.DefaultThreadCurrentUICulture = culture;
    }

    /// <summary>ユーザーが選択した言語に切り替え、設定を保存する</summary>
    public static void SetUserLanguage(string languageCode)
    {
        // The order matters because SaveLanguageSetting writes _currentLanguage. Setting the
        // language first means the validated code is stored, so an unsupported input is saved as
        // "en".
        SetLanguage(languageCode);
        SaveLanguageSetting();
    }

    /// <summary>ユーザーが明示的に設定した言語コードを返す</summary>
    public static string GetUserLanguage() => _currentLanguage;

    /// <summary>
    /// システムのUIカルチャを検出して自動設定する
    /// InstalledUICulture を使用
    /// </summary>
    public static string DetectSystemLanguage()
    {
        // Uses the culture installed with the operating system rather than the thread's current UI
        // culture, so an earlier SetLanguage call does not influence detection.
        CultureInfo culture = CultureInfo.InstalledUICulture;
        string twoLetter = culture.TwoLetterISOLanguageName;
        // "zh" needs its own arm because the supported Chinese codes are not two letters. Names
        // containing "Hant", or equal to zh-TW, zh-HK or zh-MO, give "zh-tw", while "zh-CN" or
        // "zh-SG" give "zh-cn". Other supported two-letter codes are kept ("pt-BR" gives "pt",
        // "nb-NO" gives "nb"), and anything else, such as "ru", becomes "en".
        string detected = twoLetter switch
        {
            "ja" => "ja",
            "zh" => culture.Name.Contains("Hant", StringComparison.OrdinalIgnoreCase)
                        || culture.Name is "zh-TW" or "zh-HK" or "zh-MO"
                    ? "zh-tw"
                    : "zh-cn",
            _ when SupportedLanguages.Contains(twoLetter) => twoLetter,
            _ => "en"
        };
        // Every arm yields a member of SupportedLanguages, so SetLanguage never needs its fallback
        // for a detected value.
        return detected;
    }

    // ────────────────────────────────────────────────────────
    // Environment.SpecialFolder 名前変換
    // ────────────────────────────────────────────────────────

    public static string GetSpecialFolderDisplayName(Environment.SpecialFolder folder)
    {
        // Known shell folders map to resource keys. Program Files, Program Files (x86) and Windows
        // keep fixed names in every language, and any other enum value goes to
        // GetFallbackFolderName.
        return folder switch
        {
            Environment.SpecialFolder.Desktop => GetString("FolderDesktop"),
            Environment.SpecialFolder.MyDocuments => GetString("FolderDocuments"),
            Environment.SpecialFolder.MyPictures => GetString("FolderPictures"),
            Environment.SpecialFolder.MyMusic => GetString("FolderMusic"),
            Environment.SpecialFolder.MyVideos => GetString("FolderVideos"),
            Environment.SpecialFolder.Favorites => GetString("FolderFavorites"),
            Environment.SpecialFolder.Recent => GetString("FolderRecent"),
            Environment.SpecialFolder.SendTo => GetString("FolderSendTo"),
            Environment.SpecialFolder.StartMenu => GetString("FolderStartMenu"),
            Environment.SpecialFolder.Programs => GetString("FolderPrograms"),
            Environment.SpecialFolder.Startup => GetString("FolderStartup"),
            Environment.SpecialFolder.Templates => GetString("FolderTemplates"),
            Environment.SpecialFolder.ApplicationData => GetString("FolderApplicationData"),
            Environment.SpecialFolder.LocalApplicationData => GetString("FolderLocalApplicationData"),
            Environment.SpecialFolder.ProgramFiles => "Program Files",
            Environment.SpecialFolder.ProgramFilesX86 => "Program Files (x86)",
            Environment.SpecialFolder.CommonApplicationData => GetString("FolderCommonApplicationData"),
            Environment.SpecialFolder.System => GetString("FolderSystem"),
            Environment.SpecialFolder.Windows => "Windows",
            _ => GetFallbackFolderName(folder)
        };
    }

    /// <summary>
    /// Derives a display name from the folder's real path, or from the enum name when no usable
    /// path exists.
    /// </summary>
    private static string GetFallbackFolderName(Environment.SpecialFolder folder)
    {
        try
        {
            // May return an empty string when the folder does not exist on this system.
            string fullPath = Environment.GetFolderPath(folder);
            if (!string.IsNullOrEmpty(fullPath))
            {
                string folderName = Path.GetFileName(fullPath);
                // A path ending in a separator, such as a drive root, gives an empty file name and
                // falls through to the enum name.
                if (!string.IsNullOrEmpty(folderName))
                {
                    return folderName;
                }
            }
        }
        catch { }

        // Reached on an empty path, an empty last segment or any exception, e.g. returning
        // "AdminTools" for that enum value.
        return folder.ToString();
    }

    // ────────────────────────────────────────────────────────
    // フォルダ名変換
    // ────────────────────────────────────────────────────────

    public static string GetCommonFolderDisplayName(string folderName)
    {
        // Null or empty input is returned unchanged rather than looked up.
        if (string.IsNullOrEmpty(folderName))
            return folderName;

        // Lower-casing with the invariant culture makes "Downloads", "DOWNLOADS" and "downloads"
        // all match, without culture-specific casing rules such as the Turkish dotless i.
        string normalized = folderName.ToLowerInvariant();

        // Unmatched names return the caller's original string, not the lower-cased copy.
        // "OneDrive" comes back as a fixed name in every language.
        return normalized switch
        {
            "downloads" => GetString("FolderDownloads"),
            "onedrive" => "OneDrive",
            "3d objects" => GetString("Folder3DObjects"),
            "contacts" => GetString("FolderContacts"),
            "links" => GetString("FolderLinks"),
            "saved games" => GetString("FolderSavedGames"),
            "searches" => GetString("FolderSearches"),
            _ => folderName
        };
    }

    // ────────────────────────────────────────────────────────
    // ファイル種別表示
    // ────────────────────────────────────────────────────────

    public static string GetFileTypeDisplayName(string extension)
    {
        // A null or empty extension yields the generic localized file label from UI.File.
        if (string.IsNullOrEmpty(extension))
        {
            return UI.File;
        }

        // Upper-cases and then strips leading dots, so ".jpg" gives "JPG" and "..png" gives "PNG".
        string upperExt = extension.ToUpperInvariant().TrimStart('.');
        // The result is the extension, a space and the localized suffix; with a missing resource
        // the suffix is the key text "FormatFileSuffix".
        return $"{upperExt} {GetString("FormatFileSuffix")}";
    }

    // ────────────────────────────────────────────────────────
    // 書式付き文字列
    // ────────────────────────────────────────────────────────

    /// <summary>
    /// ローカライズされた書式で日時を返す。
    /// 日本語: yyyy/MM/dd HH:mm、英語など: CurrentCulture の短い日時形式を使用。
    /// </summary>
    public static string FormatDateTime(DateTime dateTime)
    {
        // The Japanese branch uses a fixed pattern, in which "/" is still replaced by the current
        // culture's date separator. Other languages use the short date-and-time pattern "g" of
        // CurrentCulture, which SetLanguage never changes, so that output follows the system's
        // regional settings rather than the chosen UI language.
        return IsJapanese
            ? dateTime.ToString("yyyy/MM/dd HH:mm")
            : dateTime.ToString("g", CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Shows sizes in whole kilobytes using truncating integer division.
    /// </summary>
    public static string FormatFileSize(long bytes)
    {
        // For example, 1536 bytes gives "1 KB" and 1048576 gives "1,024 KB", grouped with the
        // current culture's separator. Anything below 1024, including zero and negative values,
        // shows as "1 KB".
        return bytes < 1024
            ? "1 KB"
            : $"{bytes / 1024:N0} KB";
    }

    /// <summary>
    /// A fixed box-drawing line, the same in every language.
    /// </summary>
    public static string Separator => "─────────────────";

    /// <summary>
    /// ローカライズされたファイル数表示フォーマットを返す
    /// </summary>
    public static string FormatFileCount(int totalFiles, int gpsFiles)
    {
        // Argument 0 is the total count and argument 1 the GPS-tagged count. If the key is
        // missing, the key itself is the template, and it comes back without the numbers.
        return string.Format(GetString("FormatTotalFiles"), totalFiles, gpsFiles);
    }

    // ────────────────────────────────────────────────────────
    // デバッグメッセージ
    // ────────────────────────────────────────────────────────

    public static string GetDebugMessage(string key, params object[] args)
    {
        // Debug templates are fixed English regardless of the current language, and an unknown key
        // becomes its own template.
        string template = key switch
        {
            "DataContextSet" => "DataContext set: {0}",
            "RootItemsCount" => "RootItems count: {0}",
            "LoadingRootItems" => "Loading root items...",
            "PCIconObtained" => "PC icon obtained: {0}",
            "PCItemCreated" => "PC item created with icon: {0}",
            "PCItemAdded" => "PC item added to RootItems",
            _ => key
        };

        // With no arguments the template is returned as is, so braces in an unknown key are never
        // parsed. With arguments, ("RootItemsCount", 5) gives "RootItems count: 5", and arguments
        // beyond the placeholders are ignored.
        return args.Length == 0 ? template : string.Format(template, args);
    }

    /// <summary>現在の言語コード（例: ja, en）</summary>
    public static string CurrentLanguageCode => _currentLanguage;

    /// <summary>現在の UI カルチャ名（例: ja-JP, en-US）</summary>
    public static string CurrentUICultureName => CultureInfo.CurrentUICulture.Name;

    /// <summary>言語デバッグ情報を返す</summary>
    public static string GetLanguageInfo()
    {
        // CultureInfo.CurrentUICulture reflects the calling thread, so on a thread that predates
        // SetLanguage it can disagree with the language field shown next to it.
        return $"CurrentUICulture: {CultureInfo.CurrentUICulture.Name}, " +
               $"Language: {_currentLanguage}, " +
               $"IsJapanese: {IsJapanese}";
    }

    // ────────────────────────────────────────────────────────
    // UI テキスト定数（ResourceManager 経由）
    // ────────────────────────────────────────────────────────

    public static class UI
    {
        /// <summary>
        /// Each property does a fresh lookup on every read, so text already placed in the UI has to
        /// be read again after a language change. The keys follow the pattern of "UI" plus the
        /// property name, e.g. "UIHelp".
        /// </summary>
        public static string Help => GetString("UIHelp");
        public static string About => GetString("UIAbout");
        public static string LicenseRegistration => GetString("UILicenseRegistration");
        public static string GoogleSettings => GetString("UIGoogleSettings");
        public static string MoreOptions => GetString("UIMoreOptions");
        public static string RegisterSendTo => GetString("UIRegisterSendTo");
        public static string Language => GetString("UILanguage");
        public static string Settings => GetString("UISettings");
        public static string TabGeneral => GetString("UITabGeneral");
        public static string TabMap => GetString("UITabMap");
        public static string DetailInfo => GetString("UIDetailInfo");
        public static string NoGpsInfo => GetString("UINoGpsInfo");
        public static string MapType => GetString("UIMapType");
        public static string MapTypeButton => GetString("UIMapTypeButton");
        public static string Download => GetString("UIDownload");
        public static string Marker => GetString("UIMarker");
        public static string Display => GetString("UIDisplay");
        public static string SplitView => GetString("UISplitView");
        public static string Pin => GetString("UIPin");
        public static string DirectionToMarker => GetString("UIDirectionToMarker");
        public static string FileNames => GetString("UIFileNames");
        public static string ThumbnailImage => GetString("UIThumbnailImage");
        public static string LargeIcons => GetString("UILargeIcons");
        public static string MediumIcons => GetString("UIMediumIcons");
        public static string SmallIcons => GetString("UISmallIcons");
        public static string TinyIcons => GetString("UITinyIcons");
        public static string List => GetString("UIList");
        public static string VerticalSplit => GetString("UIVerticalSplit");
        public static string HorizontalSplit => GetString("UIHorizontalSplit");
        public static string SingleView => GetString("UISingleView");
        public static string ExifInfo => GetString("UIExifInfo");
        public static string Latitude => GetString("UILatitude");
        public static string Longitude => GetString("UILongitude");
        public static string Altitude => GetString("UIAltitude");
        public static string ShootingDirectionSatellite => GetString("UIShootingDirectionSatellite");
        public static string ShootingDirection => GetString("UIShootingDirection");
        public static string Maker => GetString("UIMaker");
        public static string ModelName => GetString("UIModelName");
        public static string LensMaker => GetString("UILensMaker");
        public static string LensModel => GetString("UILensModel");
        public static string TotalFiles => GetString("UITotalFiles");
        public static string ShootingDateTime => GetString("UIShootingDateTime");
        public static string OriginalDateTime => GetString("UIOriginalDateTime");
        public static string DigitalDateTime => GetString("UIDigitalDateTime");
        public static string FileInfo => GetString("UIFileInfo");
        public static string CreationDate => GetString("UICreationDate");
        public static string ModificationDate => GetString("UIModificationDate");
        public static string AccessDate => GetString("UIAccessDate");
        public static string CopyToClipboard => GetString("UICopyToClipboard");
        public static string AddressInfo => GetString("UIAddressInfo");
        public static string Location => GetString("UILocation");
        public static string AlignToPhotoDate => GetString("UIAlignToPhotoDate");
        public static string OsmLicenseTerms => GetString("UIOsmLicenseTerms");
        public static string Title => GetString("UITitle");
        public static string MapDatum => GetString("UIMapDatum");
        public static string DirectionRef => GetString("UIDirectionRef");
        public static string Software => GetString("UISoftware");
        public static string ShutterSpeed => GetString("UIShutterSpeed");
        public static string Aperture => GetString("UIAperture");
        public static string ISOSpeed => GetString("UIISOSpeed");
        public static string FocalLength => GetString("UIFocalLength");
        public static string ExposureBias => GetString("UIExposureBias");
        public static string MeteringMode => GetString("UIMeteringMode");
        public static string Flash => GetString("UIFlash");
        public static string WhiteBalance => GetString("UIWhiteBalance");
        public static string ImageWidth => GetString("UIImageWidth");
        public static string ImageHeight => GetString("UIImageHeight");
        public static string HorizontalResolution => GetString("UIHorizontalResolution");
        public static string VerticalResolution => GetString("UIVerticalResolution");
        public static string ColorSpace => GetString("UIColorSpace");
        public static string Copyright => GetString("UICopyright");
        public static string Artist => GetString("UIArtist");
        public static string GPSSpeed => GetString("UIGPSSpeed");
        public static string GPSTrack => GetString("UIGPSTrack");
        public static string GPSTrackRef => GetString("UIGPSTrackRef");
        public static string OsmStandard => GetString("UIOsmStandard");
        public static string OsmHumanitarian => GetString("UIOsmHumanitarian");
        public static string OsmTransport => GetString("UIOsmTransport");
        public static string OsmCycle => GetString("UIOsmCycle");
        public static string GoogleMapRoadmap => GetString("UIGoogleMapRoadmap");
        public static string GoogleMapTerrain => GetString("UIGoogleMapTerrain");
        public static string GoogleMapSatellite => GetString("UIGoogleMapSatellite");
        public static string GoogleMapHybrid => GetString("UIGoogleMapHybrid");
        public static string QuickAccess => GetString("UIQuickAccess");
        public static string PC => GetString("UIPC");
        public static string Address => GetString("UIAddress");
        public static string Refresh => GetString("UIRefresh");
        public static string Name => GetString("UIName");
        public static string DateModified => GetString("UIDateModified");
        public static string Type => GetString("UIType");
        public static string Size => GetString("UISize");
        public static string Folder => GetString("UIFolder");
        /// <summary>
        /// GetFileTypeDisplayName also uses this label when an extension is empty.
        /// </summary>
        public static string File => GetString("UIFile");
        public static string Loading => GetString("UILoading");
        public static string AccessDenied => GetString("UIAccessDenied");
        public static string ErrorLoading => GetString("UIErrorLoading");
        public static string NoPreview => GetString("UINoPreview");
        public static string Copy => GetString("UICopy");
        public static string Cut => GetString("UICut");
        public static string Paste => GetString("UIPaste");
        public static string Delete => GetString("UIDelete");
        public static string Rename => GetString("UIRename");
        public static string Properties => GetString("UIProperties");
        public static string EditGpsInfo => GetString("UIEditGpsInfo");
        public static string RemoveGpsInfo => GetString("UIRemoveGpsInfo");
        public static string Created => GetString("UICreated");
        public static string Modified => GetString("UIModified");
        public static string Accessed => GetString("UIAccessed");
        public static string Update => GetString("UIUpdate");
        public static string OK => GetString("UIOK");
        public static string Cancel => GetString("UICancel");
        public static string Back => GetString("UIBack");
        public static string Forward => GetString("UIForward");
        public static string Up => GetString("UIUp");
    }

    /// <summary>
    /// Drive type labels, keyed with a "DriveType" prefix and looked up on every read like the UI
    /// group.
    /// </summary>
    public static class DriveTypes
    {
        public static string LocalDisk => GetString("DriveTypeLocalDisk");
        public static string RemovableDisk => GetString("DriveTypeRemovableDisk");
        public static string DVDDrive => GetString("DriveTypeDVDDrive");
        public static string NetworkDrive => GetString("DriveTypeNetworkDrive");
        public static string RAMDisk => GetString("DriveTypeRAMDisk");
        public static string Disk => GetString("DriveTypeDisk");
    }

    /// <summary>
    /// Holds plain strings and one-argument formatting helpers keyed with an "Error" prefix.
    /// Confirmation titles and success texts are included alongside the errors, and each helper
    /// passes its argument as argument 0.
    /// </summary>
    public static class ErrorMessages
    {
        /// <summary>
        /// If the template has no placeholder, string.Format ignores the extra argument and the
        /// path is omitted rather than raising an error.
        /// </summary>
        public static string PathNotFound(string path)
            => string.Format(GetString("ErrorPathNotFound"), path);
        public static string PathError => GetString("ErrorPathError");
        public static string CannotOpenFile(string error)
            => string.Format(GetString("ErrorCannotOpenFile"), error);
        public static string Error => GetString("ErrorError");
        public static string NetworkDriveDisconnected(string name)
            => string.Format(GetString("ErrorNetworkDriveDisconnected"), name);
        public static string NetworkDrive => GetString("ErrorNetworkDrive");
        /// <summary>
        /// The count is inserted as argument 0 using the current culture's number formatting.
        /// </summary>
        public static string DeleteConfirmation(int count)
            => string.Format(GetString("ErrorDeleteConfirmation"), count);
        public static string DeleteConfirmationTitle => GetString("ErrorDeleteConfirmationTitle");
        public static string CopyError(string error)
            => string.Format(GetString("ErrorCopyError"), error);
        public static string MoveError(string error)
            => string.Format(GetString("ErrorMoveError"), error);
        public static string DeleteError(string error)
            => string.Format(GetString("ErrorDeleteError"), error);
        public static string PasteError(string error)
            => string.Format(GetString("ErrorPasteError"), error);
        public static string FileExists(string fileName)
            => string.Format(GetString("ErrorFileExists"), fileName);
        public static string FileExistsTitle => GetString("ErrorFileExistsTitle");
        public static string DateUpdateSuccess => GetString("ErrorDateUpdateSuccess");
        public static string DateUpdateError(string error)
            => string.Format(GetString("ErrorDateUpdateError"), error);
        public static string FileOrFolderNotFound => GetString("ErrorFileOrFolderNotFound");
        public static string InfoRetrievalError(string error)
            => string.Format(GetString("ErrorInfoRetrievalError"), error);
        public static string NoFileSelected => GetString("ErrorNoFileSelected");
        public static string DateTimeUpdateError(string error)
            => string.Format(GetString("ErrorDateTimeUpdateError"), error);
        public static string DateTimeUpdateErrorTitle => GetString("ErrorDateTimeUpdateErrorTitle");
        public static string MultipleItemsSelected(int count)
            => string.Format(GetString("ErrorMultipleItemsSelected"), count);
        public static string FileInfoNotAvailable => GetString("ErrorFileInfoNotAvailable");
        public static string FileNotFoundError => GetString("ErrorFileNotFoundError");
        public static string NoExifDateTime => GetString("ErrorNoExifDateTime");
        public static string InvalidDateTimeFormat => GetString("ErrorInvalidDateTimeFormat");
        public static string ConfirmSyncToPhotoDate(string dateTime)
            => string.Format(GetString("ErrorConfirmSyncToPhotoDate"), dateTime);
        public static string ConfirmTitle => GetString("ErrorConfirmTitle");
        public static string SuccessTitle => GetString("ErrorSuccessTitle");
        public static string SyncToPhotoDateSuccess => GetString("ErrorSyncToPhotoDateSuccess");
        public static string FileAccessDenied => GetString("ErrorFileAccessDenied");
        public static string UpdateFileInfoError(string error)
            => string.Format(GetString("ErrorUpdateFileInfoError"), error);
        public static string UnexpectedError(string error)
            => string.Format(GetString("ErrorUnexpectedError"), error);
    }

    /// <summary>
    /// Progress texts keyed with a "Progress" prefix, read fresh on each access so they follow the
    /// current language.
    /// </summary>
    public static class ProgressMessages
    {
        public static string FileListReading => GetString("ProgressFileListReading");
        public static string FileListPreparing => GetString("ProgressFileListPreparing");
        public static string FileListDisplaying => GetString("ProgressFileListDisplaying");
        public static string IconLoading => GetString("ProgressIconLoading");
        public static string GpsLoading => GetString("ProgressGpsLoading");
        public static string Processing => GetString("ProgressProcessing");
    }
}
