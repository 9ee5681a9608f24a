/*
 * Holds every phrase the ERD export puts into boxes, legends and headers, with one parameter per
 * phrase. Each parameter has a Korean default, so a caller only needs to name the phrases it
 * changes. Names ending in Fmt are composite format strings with numbered slots for counts.
 * TruncationFmt takes four values: entities shown, entities total, relations shown and relations
 * total. ColumnsNotRead and ColumnsZero are separate phrases, so a box whose columns were never
 * read does not look like a box with no columns.
 */
namespace MelraFen.Diagrams.Erd
{
    /// <summary>
    /// ERD 를 내보낼 때 상자·범례·머리말에 쓰는 문구.
    ///
    /// 컬럼이 0개인 상자와 컬럼을 읽지 않은 상자를 서로 다른 문구로 구별한다.
    /// </summary>
    public sealed record ErdEmitLabels(
        string ColumnsNotRead = "컬럼을 읽지 않았습니다 — 컬럼이 없다는 뜻이 아닙니다",
        string ColumnsZero = "컬럼이 0개입니다",
        string ColumnsShownPartialFmt = "컬럼 {0}개 중 {1}개만 그렸습니다",
        // 보여줄 말까지 화면의 몫으로 모은다.
        string ColumnNameMissing = "(이름 없음)",
        string DataTypeUnknown = "(자료형 모름)",
        string NullabilityUnknownNote = "NULL 허용 여부 모름",
        string NullabilityUnknownSuffix = "(NULL 허용 여부 모름)",
        // 범례 머리말도 화면의 몫으로 모은다.
        string LegendToken = "범례",
        string LegendTokenAscii = "LEGEND",
        string NotePrefix = "안내",
        string TruncationFmt = "잘림: 엔티티 {0}/{1} · 관계 {2}/{3}",
        string AttributesTruncatedLegendFmt = "컬럼 {0}개는 상자 안에 못 적었습니다",
        string CardinalityUnknownLegend = "? 가 붙은 선은 개수 관계를 확인하지 못한 것입니다",
        string NotReadBoxesLegendFmt = "컬럼을 읽지 않은 상자 {0}개가 있습니다 — 컬럼이 없는 것이 아닙니다",
        string DisabledRelationsLegendFmt = "「사용 안 함」이 붙은 관계 {0}개는 꺼져 있는 제약조건입니다",
        string SkippedTrustLegendFmt = "근거가 제약조건이 아닌 관계 {0}개는 선으로 그리지 않았습니다",
        string AsciiAliasLegend = "이름을 영문 별칭으로 바꿔 그렸습니다 — 원래 이름은 이 범례에 적었습니다",
        string ConstraintBasedOnly = "이 ERD 는 제약조건 기준입니다. 코드로만 지켜지는 관계는 보이지 않습니다",
        string NotNullLegend = "* 는 NULL 을 허용하지 않는 컬럼입니다",
        string AttributesHidden = "컬럼을 숨긴 그림입니다",
        // 상자·관계·머리말의 말.
        string RelationDefaultName = "관계",
        string RelationDisabledSuffix = " · 사용 안 함",
        string PlantUmlHeaderFmt = "ERD: {0} (MelraFen 보고서 · PlantUML IE 표기)",
        string DefaultTitle = "ERD")
    {
        /// <summary>
        /// Built once from all the parameter defaults. The positional properties are init-only, so
        /// use a with expression to get a variant instead of changing this shared instance.
        /// </summary>
        public static ErdEmitLabels Default { get; } = new();
    }
}
