/*
 * Applies MaskRule lists to an owner's table through a session. The preview call returns a
 * MaskPreviewResult, while the apply call names both a source and a target table and returns a
 * MaskApplyResult.
 */
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public interface IDataMaskService
{
    Task<MaskPreviewResult> PreviewAsync(string owner, string tableName,
        IReadOnlyList<MaskRule> rules, IOracleSession session, CancellationToken ct = default);

    Task<MaskApplyResult> ApplyToTargetAsync(string owner, string sourceTable, string targetTable,
        IReadOnlyList<MaskRule> rules, IOracleSession session, CancellationToken ct = default);
}
