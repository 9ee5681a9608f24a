#nullable enable
namespace MelraFen.Abstractions;

/// <summary>
/// Information about a single argument of a stored procedure or function.
/// </summary>
/// <param name="ArgumentName">The argument name; <see langword="null"/> for return types and unnamed arguments.</param>
/// <param name="Position">The 1-based argument position; <c>0</c> for the return value.</param>
/// <param name="InOut">Direction: <c>IN</c>, <c>OUT</c> or <c>IN/OUT</c>.</param>
/// <param name="DataType">The Oracle data type.</param>
/// <param name="Defaulted">Whether the argument has a default value.</param>
public sealed record RoutineArgumentInfo(
    string? ArgumentName,
    int Position,
    string? InOut,
    string? DataType,
    bool Defaulted);
