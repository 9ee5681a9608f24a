/*
 * Keeps an in-memory catalogue of application commands, starts it with a fixed set of built-in
 * entries, and lets callers list, add or replace, and search those commands. One lock object
 * guards the list in every method. Read methods hand back a new list, so a caller can enumerate
 * its result while other threads register commands. Nothing is written to disk, so registrations
 * last only as long as the service instance.
 */
namespace MelraFen.Core.Services;

public sealed class CommandHubService : ICommandHubService
{
    /// <summary>
    /// Built-ins come first in their declared order. Commands registered later go on the end unless
    /// they replace an entry that has the same Id, which keeps its position.
    /// </summary>
    private readonly List<AppCommand> _commands = new();
    private readonly object _lock = new();

    public CommandHubService()
    {
        var builtIn = new AppCommand[]
        {
            new("exec.run",              "Execute SQL",        "현재 편집기의 SQL 실행",           "F5",             "실행"),
            new("exec.format",           "Format SQL",         "SQL 코드 포맷 정리",              "Ctrl+Shift+F",   "편집"),
            new("tool.databeam",         "Open DataBeam",       "데이터 일괄 가져오기 마법사",      null,             "도구"),
            new("tool.datashot",         "Open DataShot",       "테이블 스냅샷 캡처",              null,             "도구"),
            new("tool.datadiff",         "Open DataDiff",       "두 테이블 데이터 비교",            null,             "도구"),
            new("tool.sourcediff",       "Open SourceDiff",     "소스 객체 변경 비교",             null,             "도구"),
            new("tool.envradar",         "Open EnvRadar",       "환경별 파라미터 비교",            null,             "도구"),
            new("tool.errorjumper",      "Open ErrorJumper",    "컴파일 오류 빠른 이동",            null,             "도구"),
            new("tool.lintscope",        "Open LintScope",      "SQL 코드 품질 검사",              null,             "분석"),
            new("tool.recompilechain",   "Open RecompileChain", "의존 객체 연쇄 재컴파일",          null,             "도구"),
            new("tool.indexwhisperer",   "Open IndexWhisperer", "인덱스 추천 분석",                null,             "분석"),
            new("tool.plandiff",         "Open PlanDiff",       "실행계획 비교",                    null,             "분석"),
            new("tool.awrviewer",        "Open AWRViewer",      "AWR 보고서 뷰어",                 null,             "성능"),
            new("tool.waitradar",        "Open WaitRadar",      "대기 이벤트 모니터",              null,             "성능"),
            new("tool.specbody",         "Open SpecBody",       "SPEC/BODY 편집기",                null,             "편집"),
            new("tool.plsqldebugger",    "Open PlsqlDebugger",  "PL/SQL 디버거",                   null,             "디버그"),
            new("tool.varwatcher",       "Open VarWatcher",     "변수 감시 패널",                  null,             "디버그"),
            new("tool.dataprofiler",     "Open DataProfiler",   "컬럼 데이터 프로파일링",           null,             "분석"),
            new("tool.datamask",         "Open DataMask",       "민감 데이터 마스킹",              null,             "보안"),
            new("tool.databridge",       "Open DataBridge",     "DB 간 데이터 이동",               null,             "도구"),
            new("tool.resultvault",      "Open ResultVault",    "쿼리 결과 저장소",                null,             "도구"),
            new("tool.orphanhunter",     "Open OrphanHunter",   "고아 객체 탐지",                  null,             "분석"),
            new("tool.qualityrules",     "Open QualityRules",   "코드 품질 규칙 설정",             null,             "분석"),
            new("tool.dependtree",       "Open DependTree",     "객체 의존성 트리",                null,             "분석"),
            new("tool.ddlsnapshot",      "Open DDLSnapshot",    "DDL 스냅샷 관리",                 null,             "도구"),
            new("tool.objectforge",      "Open ObjectForge",    "DB 객체 생성 마법사",             null,             "도구"),
            new("tool.partitionwizard",  "Open PartitionWizard","파티션 설계 마법사",              null,             "도구"),
            new("tool.naminglint",       "Open NamingLint",     "네이밍 규칙 검사",                null,             "분석"),
            new("tool.canvastoDdl",      "Open CanvasToDDL",    "스키마 캔버스를 DDL로 변환",       null,             "도구"),
        };
        lock (_lock) { _commands.AddRange(builtIn); }
    }

    public IReadOnlyList<AppCommand> GetCommands()
    {
        // Returns a snapshot copy, so later registrations do not change a list that a caller
        // already holds.
        lock (_lock) { return _commands.ToList(); }
    }

    public void RegisterCommand(AppCommand command)
    {
        lock (_lock)
        {
            // Ids are compared with ordinal, case-sensitive string equality, so 'Exec.Run' and
            // 'exec.run' count as two different commands.
            var idx = _commands.FindIndex(c => c.Id == command.Id);
            // A matching Id is overwritten at its existing index and keeps its place in the list.
            // Only a new Id makes the list longer.
            if (idx >= 0) _commands[idx] = command;
            else _commands.Add(command);
        }
    }

    public IReadOnlyList<AppCommand> Search(string query)
    {
        // An empty or whitespace-only query returns every command instead of matching nothing.
        // GetCommands takes the lock itself, so this call stays outside the lock block below.
        if (string.IsNullOrWhiteSpace(query)) return GetCommands();
        lock (_lock)
        {
            // Matching is a case-insensitive substring test on Name or Description only, so Id and
            // other fields are never searched. The query is not trimmed, so ' diff' with a leading
            // space matches only text that has a space before 'diff'.
            return _commands
                .Where(c => c.Name.Contains(query, StringComparison.OrdinalIgnoreCase)
                         || c.Description.Contains(query, StringComparison.OrdinalIgnoreCase))
                .ToList();
        }
    }
}
