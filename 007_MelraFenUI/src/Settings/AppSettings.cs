using System.IO;
using System.Text.Json;

using Serilog;

namespace MelraFen.UI.Settings;

public class DefaultColumnDef
{
    public string LogicalName { get; set; } = "";
    public string Name { get; set; } = "";
    public string DataType { get; set; } = "VARCHAR2";
    public string LengthPrecision { get; set; } = "";
    public string DefaultValue { get; set; } = "";
    public bool PrimaryKey { get; set; }
    public bool NotNull { get; set; }
}

/// <summary>
/// 외부 도구(PlantUML·Java) 경로 설정. <b>프로젝트가 아니라 PC에 저장한다</b> — 경로는 그
/// 컴퓨터에만 있고 라이선스 확인도 PC마다 다시 한다.
/// </summary>
public sealed class ExternalToolPaths
{
    // 경로는 사용자가 파일을 골라 얻는 것이 원칙이다.
    public string PlantUmlJarPath { get; set; } = "";

    public string JavaExePath { get; set; } = "";

    public bool LicenseAcknowledged { get; set; }

    /// <summary>이 PC에서 라이선스를 확인한 시각(UTC).</summary>
    public string AcknowledgedAtUtc { get; set; } = "";

    /// <summary>경로를 어떤 방식으로 찾을지.</summary>
    public string DiscoveryPolicy { get; set; } = "StrictExplicit";
}

public sealed class AppSettings
{
    /// <summary>
    /// This path is under LocalApplicationData, unlike theme.txt and language.txt.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "MelraFen",
        "settings.json");

    private static AppSettings? _instance;
    /// <summary>
    /// The file is loaded once on first access. Later changes to the file are not re-read.
    /// </summary>
    public static AppSettings Instance => _instance ??= Load();

    // 새 테이블 DDL 기본값 사용 여부
    public bool UseDefaultColumns { get; set; }

    // 편집기 기본값
    public string EditorInsertSpacing { get; set; } = "Normal"; // None | Normal | Compact
    public bool EditorAutoComma { get; set; }

    /// <summary>여러 SQL 결과 창 하나의 높이(px).</summary>
    public int ResultPaneHeightPx { get; set; } = 240;

    // 다중 SQL 오류 정책: StopOnError | ContinueOnError
    public string MultiErrorPolicy { get; set; } = "StopOnError";

    /// <summary>여러 결과 배치 방식.</summary>
    public string MultiResultLayout { get; set; } = "Auto";

    public string SaveDefaultLocation { get; set; } = "Favorites";

    /// <summary>UI 글꼴 선호값.</summary>
    public MelraFen.Core.Ui.FontPreferences Fonts { get; set; } = new();

    // 표시할 DB 종류 (DB 관리에서 설정)
    public List<string> VisibleProviders { get; set; } = ["Oracle"];

    // 단축키 커스터마이징
    public Dictionary<string, string> ShortcutOverrides { get; set; } = [];

    // 외부 도구 경로 (PlantUML·Java). 이 PC의 로컬 경로라 AppSettings 에 둔다.
    public ExternalToolPaths ExternalTools { get; set; } = new();

    /// <summary>결과 화면에 한 번에 올릴 행 수.</summary>
    public int ResultRowLimit { get; set; } = MelraFen.Core.SqlAnalysis.RowLimitPolicy.Default;

    /// <summary>테이블 SELECT 상한 방식.</summary>
    public string TableBrowseLimitMode { get; set; } = "Rows";

    /// <summary>
    /// 운영 시스템에 <c>INSERT</c>·<c>UPDATE</c>·<c>DELETE</c>·<c>MERGE</c>·<c>COMMIT</c>·<c>ROLLBACK</c> 을
    /// 보내기 전에 한 번 더 물을지.
    ///
    /// 기본값은<b>켜짐</b>이다. 끄면 운영에서 쓰기가 바로 나간다.
    /// </summary>
    public bool ConfirmProductionExecution { get; set; } = true;

    // 새 테이블 DDL 기본 컬럼: [{pk, logical, name, type, len, default}]
    public List<DefaultColumnDef> DefaultColumns { get; set; } = [];

    private static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                string json = File.ReadAllText(FilePath);
                // A JSON literal null gives defaults. Properties missing from the file keep their
                // initializer values. A list in the file replaces its default, for example
                // VisibleProviders.
                return JsonSerializer.Deserialize<AppSettings>(json) ?? new AppSettings();
            }
        }
        catch (Exception ex)
        {
            // 파일 손상 시 기본값으로 시작
            Log.Warning(ex, "설정 파일을 읽지 못해 기본값으로 시작합니다: {Path}", FilePath);
        }

        // A missing file gives defaults without logging.
        return new AppSettings();
    }

    /// <summary>
    /// 설정을 파일에 쓴다. <c>true</c> 면 디스크에 들어갔다.
    ///
    /// 실패하면 <see cref="LastSaveError"/> 에 사유를 남긴다.
    /// </summary>
    public bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // LastSaveError has a public getter, so it is written too. Reading ignores it because
            // its setter is private.
            string json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(FilePath, json);
            // LastSaveError is cleared only by a successful save.
            LastSaveError = null;
            return true;
        }
        catch (Exception ex)
        {
            LastSaveError = ex.Message;
            Log.Error(ex, "설정 파일을 저장하지 못했습니다: {Path}", FilePath);
            return false;
        }
    }

    /// <summary>마지막 저장이 실패했으면 그 사유(없으면 <c>null</c>).</summary>
    public string? LastSaveError { get; private set; }
}

/// <summary>
/// 표시할 DB 종류 필터. 등록된 공급자 이름 가운데 화이트리스트에 든 것만 남긴다.
/// </summary>
public static class ProviderVisibilityFilter
{
    /// <summary>
    /// 레지스트리에 등록된 이름 가운데 화이트리스트에 든 것만 남긴다.
    /// 결과가 비면 Oracle 만 남긴다.
    /// </summary>
    public static List<string> Apply(IReadOnlyList<string> registeredProviderNames, IReadOnlyList<string> whitelist)
    {
        ArgumentNullException.ThrowIfNull(registeredProviderNames);
        // A null whitelist counts as empty. Matching is ordinal and case-sensitive.
        HashSet<string> set = new(whitelist ?? Array.Empty<string>(), StringComparer.Ordinal);
        // Registered order is kept.
        List<string> kept = registeredProviderNames.Where(set.Contains).ToList();
        if (kept.Count == 0)
        {
            // For example, registered [Oracle, PostgreSql] with whitelist [MySql] gives [Oracle].
            // If Oracle is not registered, the result is empty.
            kept = registeredProviderNames.Where(n => n == "Oracle").ToList();
        }

        return kept;
    }
}
