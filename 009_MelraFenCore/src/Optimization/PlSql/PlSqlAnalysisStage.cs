namespace MelraFen.Core.Optimization.PlSql
{
    /// <summary>
    /// 분석 단계.
    /// </summary>
    public enum PlSqlAnalysisStage
    {
        /// <summary>
        /// The stages are listed in the order the analysis runs.
        /// </summary>
        Lexical,
        ControlFlow,
        DataFlow,
        CallGraph
    }
}
