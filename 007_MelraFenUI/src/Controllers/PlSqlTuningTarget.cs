using MelraFen.Core.Models;

namespace MelraFen.UI.Controllers;

/// <summary>
/// One PL/SQL object to tune: owner (empty when unknown), name and object type. A record, so two
/// targets naming the same object compare equal.
/// </summary>
public sealed record PlSqlTuningTarget(string Owner, string Name, OracleObjectType Type);
