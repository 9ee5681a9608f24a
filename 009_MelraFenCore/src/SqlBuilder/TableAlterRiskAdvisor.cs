using MelraFen.Core.Models;

namespace MelraFen.Core.SqlBuilder;

// A risk level for one ALTER case, with the reason shown to the user.
public sealed record RiskJudgement(AlterRisk Risk, string Reason);

/// <summary>
/// Only Clear and Blocked precheck outcomes change a result; any other outcome is read like a
/// missing precheck.
/// </summary>
public static class TableAlterRiskAdvisor
{
    // The risk of one case, with the working connection's measurement where the case needs
    // data to be decided. A null precheck returns that case's undecided value, which is
    // Caution everywhere except the cases that are decided from the statement alone.
    public static RiskJudgement Judge(RiskCase riskCase, PrecheckResult? precheck = null)
    {
        // With no precheck this is null, which equals neither Clear nor Blocked, so every
        // data-dependent case falls to its Caution branch.
        var outcome = precheck?.Outcome;

        // A Safe judgement always has an empty reason. TypeChangeWidening has no WillFail branch,
        // so Blocked still gives Caution. LengthWiden, DropConstraint, PkDropWithChildFk and
        // RenameTableName ignore the precheck, and unlisted cases give Unknown with no reason.
        return riskCase switch
        {
            // Decidable from the statement alone: it removes data, so it never consults anything.
            RiskCase.DropColumn => new(AlterRisk.Destructive,
                "컬럼을 지우면 그 안의 데이터도 함께 사라지고 되돌릴 수 없습니다."),

            RiskCase.TypeChangeWidening =>
                outcome == PrecheckOutcome.Clear
                    ? new(AlterRisk.Safe, string.Empty)
                    : new(AlterRisk.Caution, "대부분 그대로 됩니다. 다만 이 테이블에 자료가 있는지는 확인하지 않았습니다."),

            RiskCase.TypeChangeNarrowOrIncompatible =>
                outcome == PrecheckOutcome.Clear
                    ? new(AlterRisk.Safe, string.Empty)
                    : outcome == PrecheckOutcome.Blocked
                        ? new(AlterRisk.WillFail, "데이터가 있으면 바꿀 수 없습니다 (ORA-01439).")
                        : new(AlterRisk.Caution, "데이터가 있으면 바꿀 수 없습니다 (ORA-01439)."),

            RiskCase.LengthShrink =>
                outcome == PrecheckOutcome.Clear
                    ? new(AlterRisk.Safe, string.Empty)
                    : outcome == PrecheckOutcome.Blocked
                        ? new(AlterRisk.WillFail, "줄이려는 길이보다 긴 값이 있으면 실패합니다 (ORA-01441/01440).")
                        : new(AlterRisk.Caution, "줄이려는 길이보다 긴 값이 있으면 실패합니다 (ORA-01441/01440)."),

            RiskCase.LengthWiden => new(AlterRisk.Safe, string.Empty),

            RiskCase.NotNullAdd =>
                outcome == PrecheckOutcome.Clear
                    ? new(AlterRisk.Safe, string.Empty)
                    : outcome == PrecheckOutcome.Blocked
                        ? new(AlterRisk.WillFail, "빈 값(NULL)인 행이 하나라도 있으면 실패합니다 (ORA-02296).")
                        : new(AlterRisk.Caution, "빈 값(NULL)인 행이 하나라도 있으면 실패합니다 (ORA-02296)."),

            RiskCase.MandatoryAddNoDefault =>
                outcome == PrecheckOutcome.Clear
                    ? new(AlterRisk.Safe, string.Empty)
                    : outcome == PrecheckOutcome.Blocked
                        ? new(AlterRisk.WillFail, "테이블에 행이 있으면 실패합니다 (ORA-01758). 기본값을 넣으면 확실합니다.")
                        : new(AlterRisk.Caution, "테이블에 행이 있으면 실패합니다 (ORA-01758). 기본값을 넣으면 확실합니다."),

            RiskCase.DropConstraint => new(AlterRisk.Caution, "제약을 지우면 데이터 규칙이 사라집니다."),

            RiskCase.PkDropWithChildFk => new(AlterRisk.Destructive,
                "이 PK 를 참조하는 외래키가 있습니다. 그 외래키도 함께 지워야 합니다 (ORA-02273)."),

            RiskCase.RenameTableName => new(AlterRisk.Caution,
                "이름이 바뀌면 이 테이블을 쓰는 SQL·프로시저가 깨질 수 있습니다."),

            _ => new(AlterRisk.Unknown, string.Empty),
        };
    }
}
