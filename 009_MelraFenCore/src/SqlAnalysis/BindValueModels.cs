namespace MelraFen.Core.SqlAnalysis;

/// <summary>바인드 변수 하나에 들어온 값 입력(이름·종류·값).</summary>
public sealed record BindValueInput(string Name, BindValueKind Kind, string? Value);

/// <summary>
/// 값 하나를 리터럴로 바꾼 결과. Literal 은 Status 가 Ok 일 때만 채워진다.
/// ResolvedKind 는 Auto 가 실제로 정해진 종류다.
/// </summary>
public sealed record BindValueRender(
    BindRenderStatus Status,
    string? Literal,
    BindValueKind ResolvedKind,
    string? Reason,
    IReadOnlyList<BindWarning> Warnings,
    BindInvalidReason? ReasonCode);

/// <summary>값이 무효인 이유 코드와 화면 문구에 끼울 인자(예: 숫자가 아닌 입력값).</summary>
public sealed record BindInvalidReason(BindInvalidReasonCode Code, string? Arg);

/// <summary>치환을 막은 변수 하나와 그 이유.</summary>
public sealed record BindIssue(string Name, BindRenderStatus Status, string Reason, BindInvalidReason? ReasonCode);

/// <summary>치환은 되지만 알려야 할 경고 하나.</summary>
public sealed record BindWarning(BindWarningCode Code, string Message);
