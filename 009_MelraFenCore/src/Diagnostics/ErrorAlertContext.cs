using MelraFen.Abstractions;
using MelraFen.Abstractions.Diagnostics;

namespace MelraFen.Core.Diagnostics;

/// <summary>
/// 오류 알림 다이얼로그에 넘기는 컨텍스트. 모든 필드는 init-only 라 한 번
/// 만든 컨텍스트는 불변 — 다이얼로그가 안심하고 들고 다닐 수 있어요.
///
/// 헤더 라벨은 한국어 기본값을 갖고, 호출자가 다른 라벨을 주입할 수 있어요.
/// MaskedNoticeFormat 의 {0} 에는 가린 자격증명 개수가 들어가요.
/// </summary>
public sealed record ErrorAlertContext(
    DbError Error,
    string? FriendlyDetail = null,
    string? Sql = null,
    IReadOnlyList<string>? InnerExceptionChain = null,
    string? StackTrace = null,
    DateTime? OccurredAtLocal = null,
    string? LogFilePath = null,
    string? ConnectionDisplayName = null,
    string? AccountName = null,
    string HeaderWhen = "🕒 발생 시각",
    string HeaderCode = "🏷 오류 코드",
    string HeaderFullMessage = "📋 전체 메시지",
    string HeaderSql = "🧾 실패한 SQL",
    string HeaderInner = "⛓ 내부 예외",
    string HeaderStack = "🧵 스택 추적",
    string HeaderLogPath = "📄 자세한 기록",
    string MaskedNoticeFormat = "🛡 자격증명 {0}곳을 가렸어요",

    // 오류 코드에 대응하는 사전 문구. 없으면 null.
    ErrorPhrase? Phrase = null,

    // 미등록 오류 코드일 때 본문 첫 줄에 보여줄 대체 문구.
    string? NoDictNotice = null);
