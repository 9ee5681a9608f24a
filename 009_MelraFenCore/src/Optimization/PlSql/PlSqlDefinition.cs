/*
 * Carries one entry of the def-use model: an id, the defining statement's index and line, the
 * variable name and its expression text.
 */
namespace MelraFen.Core.Optimization.PlSql
{
    /// <summary>
    /// 정의-사용(def-use) 모델의 정의 항목.
    /// </summary>
    public sealed class PlSqlDefinition
    {
        public int Id { get; init; }
        public int StatementIndex { get; init; }
        public string Variable { get; init; } = string.Empty;
        public int Line { get; init; }
        public string Expression { get; init; } = string.Empty;
    }
}
