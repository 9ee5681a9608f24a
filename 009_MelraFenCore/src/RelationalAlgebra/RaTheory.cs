/*
 * Records the rewrites the relational-algebra engine does not perform and why, with full citation
 * strings for the reasons that have a source. Each note pairs a key, a reason that may hold a {0}
 * placeholder and an optional citation. DeliberatelyNotDone turns the notes into display strings,
 * and both lists are built once when the type is first used.
 */
namespace MelraFen.Core.RelationalAlgebra;

/// <summary>
/// 만드는 근거와 만들지 않기로 한 근거의 기록. 근거 없이 만든 규칙은 빼요.
/// </summary>
public static class RaTheory
{
    /// <summary>
    /// Each constant is a complete citation string; three of them serve as the Detail of a note
    /// below.
    /// </summary>
    public const string AhoSagivUllman79 =
        "Aho, Sagiv & Ullman, \"Equivalences Among Relational Expressions\", " +
        "SIAM J. Comput. 8(2):218–246, 1979";

    public const string ChandraMerlin77 =
        "Chandra & Merlin, \"Optimal Implementation of Conjunctive Queries in Relational Data Bases\", " +
        "STOC 1977, pp. 77–90";

    public const string JarkeKoch84 =
        "Jarke & Koch, \"Query Optimization in Database Systems\", " +
        "ACM Computing Surveys 16(2):111–152, 1984";

    public const string SmithChang75 =
        "Smith & Chang, \"Optimizing the Performance of a Relational Algebra Database Interface\", " +
        "CACM 18(10):568–579, 1975";

    public const string SelingerEtAl79 =
        "Selinger, Astrahan, Chamberlin, Lorie & Price, " +
        "\"Access Path Selection in a Relational Database Management System\", " +
        "SIGMOD 1979, pp. 23–34";

    public const string LevyMumickSagiv94 =
        "Levy, Mumick & Sagiv, \"Query Optimization by Predicate Move-Around\", " +
        "VLDB 1994, pp. 96–107";

    public const string GalindoLegariaRosenthal97 =
        "Galindo-Legaria & Rosenthal, \"Outerjoin Simplification and Reordering for Query Optimization\", " +
        "ACM TODS 22(1):43–73, 1997";

    /// <summary>
    /// 하지 않기로 한 것과 그 사유. 출처가 있으면 함께 적어요.
    /// </summary>
    public static readonly IReadOnlyList<(string Skip, string Why, string? Detail)> DeliberatelyNotDoneNotes = new[]
    {
        ("Ra_Skip_OuterJoinPushdown",
         "바깥조인 아래로 조건 내리기 — 안전 조건 판정이 어려워 통째로 안 해요 ({0})",
         GalindoLegariaRosenthal97),
        ("Ra_Skip_ContradictionFolding",
         "모순 폴딩으로 절 통째 지우기 — NULL 3치논리에서 위험해요", null),
        ("Ra_Skip_UnionRewrite",
         "UNION ↔ UNION ALL 바꾸기 — 중복을 세는 방식이 달라 다른 질의예요", null),
        ("Ra_Skip_SubqueryFlatten",
         "서브쿼리 평탄화(magic sets 류) — 등가 판정이 까다로워 이번 범위 밖이에요 ({0})",
         LevyMumickSagiv94),
        ("Ra_Skip_CostBasedJoinOrder",
         "비용 기반 조인 순서 선택 — 통계가 필요해 표시 전용인 이 엔진의 몫이 아니에요 ({0})",
         SelingerEtAl79),
    };

    /// <summary>
    /// Static field initializers run in textual order, so the notes list already exists here. A
    /// note with a Detail has it put into {0} by string.Format; a note without one keeps its reason
    /// as written, and the key is dropped from the result.
    /// </summary>
    public static readonly IReadOnlyList<string> DeliberatelyNotDone =
        DeliberatelyNotDoneNotes.Select(n =>
            n.Detail == null ? n.Why : string.Format(n.Why, n.Detail)).ToList();
}
