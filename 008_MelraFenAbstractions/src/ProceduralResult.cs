using System.Data;

namespace MelraFen.Abstractions;

/// <summary>
/// The outcome of a procedural command once the command has actually run.
/// </summary>
/// <remarks>
/// <para>Fields are init-only rather than settable: a procedural outcome is a fixed fact.
/// <see cref="ServerOutput"/> is deliberately raw — one string of <c>DBMS_OUTPUT</c> lines,
/// and the consumer splits it.</para>
/// </remarks>
/// <param name="Data">
/// The outcome's rows, if any. <see langword="null"/> when there is nothing to show.
/// </param>
/// <param name="AffectedRows">
/// Rows affected, or <c>-1</c> when the request produced no positive row count.
/// </param>
/// <param name="ServerOutput">
/// Captured <c>DBMS_OUTPUT</c>, or <see langword="null"/> when none was captured.
/// </param>
public sealed record ProceduralResult(DataTable? Data, int AffectedRows, string? ServerOutput);
