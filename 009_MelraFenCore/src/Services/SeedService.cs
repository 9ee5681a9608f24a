/*
 * Declares the seeding records: a run's configuration, foreign-key edges linking a child column to
 * a parent column, the graph of those edges with its tables, and the result holding statements,
 * table order and warnings.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.Text.Json;
using MelraFen.Abstractions;
using ExcelDataReader;
using System.Runtime.CompilerServices;

namespace MelraFen.Core.Services;

public record SeedConfig(
    string Owner,
    string RootTable,
    int RowCount,
    double NullableRatio);

public record FkEdge(
    string ChildTable,
    string ChildColumn,
    string ParentTable,
    string ParentColumn);

public record FkGraph(
    IReadOnlyList<FkEdge> Edges,
    IReadOnlyList<string> Tables);

public record SeedResult(
    IReadOnlyList<string> SqlStatements,
    IReadOnlyList<string> TableOrder,
    IReadOnlyList<string> Warnings);
