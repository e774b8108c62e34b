using System.Reflection;
using System.Windows.Media;

namespace Hts.App.Services;

/// <summary>
/// 창 제목·헤더·아이콘에 쓰는 브랜드 정보. UI 스레드에서 접근(pack URI 로딩은 WPF 가 최초 접근 때 적용).
/// </summary>
public static class Branding
{
    // 브랜드별 자산. 기본 ↔ 퍼블릭(TORDAVIA). ApplyPreset 으로 전환.
    private static string _iconPath = "pack://application:,,,/Assets/app.ico";
    private static string _logoPath = "pack://application:,,,/Assets/logo.png";
    private static string _markPath = "pack://application:,,,/Assets/mark_jallefen.png";

    /// <summary>배포자 브랜드 프리셋 적용. brandId = "public" 이면 퍼블릭, 그 밖의 값은 기본.
    /// 자산은 컴파일 포함 Assets.</summary>
    public static bool ApplyPreset(string? brandId)
    {
        // Comparison is trimmed and case-insensitive; null or any other value leaves the current
        // settings unchanged.
        if (brandId?.Trim().ToLowerInvariant() == "public")
        {
            Name = "TORDAVIA";
            ShowTagline = false;
            SetAssets(
                "pack://application:,,,/Assets/app-public.ico",
                "pack://application:,,,/Assets/logo_public_dark.png",
                "pack://application:,,,/Assets/mark_public.png");
            return true;
        }
        // Does not restore default assets once the public preset has been applied.
        return false; // 기본 — 이미 constants/assets 가 기본
    }

    private static void SetAssets(string iconPath, string logoPath, string markPath)
    {
        // Cached images are cleared so the next Icon, Logo or Mark access loads the new paths;
        // images already bound in the UI do not change.
        _iconPath = iconPath;
        _logoPath = logoPath;
        _markPath = markPath;
        // 캐시 무효화(재적용 보조)
        _icon = null; _logo = null; _mark = null;
    }

    /// <summary>제품명. 프리셋이 바꾼다.</summary>
    public static string Name { get; internal set; } = "TORDAVIA";

    /// <summary>슬로건(하위 문구) 표시 여부. 퍼블릭은 끈다.</summary>
    public static bool ShowTagline { get; private set; } = true;

    /// <summary>
    /// Lazily loaded on first access; not thread-safe, hence UI-thread-only use.
    /// </summary>
    private static ImageSource? _icon, _logo, _mark; // 창·로그인 로고

    /// <summary>릴리스 버전(예 1.1.0). 빌드 타임에 AssemblyInformationalVersion 으로 주입된다.</summary>
    public static string Version =>
        System.Reflection.Assembly.GetExecutingAssembly()
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion?.Split('+')[0] ?? "";

    /// <summary>타이틀/표시용 버전 문자열("v1.1.0"). 미주입 시 빈 문자열.</summary>
    public static string VersionText => string.IsNullOrEmpty(Version) ? "" : $"v{Version}";

    /// <summary>창 제목 옆 작은 아이콘.</summary>
    public static ImageSource Icon => _icon ??= Load(_iconPath);

    /// <summary>로그인/스플래시 큰 로고.</summary>
    public static ImageSource Logo => _logo ??= Load(_logoPath);

    /// <summary>원형 브랜드 마크(헤더 로고). 퍼블릭이면 퍼블릭 마크로 교체.</summary>
    public static ImageSource Mark => _mark ??= Load(_markPath);

    private static ImageSource Load(string packUri)
    {
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri(packUri);
        // OnLoad reads the image fully during EndInit, so the frozen bitmap holds no open stream.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();
        return bmp;
    }
}
