/*
 * Record holding a line diff of one object's source, with added and removed line counts and a flag
 * saying whether anything differs.
 */
using System.Security.Cryptography;
using MelraFen.Core.Connection;

namespace MelraFen.Core.Services;

public record SourceDiffResult(
    string                  ObjectName,
    string                  ObjectType,
    IReadOnlyList<DiffLine> Lines,
    int                     AddedLines,
    int                     RemovedLines,
    bool                    HasDifferences);
