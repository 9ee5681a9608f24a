/*
 * Records for procedure parameters and a call's outcome.
 */
using MelraFen.Abstractions;

namespace MelraFen.Core.Services;

/// <summary>
/// 프로시저 파라미터 정의
/// </summary>
public record ProcParam(string Name, string DataType, ParamDirection Direction, int Position, string? DefaultValue = null);

/// <summary>
/// Out values keyed by name; values may be null.
/// </summary>
public record ProcExecResult(bool IsSuccess, Dictionary<string, string?> OutValues, string? ErrorMessage = null);
