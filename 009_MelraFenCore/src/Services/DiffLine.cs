/*
 * One diff line; either line number and the text may be null.
 */
using MelraFen.Abstractions;

namespace MelraFen.Core.Services;

public record DiffLine(DiffLineKind Kind, int? SourceLineNum, int? TargetLineNum, string? Text);
