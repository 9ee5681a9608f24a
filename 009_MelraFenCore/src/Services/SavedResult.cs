/*
 * Record tying an id and name to SQL, save time and row count.
 */
namespace MelraFen.Core.Services;

public record SavedResult(string Id, string Name, string Sql, DateTime SavedAt, int RowCount);
