namespace MelraFen.Core.Analysis.Complexity;

/// <summary>
/// Per-program PL/SQL complexity block consumed by the complexity grader.
///
/// Loc over 1000 raises the grade by 4 (capped at 20). A call cycle raises the
/// subdivision by one; a null modifier is graded as absence.
/// </summary>
/// <param name="Cc">McCabe cyclomatic complexity.</param>
/// <param name="Cog">Cognitive complexity.</param>
/// <param name="Nest">Max nesting depth.</param>
/// <param name="Loc">Body length in lines; over 1000 ⇒ +4 grades.</param>
/// <param name="StatementCount">Top-level statement section count.</param>
/// <param name="EmbeddedSqlCount">Static SQL statements embedded in the body.</param>
/// <param name="InCallCycle">Whether the program takes part in a call cycle; null when it could not be evaluated.</param>
/// <param name="DirectRecursion">Direct self-call vs indirect cycle; null when not evaluated.</param>
public sealed record PlSqlMetrics(
    int Cc,
    int Cog,
    int Nest,
    int Loc,
    int StatementCount,
    int EmbeddedSqlCount,
    bool? InCallCycle,
    bool? DirectRecursion);
