/*
 * Records for a left/right row comparison: each row's two value lists, the columns, and
 * per-category counts.
 */
namespace MelraFen.Core.Services;

public record ResultDiffRow(ResultDiffSide Side, IReadOnlyList<string> LeftValues, IReadOnlyList<string> RightValues);

public record ResultDiffResult(
    IReadOnlyList<ResultDiffRow> Rows, IReadOnlyList<string> Columns,
    int OnlyLeft, int OnlyRight, int Modified, int Identical);
