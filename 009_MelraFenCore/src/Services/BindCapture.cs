namespace MelraFen.Core.Services;

using System;

/// <summary>
/// Record representing a bind variable captured from v$sql_bind_capture.
/// </summary>
public record BindCapture(
    string SqlId,
    int ChildNumber,
    int Position,
    string BindName,
    string Datatype,
    string LastCapturedValue,
    DateTime? LastCaptured);
