namespace MelraFen.Core.Services;

/// <summary>NL2SQL 호출 결과</summary>
public record NL2SqlResult(string GeneratedSql, string Explanation, bool IsSuccess, string? ErrorMessage = null);

/// <summary>Oracle NLS 설정 정보</summary>
public record NlsSettings(
    string DateFormat,
    string DateLanguage,
    string NumericCharacters,
    string CurrentSchema);

/// <summary>실행 계획 단일 스텝</summary>
public record PlanStep(
    int Id,
    int ParentId,
    string Operation,
    string Options,
    string? ObjectName,
    long? Rows,
    long? Cost,
    long? Bytes);
