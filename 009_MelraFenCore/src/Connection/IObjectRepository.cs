/*
 * Declares asynchronous, cancellable lookups of Oracle object metadata: object lists, DDL,
 * columns, indexes, triggers, column comments, primary keys, schemas and compile errors. Most
 * table-level lookups take an optional owner. Each Exact variant takes owner as a required
 * positional argument, and by default it forwards to the matching plain lookup. Implementers
 * therefore override an Exact variant only when an exact-owner query must behave differently.
 */
using MelraFen.Abstractions;
using System.Data;
using MelraFen.Core.Models;

namespace MelraFen.Core.Connection;

/// <summary>
/// Oracle 메타데이터 저장소 계약이에요.
/// </summary>
public interface IObjectRepository
{
    /// <summary>
    /// When owner is omitted, which schema is searched is left to the implementation.
    /// </summary>
    Task<List<OracleObject>> GetObjectsAsync(OracleObjectType type, string? owner = null, CancellationToken ct = default);

    Task<string> GetDdlAsync(OracleObjectType type, string name, string? owner = null, CancellationToken ct = default);

    /// <summary>
    /// tableName is nullable, so implementations decide what a null table name returns.
    /// </summary>
    Task<List<ColumnInfo>> GetColumnsAsync(string? tableName, string? owner = null, CancellationToken ct = default);

    Task<DataTable> GetIndexesAsync(string? tableName, string? owner = null, CancellationToken ct = default);

    Task<DataTable> GetTriggersAsync(string? tableName, string? owner = null, CancellationToken ct = default);

    Task<DataTable> GetMetaAsync(OracleObjectType type, string name, string? owner = null, CancellationToken ct = default);

    Task<List<string>> GetSchemasAsync(CancellationToken ct = default);

    Task<List<SchemaEntry>> GetSchemaEntriesAsync(CancellationToken ct = default);

    Task<ObjectSummary> GetObjectSummaryAsync(OracleObjectType type, string name, string? owner = null, CancellationToken ct = default);

    Task<List<string>> GetPrimaryKeyColumnsAsync(string? tableName, string? owner = null, CancellationToken ct = default);

    Task<Dictionary<string, string>> GetColumnCommentsAsync(string? tableName, string? owner = null, CancellationToken ct = default);

    Task<DataTable> GetCompileErrorsAsync(string name, OracleObjectType type, string? owner = null, CancellationToken ct = default);

    /// <summary>
    /// owner 를 꼭 받는 판이에요. 기본 구현은 위 메서드로 넘겨요.
    /// </summary>
    Task<List<ColumnInfo>> GetColumnsExactAsync(string? tableName, string? owner, CancellationToken ct = default) =>
        GetColumnsAsync(tableName, owner, ct);

    /// <summary>
    /// This is a default interface implementation, like its Exact siblings. Implementers that do
    /// not override it get the plain lookup's result for the same arguments, including a null
    /// owner.
    /// </summary>
    Task<Dictionary<string, string>> GetColumnCommentsExactAsync(string? tableName, string? owner, CancellationToken ct = default) =>
        GetColumnCommentsAsync(tableName, owner, ct);

    Task<List<string>> GetPrimaryKeyColumnsExactAsync(string? tableName, string? owner, CancellationToken ct = default) =>
        GetPrimaryKeyColumnsAsync(tableName, owner, ct);

    Task<DataTable> GetIndexesExactAsync(string? tableName, string? owner, CancellationToken ct = default) =>
        GetIndexesAsync(tableName, owner, ct);

    Task<DataTable> GetTriggersExactAsync(string? tableName, string? owner, CancellationToken ct = default) =>
        GetTriggersAsync(tableName, owner, ct);

    /// <summary>
    /// Because owner has no default here, callers must state it, even if the value they pass is
    /// null.
    /// </summary>
    Task<string> GetDdlExactAsync(OracleObjectType type, string name, string? owner, CancellationToken ct = default) =>
        GetDdlAsync(type, name, owner, ct);
}
