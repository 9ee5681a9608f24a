/*
 * Record grouping an owner and table name with that table's column profiles.
 */
using System.Data.Common;
using MelraFen.Abstractions;

namespace MelraFen.Core.Services;

public record TableProfile(string Owner, string TableName, IReadOnlyList<ColumnProfile> Columns);
