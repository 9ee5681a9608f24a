using MelraFen.Core.Analysis.Complexity;

namespace MelraFen.Core.Report;

/// <summary>
/// 복잡도 등급 표가 한 행에 담는 것 — 이 행을 만든 쪽이 표시 형식(쉼표
/// 천 단위·괄호 split)을 미리 정해 둔다.
///
/// 보고서 등급표가 XLSX에 쉼표 없이 원시값으로 쓰던 것 *단 하나의 예외*를 지운다.
/// 앱·CSV는 그대로 통과시키고, HTML + **XLSX**는 이 행을
/// 쓴다 — 세 포맷이 한 값을 다른 값으로 보여 주던 파편화의 종착점이다.
///
/// 절체는 *따로* 채운다 — 하나가 깨져도 다른 절이 비지 않게 한다(무손실):
/// <para><see cref="Cc"/>·<see cref="Cog"/>·<see cref="Nest"/>·<see cref="Loc"/> 는 **결과가 있으면**
///      채운다 — 함수형이면 몸체, 단순 프로시저면 정의 본문, 없으면 그 절이 서술한 조각이다.</para>
/// <para><see cref="Recursion"/>·<see cref="EmbeddedSqlCount"/> 는 <c>DependencyExpression</c>의
///      절이 *양의 증거로 잡았을 때만* 채운다 — 형제 절은 질문이 없으므로 비워 둔다.</para>
///
/// 숫자 칸은 `string`이다 — 쉼표 있는 텍스트로 쓰는 것이 문서가 정한 형태다. 값이 없는 칸은 공백이다.
///
/// 채움 규칙은 보고서 응답 문서에 적혀 있다 — 이 표에는 **패키지·프로시저/함수·등급
/// ·근거·판정**이 그대로 들어간다.
/// </summary>
public sealed record ComplexityRow(
    /// <summary><b>판정 열</b> — 등급을 붙일 수 있는가. 라벨은 여기서 파생한다.
    /// <see cref="ComplexityVerdictKind.NotAMetricTarget"/>은
    /// 제목(<c>[기능]</c>)이 패키지·프로시저/함수가 아님을 알려 준다.</summary>
    ComplexityVerdictKind Verdict,

    /// <summary>등급. 보고서 문서는 비우는 것을 *정답으로 명문화*했다 — 공백 셀은
    /// 여기서 채워 넣지 않는다.</summary>
    int? Grade,

    /// <summary><b>근거</b> — 어느 단위의 어느 수치로 매겨졌는가. <c>Grade == null</c>이면 **반드시**
    /// 채운다(매겨지지 않은 건 매겨지지 않았다고 적는다).</summary>
    string GradeBasis,

    /// <summary>CC 절체. CC는 비율 척도라 <c>0.0000</c>도 답 안에 든다.</summary>
    string Cc,

    /// <summary>Cognitive 절체. 위와 같다.</summary>
    string Cog,

    /// <summary>Nest 절체. 위와 같다.</summary>
    string Nest,

    /// <summary>LOC 절체. 위와 같다.</summary>
    string Loc,

    /// <summary>CC 절의 사전제출 카드. 이 행에서 *실제로 일어난* 것이어야 기록이 이행이다.</summary>
    string? CcLexicalNote,

    /// <summary>재귀 절체 — <c>DependencyExpression</c>의 의존성 절이 **양의 증거로 잡았을 때만**.
    /// 본문이 없으니 셈하는 절이 아니라 잡는 절이 증거다.</summary>
    string? Recursion,

    /// <summary>내장 SQL 개수 절체 — 위와 같다.</summary>
    string? EmbeddedSqlCount,

    /// <summary><b>참조 뷰</b> 셀 — <b>뷰 다리</b>를 지나 닿은 것까지 센다.
    ///
    /// SQL 레이어의 <c>ExpressionComplexityVisibility.ReferencedViewCount</c>는
    /// FROM에 간 뷰 참조만 센다 — 그래서 뷰 다리가 잡은 단서는 거기에 들지 않는다.
    ///
    /// 서비스가 넘기는 값은 <c>기기록수 + 뷰다리수</c>이며, <c>null</c>이면 뷰 다리가 낼 수 없는 모드
    /// (<c>DependencyExpression</c>)다. <c>0</c>은 "잡아 보고 0개"다 — 이 둘이 다른 두 값이다.</summary>
    string? ViewRefs,

    string SubqDepth,
    string PredCount,
    string SetOps,
    string ViewDepth,

    /// <summary>상태 — 합계 칸의 <c>n/m 계산됨</c>.</summary>
    string Status,

    /// <summary>산정 비율의 분모가 복잡도 진단 가능으로 낸 멤버(RetrievalExpression 하의 CC 멤버)
    /// 개수 — 합계 행의 "분모는 '멤버 전체'가 아니라 '복잡도 진단 가능으로 낸 멤버'. ...여기에는 N개"에
    /// 그대로 들어간다. 한 단위 단계의 기록 수와 다르다. 합계면 합계의 멤버
    /// 수, CC가 돈 단위 행에서는 <c>1</c>이다.</summary>
    int MemberCount,

    string WorstMember,

    /// <summary><b>이유</b> — 등급이 매겨지지 않은 **단계**(네 절 중 Grade가 null인 것). 한 절이라도
    /// 검사가 돌았으면 비워 두지 않는다. <see cref="ComplexityVerdictKind.NotAMetricTarget"/>은
    /// 문장도 제목이 한다.</summary>
    string ReasonText);
